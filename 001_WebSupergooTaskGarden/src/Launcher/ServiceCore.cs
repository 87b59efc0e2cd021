/*
 * Hosts one launcher Server on its own thread and provides static factories that bind servers and
 * clients to a shared, settable pipe name. Start builds the server and runs ServerMain on a new
 * thread; Stop signals it, joins that thread and disposes it, so Stop must follow Start.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace WebSupergoo.TaskGarden.Launcher
{
	internal sealed class ServiceCore: IDisposable
	{
		private Server _server;
		private Thread _serverThread;
		
		public ServiceCore()
		{
		}
		/// <summary>
		/// Changing ServerName affects only servers and clients made afterwards, and IsRunning.
		/// </summary>
		private static string sServerName = "WebSupergoo.TaskGarden.Launcher.Host";
		private static int sClientMakeCount = 0;
		public static string ServerName
		{
			get { return sServerName; }
			set { sServerName = value; }
		}
		public static int ClientMakeCount
		{
			get { return sClientMakeCount; }
			set { sClientMakeCount = value; }
		}
		public static Client MakeClient(BinaryFormatter formatter)
		{
			Interlocked.Increment(ref sClientMakeCount);
			return new Client(sServerName, formatter);
		}
		public static Server MakeServer()
		{
			return new Server(sServerName);
		}
		public static bool IsRunning
		{
			get{return Server.Exists(sServerName);}
		}
		public void Start()
		{
			_server = MakeServer();
			_serverThread = new Thread(_server.ServerMain);
			_serverThread.Start();
		}
		public void Stop()
		{
			_server.Stop();
			// Join returns once the loop sees the cleared flag at its next pulse wait; a request
			// already past its pulse is finished first.
			_serverThread.Join();
			if(_server != null)
				_server.Dispose();
		}
		public void Dispose()
		{
			if(_server != null)
				_server.Dispose();
		}
	}
}
