using System.ServiceProcess;

namespace WebSupergoo.TaskGarden.Launcher
{
	/// <summary>
	///  The Windows service that runs the Launcher, which starts workers as other users.
	/// </summary>
	internal sealed class LauncherService: ServiceBase
	{
		private ServiceCore _core;

		public LauncherService()
		{
			ServiceName = ServiceCore.ServerName;
		}
		protected override void OnStart(string[] args)
		{
			_core = new ServiceCore();
			_core.Start();
		}
		protected override void OnStop()
		{
			_core.Stop();
		}
	}
}
