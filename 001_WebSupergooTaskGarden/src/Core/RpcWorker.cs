/*
 * Starts the worker process and owns the streams the caller talks through, either a named pipe or
 * the child's redirected standard input and output. Start launches the child from the template
 * executable, connects the pipe when one is used, and writes a header naming the entry method,
 * followed by the start info. Trampoline is the child-side counterpart: it reads that header in
 * the same order, installs an assembly resolver and runs the named entry point on the same
 * streams. HasExited polls the child at a throttled rate, and Dispose waits briefly for exit
 * before killing it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.IO.Pipes;
using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using WebSupergoo.TaskGarden.EnvironmentSpecific;
using WebSupergoo.TaskGarden.Windows;
using Debugger = System.Diagnostics.Debugger;

namespace WebSupergoo.TaskGarden.Core
{	
	sealed class RpcWorker : IDisposable
	{
		/// <summary>
		/// The signature of the child-side entry point; Trampoline rebuilds it from the method name
		/// that Start sends.
		/// </summary>
		public delegate void SpawnTarget(BinaryFormatter formatter, Stream inputStream, Stream outputStream);
		
		/// <summary>
		/// Stopwatch timestamp of the last real HasExited check.
		/// </summary>
		long _lastCheck;
		InstanceStartInfo _startInfo = new InstanceStartInfo();
		Process _process;
		int _pid;
		/// <summary>
		/// True only when the constructor created the template, and only then does Dispose release
		/// it.
		/// </summary>
		bool _ownsTemplate;
		Template _template;
		bool _exited;
		string _pipeName;
		NamedPipeServerStream _pipeServer;
		MethodInfo _targetMethod;
		
		IJobObject _jobObject;
		bool _started;

		public RpcWorker(SpawnTarget target, InstanceStartInfo info, Template template)
		{
			_targetMethod = target.Method;
			_startInfo = info;
			_template = template;
			
			// A default template is supplied only for RunIn.NewProcess when none is given.
			if (_template == null && info.RunIn == RunIn.NewProcess)
			{
				_template = new Template();
				_ownsTemplate = true;
			}

			switch (info.Communication)
			{
				case InterProcessCommunication.NamedPipe:
					// The GUID gives each worker its own pipe name.
					_pipeName = S._("zg-pod-") + Guid.NewGuid().ToString();
					var ps = new PipeSecurity();
                	// Access goes to the current Windows user when no UserName is set, and
                	// otherwise to the given domain account.
                	SetUpPipeSecurity(ps, string.IsNullOrEmpty(info.UserName)
                		? ClassicAspLiberator.Run(() => WindowsIdentity.GetCurrent().User)
                		: (IdentityReference)new NTAccount(info.Domain, info.UserName));
					// A single instance in byte mode; asynchronous options are needed for
					// BeginWaitForConnection in AcceptPipe.
					_pipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, ps);
					break;
				case InterProcessCommunication.StandardStreams:
					break;
				default:
					throw new ArgumentException(S._("unsupported inter-processs communication method supplied: ") + info.Communication.ToString(), S._("startInfo"));
			}
		}

		// This is supposed to be null when not in proxy mode.
		static string sOriginalAssemblyDirectory = null;
		/// <summary>
		/// One tenth of a second in Stopwatch ticks.
		/// </summary>
		static readonly long sExitCheckInterval = Stopwatch.Frequency / 10;

		public static void SetUpPipeSecurity(PipeSecurity security, IdentityReference user)
		{
			// Manually set ACL to allow the given user to use pipe. Fix for TGD-6.
			security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.ReadWrite, AccessControlType.Allow));
		}

		public Stream ReadStream
		{
			get
			{
	            if (!_started)
	            	throw new InvalidOperationException(S._("process not started"));
	
	            // With a pipe, reading and writing share one stream; otherwise it is the child's
	            // redirected standard output.
	            return _pipeServer ?? _process.StandardOutput.BaseStream;
	        }
		}

		public Stream WriteStream
		{
			get
			{
	            if (!_started)
	            	throw new InvalidOperationException(S._("process not started"));
	
	            return _pipeServer ?? _process.StandardInput.BaseStream;
			}
		}

	    [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Reviewed.")]
		[SecuritySafeCritical]
		internal static void Trampoline(string[] args)
		{
			// args[0] is the pipe name, or "0" for standard streams, as built by Start.
			var pipeName = args[0];
			
			// Command-line options for test suite usage.
			if (args.Length == 2)
			{
				if (args[1] == S._("-crash"))
					DebugUtils.Crash();
				else if (args[1] == S._("-debugbreak"))
					Debugger.Break();
			}

			// The resolver is registered before anything is deserialized, so types from the
			// caller's folder can be found.
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);

			NamedPipeClientStream pipe = null;
			Stream input = null, output = null;

			try
			{
				// In pipe mode, input and output are the same object.
				if (pipeName != S._("0"))
				{
					pipe = new NamedPipeClientStream(S._("."), pipeName, PipeDirection.InOut);
					pipe.Connect();
					input = output = pipe;
				}
				else
				{
					input = Console.OpenStandardInput();
					output = Console.OpenStandardOutput();
					
					// Who wants that? Makes debugging hell.
					Ipc.DisableConsoleOutput();
				}
			
				SpawnTarget entryPoint;
				using (var reader = new BinaryReader(new NonClosingStream(input)))
				{
					// Reads the header in the order Start writes it: strategy, entry method, then
					// module path.
					AssemblyLoader.LoadingStrategy = (LoadingStrategy)reader.ReadInt32();
					var method = QualifiedInfo.DeserializeMethodInfo(reader.ReadString());
					entryPoint = (SpawnTarget)Delegate.CreateDelegate(typeof(SpawnTarget), method);

					// Assembly location is needed for subsequent resolution request (in proxy mode).
					var assemblyLocation = reader.ReadString();
					// An empty or "Unknown" path leaves the directory null, which turns
					// ResolveAssembly off.
					if (string.IsNullOrEmpty(assemblyLocation) || assemblyLocation == S._("Unknown"))
						sOriginalAssemblyDirectory = null;
					else
						sOriginalAssemblyDirectory = Path.GetDirectoryName(assemblyLocation);
				}

				var formatter = LooseBinder.NewBinaryFormatter();
				// Consumes the start info that Start sends, so the entry point reads next what the
				// caller sends.
				var startInfo = (InstanceStartInfo)formatter.Deserialize(input);
				entryPoint(formatter, input, output);
			}
			catch
			{
			}
			finally
			{
				// The pipe is skipped here and disposed once below, because it serves as both
				// input and output.
				if (input != null && input != pipe)
					input.Close();
				if (output != null && output != pipe)
					output.Close();
				if (pipe != null)
					pipe.Dispose();
			}
		}

		static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
		{
			if (sOriginalAssemblyDirectory == null)
				return null;
			
			var asmDir = sOriginalAssemblyDirectory;
			if (string.IsNullOrEmpty(asmDir))
				asmDir = Environment.CurrentDirectory;
				
			var pos = args.Name.IndexOf(',');
			var name = pos <= 0 ? string.Empty : args.Name.Substring(0, pos);
			var path = Path.Combine(asmDir, name + S._(".dll"));
			
			if (File.Exists(path))
				return AssemblyLoader.Load(path);
			
			path = Path.ChangeExtension(path, S._(".exe"));
			if (File.Exists(path))
				return AssemblyLoader.Load(path);
			
			return null;
		}
		
		void AcceptPipe(NamedPipeServerStream server)
		{
			IAsyncResult ar = null;
			
            try
            {
                // The wait is polled every 300 ms so that a child dying before it connects raises
                // an error instead of hanging.
                ar = server.BeginWaitForConnection(null, null);
                
                while (!ar.AsyncWaitHandle.WaitOne(300))
                {
                    //Interrupt if the process has died.
                    if (_process.HasExited)
                        throw new RemoteProcessTerminatedException();
                }
            }
            catch
            {
            	// To prevent hanging in exit handler when Abort is issued.
            	ar = null;
            	server.Close();
            	throw;
            }
            finally
            {
            	if (ar != null)
            		server.EndWaitForConnection(ar);
            }
		}

		public void Start(BinaryFormatter formatter)
		{
			var proc = new ProcessStarter(_template.FileName);

			proc.UserName = _startInfo.UserName;
			proc.Domain = _startInfo.Domain;
			proc.Password = _startInfo.Password;
			proc.LoadUserProfile = _startInfo.LoadUserProfile;
			proc.WorkingDir = _startInfo.WorkingDirectory;

			// At most one flag is added, and CrashOnStart wins. For example, a pipe with
			// CrashOnStart gives "zg-pod-… -crash", and standard streams with no flags give "0".
			var args = new string[2];
			args[0] = _pipeServer != null ? _pipeName : S._("0");
			int i = 1;

			if (_startInfo.CrashOnStart)
				args[i++] = S._("-crash");
			else if (_startInfo.AttachDebugger)
				args[i++] = S._("-debugbreak");
			
			proc.Args = string.Join(S._(" "), args, 0, i);

			// Standard streams are redirected only when there is no pipe.
			if (_pipeServer == null)
			{
				proc.RedirectStandardInput = true;
				proc.RedirectStandardOutput = true;
			}

			if (!string.IsNullOrEmpty(proc.UserName))
			{
				// It doesn't necessarily mean that client process is running under this user.
				// We might just want to start a process under some user when having a local admin account.
				
				try
				{
					// The target user gets read and execute rights on the executable; an unmapped
					// identity is ignored.
					Utils.GrantReadAndExecute(proc.FileName, proc.UserName);
				}
				catch (IdentityNotMappedException)
				{
					// Some local users do not have access to their own profile.
					// In this case we need to share worker process location in a more relaxed way.
					// Fix for TGD-3.
				}
			}
			
			_process = proc.Start(formatter);
			
			// The job object lets the child be killed when this process exits.
			if (StartInfo.KillOnParentExit)
			{
				_jobObject = EnvironmentInfo.CreateJobObject();
				_jobObject.AddProcess(_process.Handle);
			}
			
			_pid = _process.Id;
			
			if (_pipeServer != null)
				AcceptPipe(_pipeServer);
			
			// This must be set before the WriteStream getter is used, because the getter throws
			// otherwise. The pipe must already be connected.
			_started = true;
			var stream = WriteStream;
			// NonClosingStream leaves the worker stream open when the writer is disposed.
			using (var writer = new BinaryWriter(new NonClosingStream(stream)))
			{
				writer.Write((int)_startInfo.LoadingStrategy);
				writer.Write(QualifiedInfo.Serialize(_targetMethod));
				writer.Write(_targetMethod.Module.FullyQualifiedName);
			}
			
			// The start info goes last, matching Trampoline's read order.
			formatter.Serialize(stream, _startInfo);
		}

		public void Join()
		{
			if (_process.HasExited)
				return;

			try
			{
				_process.WaitForExit();
			}
			catch (InvalidOperationException)
			{
				// At this point of ownership handed over.
			}
		}

		public InstanceStartInfo StartInfo
		{
			get
			{
				return _startInfo;
			}
			set
			{
				_startInfo = value;
			}
		}

		public bool HasExited
		{
			get
			{
				var current = Stopwatch.GetTimestamp();

				// The real check runs at most every 100 ms, and the cached value is returned in
				// between. Any exception from the check counts as exited.
				if (current - _lastCheck > sExitCheckInterval)
				{
					try
					{
						lock (_process)
						{
							_exited = _process.HasExited;
						}
					}
					catch (Exception)
					{
						_exited = true;
					}
					
					_lastCheck = current;
				}

				return _exited;
			}
		}
		
		~RpcWorker()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The child is polled ten times at 200 ms, about two seconds in all, and killed if still
		/// running. The job object and the owned template are released only on explicit Dispose,
		/// not from the finalizer.
		/// </summary>
		void Dispose(bool disposing)
		{
			if (_pipeServer != null)
				_pipeServer.Dispose();
			
			if (_process != null)
			{
				// Try to be polite about killing things.
				int i = 0;
				while (!_process.HasExited)
				{
					if (i >= 10)
					{
						_process.Kill();
						break;
					}
					else
					{
						Thread.Sleep(200);
						++i;
					}
				}

				_process.Close();
				_process.Dispose();
				_process = null;
			}

			if (disposing)
			{
				if (_jobObject != null)
					_jobObject.Dispose();
				
				if (_ownsTemplate && _template != null)
					_template.Dispose();
			}
		}
	}
}
