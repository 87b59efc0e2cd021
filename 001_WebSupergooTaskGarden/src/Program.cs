using System.ServiceProcess;
using WebSupergoo.TaskGarden.Core;
using WebSupergoo.TaskGarden.Launcher;

namespace WebSupergoo.TaskGarden
{
	/// <summary>
	///  The assembly is its own worker host: started with arguments it is a worker process, and
	///  without any it is the Launcher's Windows service.
	/// </summary>
	internal static class Program
	{
		private static void Main(string[] args)
		{
			if(args.Length > 0)
				RpcWorker.Trampoline(args);
			else
				ServiceBase.Run(new LauncherService());
		}
	}
}
