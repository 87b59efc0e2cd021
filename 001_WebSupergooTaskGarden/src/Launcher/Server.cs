/*
 * Runs a single-instance named-pipe service that, on request, starts a process under credentials
 * sent by a client, on a desktop it creates inside its own window station. ServerMain creates the
 * window station and desktop, switches the process and thread to them, then creates a global
 * auto-reset event as the pulse. The loop waits on that pulse before it accepts each pipe
 * connection, so every connection must follow a Set on the event. Each request is read as one
 * LaunchInfo and answered with one RpcReturnValue that holds either the process-creation result or
 * the caught exception. Stop clears the running flag and sets the pulse so the loop ends, and
 * Exists detects a server by opening its pulse event.
 */
using System;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using WebSupergoo.TaskGarden.Core;
using WebSupergoo.TaskGarden.Windows;

namespace WebSupergoo.TaskGarden.Launcher
{
	internal sealed class Server: IDisposable
	{
		private const string DesktopName
			= "Default";
		private bool _running;
		private NamedPipeServerStream _server;
		private EventWaitHandle _pulse;
		private string _name;
		
		public Server(string name)
		{
			_name = name;
			PipeSecurity security = new PipeSecurity();
			RpcWorker.SetUpPipeSecurity(security, new SecurityIdentifier(WellKnownSidType.WorldSid, null)); // Everyone may ask for a launch.
			// A maximum of one server instance means requests are served strictly one at a time; a
			// second client cannot connect until Disconnect runs at the end of the loop.
			_server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
		}
		private static string WindowStationName
		{
			get { return "Server\\Winlogon"; }
		}
		private static string FullDesktopName
		{
			get { return WindowStationName + "\\" + DesktopName; }
		}
		/// <summary>
		/// Returns false only when the pulse event cannot be opened; any other failure to open it,
		/// such as missing rights, propagates instead.
		/// </summary>
		public static bool Exists(string name)
		{
			try{
				using(GetPulseForServer(name)){}
			} catch(WaitHandleCannotBeOpenedException){
				return false;
			}
			return true;
		}
		private static string GetPulseName(string name)
		{
			return "Global\\WebSupergoo.TaskGarden.Launcher.Server.Pulse." + name; // Must be Global, as all clients are in a different session to the server.
		}
		[System.Security.SecuritySafeCritical]
		public static EventWaitHandle GetPulseForServer(string name)
		{
			return EventWaitHandle.OpenExisting(GetPulseName(name), EventWaitHandleRights.Modify);
		}
		[System.Diagnostics.Conditional("DEBUG")]
		private static void Log(string message)
		{
		}
		[System.Security.SecuritySafeCritical]
		public void ServerMain()
		{
			if(_running)
				throw new InvalidOperationException("Server is already running");
			_running = true;
			LaunchInfo info;
			RpcReturnValue result;
			// The desktop is created after the process is switched to this window station, because
			// CreateDesktop places the desktop in the calling process's window station.
			SafeWindowStationHandle windowStation = WindowStation.CreateWindowStation(WindowStationName);
			if(windowStation.IsInvalid)
				throw new CoreException("Could not create window station", new System.ComponentModel.Win32Exception());
			using(new ScopedSetProcessWindowStation(windowStation))
			{
				SafeWindowDesktopHandle desktop = WindowStation.CreateDesktop(DesktopName);
				if(desktop.IsInvalid)
					throw new CoreException("Could not create desktop instance", new System.ComponentModel.Win32Exception());
				using(new ScopedSetThreadDesktop(desktop))
				{
					EventWaitHandleSecurity pulseSecurity = new EventWaitHandleSecurity();
					pulseSecurity.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.Modify, AccessControlType.Allow));
					bool createdNew;
					// Auto-reset means each Set releases exactly one wait. If createdNew is false,
					// another server already holds this name, so startup stops here.
					_pulse = new EventWaitHandle(false, EventResetMode.AutoReset, GetPulseName(_name), out createdNew, pulseSecurity); // Must be created before incoming connection made.
					if(!createdNew)
						throw new CoreException(string.Format(CultureInfo.InvariantCulture, "A Task Garden server is already running with the name '{0}'", _name));
					BinaryFormatter formatter = LooseBinder.NewBinaryFormatter();
					// Restricts deserialization to LaunchInfo.
					formatter.Binder = new LaunchInfoBinder();
					while(true)
					{
						// Re-checking _running after each pulse lets Stop end the loop without a
						// client connecting.
						_pulse.WaitOne();
						if(!_running)
							break;
						_server.WaitForConnection();
						info = (LaunchInfo) formatter.Deserialize(_server);
						result = new RpcReturnValue();
						// Preset to Failed so that an exception from process creation leaves the
						// reply marked failed, with the exception attached.
						result.Status = RpcStatus.Failed;
						try{
							result.ReturnValue = ProcessCreator.CreateProcessWithLogon(info.UserName, info.Domain, info.Password, info.LoadUserProfile, FullDesktopName, info.FileName, info.Args, info.WorkingDir);
							result.Status = RpcStatus.Success;
						} catch(Exception e){
							result.Exception = e;
						}
						formatter.Serialize(_server, result);
						// Waits for the client to read the reply before Disconnect, which would
						// otherwise discard unread data.
						_server.WaitForPipeDrain();
						_server.Disconnect(); // Ready for the next client.
					}
				}
			}
		}
		public void Stop()
		{
			_running = false;
			_pulse.Set(); // Break out of possible wait.
		}
		public void Dispose()
		{
			if(_server != null)
				_server.Dispose();
			if(_pulse != null)
				_pulse.Close();
		}
		/// <summary>
		///  A client may send nothing but a LaunchInfo: the server reads no other type.
		/// </summary>
		private sealed class LaunchInfoBinder: SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// Only the full type name is compared; the assembly name is not checked.
				if(typeName != typeof(LaunchInfo).FullName)
					throw new SerializationException("The server accepts only a LaunchInfo");
				return typeof(LaunchInfo);
			}
		}
	}
}
