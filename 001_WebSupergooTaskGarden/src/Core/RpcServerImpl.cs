/*
 * Runs the worker's serving loop after setup. It reads RpcRequest objects one at a time and
 * dispatches BeginCall, EndCall or Quit. BeginCall starts the method on another thread and answers
 * at once with a ticket and a wait handle. The method's outcome goes into a ticket store, which
 * EndCall later reads and clears. When serving ends, the target is disposed if it can be, and the
 * worker's own executable, or its folder, is scheduled for deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Globalization;
using WebSupergoo.TaskGarden.Windows;

namespace WebSupergoo.TaskGarden.Core
{
	sealed class RpcServerImpl
	{
		/// <summary>
		/// Passed to FileDeleter.DeleteWithDelay when the worker removes itself.
		/// </summary>
		const int kSelfDestructDelay = 5;
		RpcServer _server;
		/// <summary>
		/// Holds each call's result by ticket between completion and EndCall. Worker threads write
		/// to it while the serving thread reads from it.
		/// </summary>
		TicketMachine<RpcReturnValue> _returnValueStore = new TicketMachine<RpcReturnValue>();

		public RpcServerImpl(RpcServer server)
		{
			_server = server;
		}

		static string GetSemaphoreName(string location)
		{
			string hash = location.GetHashCode().ToString();
			string fileName = Path.GetFileName(location);
			int len = 10 + hash.Length;
			if (fileName.Length + len > 260)
				fileName = fileName.Substring(0, 260 - len);

			return S._("IJWIPS") + fileName + hash;
		}

		public void Serve(Stream inputStream, Stream outputStream)
		{
			RpcServer.SetUpResult setUpResult = null;
			// Taken before setup so that the finally block can delete the executable even when
			// setup fails.
			var location = Assembly.GetEntryAssembly().Location;

			try
			{
				setUpResult = _server.SetUpAndCreateObjectInstance(inputStream, outputStream);

				// The outer loop restarts dispatching after an error has been reported back. Quit,
				// end of stream, unreadable data or a failed report end it.
				while (true)
				{
					try
					{
						while (true)
						{
							// Requests are handled strictly in order on this thread, while the
							// invoked methods themselves run elsewhere.
							var req = (RpcRequest)_server.Formatter.Deserialize(inputStream);

							if (req.Protocol == RequestProtocol.Quit)
								break;

							if (req.Protocol == RequestProtocol.EndCall)
								ServeEndCall(outputStream, req);
							else if (req.Protocol == RequestProtocol.BeginCall)
								ServeBeginCall(setUpResult.Target, outputStream, req);
							else
								_server.SendReply(outputStream, RpcReturnValue.FromException(
									new SerializationException(S._("unrecognized protocol"))));
						}
						break;
					}
					catch (EndOfStreamException)
					{
						// We'll just consider EndOfStreamException to mean we're at the end.
						// This is a bad way to go about it, but I don't immediately see
						// a good one.
						break;
					}
					catch (SerializationException)
					{
						// Nope.
						break;
					}
					catch (Exception ex)
					{
						// This particular HRESULT ends serving quietly instead of being reported.
						int hr = Utils.GetHRForException(ex);
						if (hr == -2147023446)
						{
							break;
						}

						try
						{
							// Anything else, try to report the error back.
							_server.SendReply(outputStream, RpcReturnValue.FromException(
								Utils.SerializeException(ex)));
						}
						catch
						{
							break;
						}
					}
				}
			}
			finally
			{
				// Let everything wind itself down now.
				var doomed = setUpResult == null ? null : setUpResult.Target as IDisposable;
				// The target is disposed before self-deletion, but only if it implements
				// IDisposable.
				if (doomed != null)
					doomed.Dispose();

				SelfDestruct(setUpResult == null ? null : setUpResult.StartInfo, location);
			}
		}

		void SelfDestruct(InstanceStartInfo info, string location)
		{
			try
			{
				// DeleteContainingFolderOnExit removes the executable's whole folder. Otherwise,
				// or without start info, only the executable is deleted.
				if (info != null && info.DeleteContainingFolderOnExit)
				{
					FileDeleter.DeleteWithDelay(Directory.GetParent(location).FullName, kSelfDestructDelay);
				}
				else
				{
					FileDeleter.DeleteWithDelay(location, kSelfDestructDelay);
				}
			}
			catch
			{
				// No one is around to catch it.
			}
		}

		[System.Security.SecuritySafeCritical]
		void ServeBeginCall(object target, Stream stream, RpcRequest req)
		{
			var method = QualifiedInfo.DeserializeMethodInfo(req.QualifiedMethodName);
			var prms = method.GetParameters();
			// Parameterless methods are invoked with null arguments.
			var args = prms.Length <= 0 ? null : req.Args;

			// The ticket is allocated before queuing so the immediate reply can name it.
			int ticket = _returnValueStore.NewTicket();
			var @event = new ManualResetEvent(false);
			// The duplicate lives in the requestor's process, so it can wait on the event
			// directly.
			var handle = Ipc.DuplicateWaitHandle(req.RequestorProcessHandle, @event.SafeWaitHandle);

			var worker = new WaitCallback(delegate
			    {
			    	RpcReturnValue rv;

			    	try
			    	{
			    		var result = method.Invoke(target, args);
			    		
			    		// Check now to see if we have any out parameters
			    		int outCount = 0;
			    		
			    		// Invoke writes out values back into args, and they are gathered in
			    		// parameter order. For example, with (out int x, string s, out bool b),
			    		// outArgs is [args[0], args[2]].
			    		for (int i = 0; i < prms.Length; ++i)
			    			if (prms[i].IsOut)
			    				++outCount;
			    		
			    		if (outCount == 0)
			    			rv = RpcReturnValue.FromObject(result);
			    		else
			    		{
			    			object[] outArgs = new object[outCount];
			    			
			    			for (int i = 0, j = 0; i < prms.Length; ++i)
			    			{
			    				if (!prms[i].IsOut) continue;
			    				
			    				outArgs[j] = args[i];
			    				++j;
			    			}
			    			
			    			rv = new RpcReturnValue();
						    rv.Status = RpcStatus.Success;
						    rv.ReturnValue = result;
			    			rv.OutArgs = outArgs;
			    		}
			    	}
			    	catch (Exception ex)
			    	{
			    		rv = RpcReturnValue.FromException(ex);
			    	}

			    	// The result is stored before Set, so a requestor woken by the event finds it
			    	// when its EndCall arrives.
			    	_returnValueStore.Set(ticket, rv);

			    	@event.Set();
			    	@event.Close(); // The requestor waits on its own duplicate.
			    });

			bool threadSuccess = false;

			try
			{
				// If the thread pool refuses the work, a background thread runs it instead, so the
				// call still happens and does not keep the process alive.
				threadSuccess = ThreadPool.QueueUserWorkItem(worker);
			}
			catch (NotSupportedException)
			{
				threadSuccess = false;
			}

			if (!threadSuccess)
			{
				var thread = new Thread(worker.Invoke);
				thread.IsBackground = true;
				thread.Start();
			}

			// The reply goes out before the method finishes; the caller learns of completion
			// through the wait handle.
			_server.SendReply(stream, RpcReturnValue.FromObject(new RpcServer.TicketWaitHandlePair(ticket, handle)));
		}

		void ServeEndCall(Stream stream, RpcRequest req)
		{
			// Unknown or already collected tickets get an error reply.
			if (!_returnValueStore.Contains(req.TicketNumber))
			{
				_server.SendReply(stream, RpcReturnValue.FromException(
					new SerializationException(S._("return value for the given ticket has already been removed or never existed: ")
						+ req.TicketNumber.ToString(CultureInfo.InvariantCulture))));
				return;
			}

			// The finally removes the ticket on every path past the Contains check, including a
			// null value, so each result can be fetched only once.
			try
			{
				var ret = _returnValueStore.Get(req.TicketNumber);
				if (ret == null)
				{
					_server.SendReply(stream, RpcReturnValue.FromException(
						new SerializationException(S._("return value for the given ticket exists but equals null: ")
							+ req.TicketNumber.ToString(CultureInfo.InvariantCulture))));
					return;
				}

				_server.SendReply(stream, ret);
			}
			finally
			{
				// Remove a return value in any case.
				_returnValueStore.Remove(req.TicketNumber);
			}
		}
	}
}
