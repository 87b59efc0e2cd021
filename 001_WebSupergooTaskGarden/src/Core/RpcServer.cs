/*
 * Worker-side helper that performs the initial handshake and sends serialized replies. ServerMain
 * is the entry point handed to the worker process; it builds an RpcServerImpl around this object
 * and serves until the streams end. SetUpAndCreateObjectInstance reads the caller's setup header,
 * prepares DLL lookup, instantiates the target type and answers with this process's id.
 * TicketWaitHandlePair carries a call's ticket and wait handle back to the caller.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Threading;
using System.Globalization;
using System.IO;
using Microsoft.Win32.SafeHandles;
using WebSupergoo.TaskGarden.Windows;

namespace WebSupergoo.TaskGarden.Core
{
	sealed class RpcServer
	{
		BinaryFormatter _formatter;

		public RpcServer(BinaryFormatter formatter)
		{
			_formatter = formatter;
		}

		public BinaryFormatter Formatter
		{
			get
			{
				return _formatter;
			}
		}

		/// <summary>
		/// Flushing is needed because the peer blocks in Deserialize until the whole reply arrives.
		/// </summary>
		public void SendReply(Stream stream, RpcReturnValue rv)
		{
			_formatter.Serialize(stream, rv);
			stream.Flush();
		}

		public static void ServerMain(BinaryFormatter formatter, Stream inputStream, Stream outputStream)
		{
			new RpcServerImpl(new RpcServer(formatter))
				.Serve(inputStream, outputStream);
		}

		public sealed class SetUpResult
		{
			public InstanceStartInfo StartInfo;
			public object Target;
		}

		public SetUpResult SetUpAndCreateObjectInstance(Stream inputStream, Stream outputStream)
		{
			// The reply starts as Failed so that any exception path reports a failure.
			var reply = new RpcReturnValue();
			reply.Status = RpcStatus.Failed;

			try
			{
				string location;
				string typeName;
				Type type;

				// NonClosingStream keeps the input open when the reader is disposed, because later
				// requests arrive on the same stream.
				using (var reader = new BinaryReader(new NonClosingStream(inputStream)))
				{
					AssemblyLoader.LoadingStrategy = (LoadingStrategy)reader.ReadInt32();
					var startInfo = (InstanceStartInfo)_formatter.Deserialize(inputStream);
					location = reader.ReadString();
					typeName = reader.ReadString();

					// The caller sends a code base URI, and LocalPath turns it into a file path.
					// When that file exists, its folder becomes the DLL directory, and the current
					// directory is put in front of PATH.
					location = new Uri(location).LocalPath;

					if (File.Exists(location))
					{
						SafePInvoke.SetDllDirectory(Path.GetDirectoryName(location));
						try
						{
							Environment.SetEnvironmentVariable(
								S._("PATH"),
								Environment.CurrentDirectory
								+ S._(";")
								+ SafeUtils.GetEnvironmentVariable(S._("PATH")));
						}
						catch (Exception)
						{
						}
					}

					type = QualifiedInfo.DeserializedType(typeName);

					if (type == null)
						throw new CoreException(string.Format(
							CultureInfo.InvariantCulture,
							S._("type '{0}' could not be found"),
							typeName));

					// Activator.CreateInstance(Type) needs a public parameterless constructor.
					var target = Activator.CreateInstance(type);

					if (target == null)
						throw new CoreException(string.Format(
							CultureInfo.InvariantCulture,
							S._("type '{0}' could not loaded, no extra messages available"),
							typeName));

					reply.Status = RpcStatus.Success;
					// On success the reply carries the process id, which RpcCaller.Start uses to
					// open the worker process.
					reply.ReturnValue = Process.GetCurrentProcess().Id;
					SendReply(outputStream, reply);

					return new SetUpResult { Target = target, StartInfo = startInfo };
				}
			}
			catch (Exception ex)
			{
				// The exception is passed through Utils.SerializeException and sent best effort.
				// The method then returns null, so Serve has no target.
				reply.Status = RpcStatus.Failed;
				reply.Exception = Utils.SerializeException(ex);
				try
				{
					SendReply(outputStream, reply);
				}
				catch
				{
				}
			}

			return null;
		}
		
		[Serializable]
		public sealed class TicketWaitHandlePair : ISerializable
		{
			public readonly int Ticket;
			public readonly SafeWaitHandle WaitHandle;
			
			[SecuritySafeCritical]
			public TicketWaitHandlePair(int ticket, SafeWaitHandle waitHandle)
			{
				Ticket = ticket;
				// The wrapper does not own the handle, so the event's creator keeps control of
				// closing it. The deserialized copy owns the value it receives.
				WaitHandle = new SafeWaitHandle(waitHandle.DangerousGetHandle(), false);
			}

			[SecuritySafeCritical]
			internal TicketWaitHandlePair(SerializationInfo info, StreamingContext context)
			{
				Ticket = info.GetInt32(S._("T"));
				WaitHandle = new SafeWaitHandle(new IntPtr(info.GetInt64(S._("WH"))), true);
			}

			[SecurityCritical]
			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue(S._("T"), Ticket);
				// The handle value crosses the process boundary as a raw Int64.
				info.AddValue(S._("WH"), WaitHandle.DangerousGetHandle().ToInt64());
			}
		}
	}
}
