using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using WebSupergoo.TaskGarden.Launcher;

namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	/// Starts a worker process, as another user when a UserName is given.
	/// </summary>
	internal sealed class ProcessStarter
	{
		public ProcessStarter(string fileName)
		{
			FileName = fileName;
		}

		public string FileName { get; set; }
		public string UserName { get; set; }
		public string Domain { get; set; }
		public string Password { get; set; }
		public bool LoadUserProfile { get; set; }
		public string WorkingDir { get; set; }
		public string Args { get; set; }
		public bool RedirectStandardInput { get; set; }
		public bool RedirectStandardOutput { get; set; }

		/// <summary>
		/// With a UserName and the Launcher service running, the service starts the process on its
		/// own desktop; otherwise it is started here.
		/// </summary>
		[SecuritySafeCritical]
		public Process Start(BinaryFormatter formatter)
		{
			if (!string.IsNullOrEmpty(UserName) && ServiceCore.IsRunning)
			{
				using (Client client = ServiceCore.MakeClient(formatter))
				{
					return client.LaunchAsUser(UserName, Domain, Password, LoadUserProfile, FileName, Args, WorkingDir);
				}
			}

			var info = new ProcessStartInfo(FileName, Args);
			info.UseShellExecute = false;
			info.CreateNoWindow = true;
			info.RedirectStandardInput = RedirectStandardInput;
			info.RedirectStandardOutput = RedirectStandardOutput;
			if (!string.IsNullOrEmpty(WorkingDir))
				info.WorkingDirectory = WorkingDir;

			if (!string.IsNullOrEmpty(UserName))
			{
				info.UserName = UserName;
				info.Domain = Domain;
				info.LoadUserProfile = LoadUserProfile;
				info.Password = new SecureString();
				foreach (char c in Password ?? string.Empty)
					info.Password.AppendChar(c);
			}

			return Process.Start(info);
		}
	}
}
