/*
 * Runs methods of a type in a separate worker and returns their results through a request/reply
 * protocol over the worker's streams. Start launches the worker through RpcWorker, sends a setup
 * header and waits for the worker's process id, and only after that can calls be made. Each call
 * is split in two: BeginCall gets back a ticket and a wait handle, and EndCall waits on that
 * handle and then fetches the stored result by ticket. MakeRequest runs every request/reply pair
 * under one lock, and failed replies are raised as exceptions on this side.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using WebSupergoo.TaskGarden.Windows;

namespace WebSupergoo.TaskGarden.Core
{
	sealed class RpcCaller : ICaller
	{
		/// <summary>
		/// 0 before Start, 1 while Start runs, 2 once the worker's process id is known; BeginCall
		/// needs 2, so a Start that throws leaves 1 and a second Start is refused.
		/// </summary>
		int _started;
		BinaryFormatter _formatter;
		BinaryWriter _writer;
		RpcWorker _worker;
		Type _type;
		Process _targetProcess;
		SafeProcessHandle _targetProcessHandle;
		/// <summary>
		/// Null waits indefinitely; otherwise EndCall compares it with the milliseconds it has
		/// waited so far.
		/// </summary>
		int? _timeout;

		public RpcCaller(Type type, InstanceStartInfo info, Template template)
		{
			_type = type;
			_worker = new RpcWorker(RpcServer.ServerMain, info, template);
		}

		object SyncRoot { get { return this; } }

		public int? Timeout
		{
			get
			{
				return _timeout;
			}
			set
			{
				// Zero is rejected together with negative values.
				if (value.HasValue && value.Value <= 0)
					throw new ArgumentException(S._("negative time spans are not supported"));

				_timeout = value;
			}
		}

		[SecuritySafeCritical]
		public void Start()
		{
			if (Interlocked.CompareExchange(ref _started, 1, 0) > 0)
				throw new InvalidOperationException(S._("Caller has already been started"));

			_formatter = LooseBinder.NewBinaryFormatter();
			
			_worker.Start(_formatter);
			
			// This header follows what RpcWorker.Start already wrote.
			// RpcServer.SetUpAndCreateObjectInstance reads it in this exact order: loading
			// strategy, start info, entry assembly code base, then target type. Reordering any
			// field desynchronizes the stream.
			_writer = new BinaryWriter(_worker.WriteStream);
			
			// Sent loading strategy and start info up-front.
			
			_writer.Write((int)_worker.StartInfo.LoadingStrategy);
			_formatter.Serialize(_worker.WriteStream, _worker.StartInfo);

			// Send type and assembly info to launch proxy.
			Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			// CodeBase is a URI; the worker turns it into a local path and uses that file's folder
			// for DLL lookup.
			_writer.Write(assembly == null ? string.Empty : assembly.CodeBase);
			_writer.Write(QualifiedInfo.Serialize(_type));
			
			// Get process Id of worker process
			_worker.WriteStream.Flush();
			// The flush is needed, because otherwise the header could stay buffered while both
			// ends wait. The first reply carries either the worker's process id or the setup
			// failure.
			var reply = (RpcReturnValue)_formatter.Deserialize(_worker.ReadStream);

			RethrowReturnValueExceptionAsNecessary(reply);

			int pid = (int)reply.ReturnValue;
			_targetProcess = Process.GetProcessById(pid);
			// ownsHandle is false: the handle belongs to _targetProcess, so closing this wrapper
			// in Dispose leaves the real close to Process.Dispose.
			_targetProcessHandle = new SafeProcessHandle(
				ClassicAspLiberator.Run(() => _targetProcess.Handle),
				false);
			Interlocked.Exchange(ref _started, 2);
		}

		static void ValidateMethod(MethodBase method)
		{
			if (method.IsGenericMethod)
				throw new NotSupportedException(S._("generic methods are not supported"));
		}

		/// <summary>
		/// A failed reply that already holds a TargetInvocationException is thrown as is. Any other
		/// failure is wrapped in one, with the remote exception as the inner exception when there
		/// is one.
		/// </summary>
		static void RethrowReturnValueExceptionAsNecessary(RpcReturnValue rv)
		{
			if (rv.Status == RpcStatus.Failed)
			{
				if (rv.Exception is TargetInvocationException)
					throw rv.Exception;
				
				throw new TargetInvocationException(
					rv.Exception == null
					? S._("the client end encountered an error")
					: S._("the client end encountered an error, consult the inner exception for details"),
					rv.Exception);
			}
		}

		RpcReturnValue MakeRequest(RpcRequest req)
		{
			RpcReturnValue rv;

			try
			{
				// The lock pairs each Serialize with the next Deserialize, so that concurrent
				// callers cannot interleave on the shared worker streams.
				lock (SyncRoot)
				{
					_formatter.Serialize(_worker.WriteStream, req);
					_worker.WriteStream.Flush();

					rv = (RpcReturnValue)_formatter.Deserialize(_worker.ReadStream);
				}
			}
			catch (EndOfStreamException ex)
			{
				// An early end of stream or unreadable data means the worker is gone.
				throw new RemoteProcessTerminatedException(ex);
			}
			catch (SerializationException ex)
			{
				throw new RemoteProcessTerminatedException(ex);
			}
			catch (IOException ex)
			{
				// An IOException counts as termination only when the worker has exited; otherwise
				// it is rethrown unchanged.
				if (_worker.HasExited)
					throw new RemoteProcessTerminatedException(ex);

				throw;
			}

			// The failure is raised outside the lock, so other threads can keep calling.
			RethrowReturnValueExceptionAsNecessary(rv);

			return rv;
		}

		[SecuritySafeCritical]
		public IAsyncResult BeginCall(MethodBase method, params object[] args)
		{
			if (_started < 2)
				throw new InvalidOperationException(S._("Caller has not been started"));

			ValidateMethod(method);

			try
			{
				// The handle travels in the request so the server can use Ipc.DuplicateWaitHandle
				// to give this process a handle to the call's completion event.
				using (var processHandle = Ipc.DuplicateCurrentProcessHandle(_targetProcessHandle))
				{
					var req = new RpcRequest();
					req.Protocol = RequestProtocol.BeginCall;
					req.QualifiedMethodName = QualifiedInfo.Serialize(method);
					req.Args = args;
					req.RequestorProcessHandle = processHandle;
					var rv = MakeRequest(req);
					// The pair's ticket becomes the RpcAsyncResult's AsyncState, which EndCall
					// later reads back.
					var pair = (RpcServer.TicketWaitHandlePair)rv.ReturnValue;
					return new RpcAsyncResult(pair.WaitHandle, pair.Ticket);
				}
			}
			catch (Win32Exception)
			{
				// Handle duplication errors count as termination when the worker has exited.
				if (_worker.HasExited)
					throw new RemoteProcessTerminatedException();

				throw;
			}
			catch (ArgumentException)
			{
				if (_worker.HasExited)
					throw new RemoteProcessTerminatedException();

				throw;
			}
		}

		RpcReturnValue MakeEndCallRequest(int ticket)
		{
			var req = new RpcRequest();
			req.Protocol = RequestProtocol.EndCall;
			req.TicketNumber = ticket;
			return MakeRequest(req);
		}

		[SecuritySafeCritical]
		public object EndCall(IAsyncResult result, out object[] outArgs)
		{
			var rpcResult = (RpcAsyncResult)result;
			var ticket = (int)rpcResult.AsyncState;

			using (rpcResult)
			{
				try
				{
					// Each pass waits 300 ms. With Timeout 1000, the checks see 0, 300, 600 and
					// 900 and pass, then see 1200 and throw, after about 1.2 seconds.
					int totalTime = 0;
					// Poll for 0.3 seconds at a time until done or until we've timed out yet.
					do
					{
						if (_worker.HasExited)
							throw new RemoteProcessTerminatedException();

						// We need to make sure we've elapsed _timeout time or that _timeout == null.
						if (totalTime > _timeout && _timeout != null)
							throw new OperationTimedOutException();

						totalTime += 300;

						// Every six seconds check if proc is there
						if (totalTime % 6000 == 0 && _worker.HasExited)
							throw new RemoteProcessTerminatedException();
					}
					while (SafePInvoke.WaitForSingleObject(rpcResult.NativeHandle.DangerousGetHandle(), 300) != SafePInvoke.WAIT_OBJECT_0);
				}
				catch (OperationTimedOutException)
				{
					throw;
				}
				catch (RemoteProcessTerminatedException)
				{
					throw;
				}
				catch (Exception)
				{
					// For other failures, EndCall is still sent so the server drops the ticket's
					// stored value. Timeouts and terminations skip this and propagate directly.
					try
					{
						MakeEndCallRequest(ticket);
					}
					catch (Exception)
					{
						// Info on this is best-effort and we're already propagating
						// an exception anyway.
					}

					throw;
				}
			}

			// Fetching the result removes it on the server, so a ticket can be ended only once.
			// outArgs is assigned before a failure is rethrown.
			var rv = MakeEndCallRequest(ticket);
			outArgs = rv.OutArgs;
			
			RethrowReturnValueExceptionAsNecessary(rv);
			
			return rv.ReturnValue;
		}
		
		public object Call(MethodBase method, params object[] args)
		{
			var result = BeginCall(method, args);
			object[] outArgs;
			
			var rv = EndCall(result, out outArgs);

			// Out values come back in parameter order and are written into the matching slots of
			// args. For example, with parameters (int a, out int b, string c, out string d),
			// args[1] gets outArgs[0] and args[3] gets outArgs[1].
			if (outArgs != null && outArgs.Length > 0)
			{
				var prms = method.GetParameters();
				int j = 0;
				
				for (int i = 0; i < prms.Length; ++i)
				{
					if (!prms[i].IsOut) continue;
					
					args[i] = outArgs[j];
					if (++j >= outArgs.Length) break;
				}
			}

			return rv;
		}
		
		[SecuritySafeCritical]
		public void Dispose()
		{
			// Disposing the worker waits for the child to exit, or kills it, before the process
			// object and the streams are released.
			if (_worker != null)
				_worker.Dispose();

			if (_targetProcess != null)
				_targetProcess.Dispose();

			if (_writer != null)
				_writer.Close();

			if (_targetProcessHandle != null)
				_targetProcessHandle.Close();
		}
	}
}
