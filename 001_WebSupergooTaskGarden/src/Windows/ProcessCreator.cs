/*
 * Starts a program under another account through CreateProcessWithLogonW, on a named window
 * station and desktop with no console window, and returns only its process id.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using WebSupergoo.TaskGarden.Core;

namespace WebSupergoo.TaskGarden.Windows {

	[SecuritySafeCritical]
	internal static class ProcessCreator {
		/// <summary>
		/// Starts a process as the given user on the given desktop ("station\desktop").
		/// </summary>
		/// <returns>The id of the new process.</returns>
		public static int CreateProcessWithLogon(string user, string domain, string password, bool loadUserProfile,
			string desktop, string fileName, string args, string workingDir) {
			var startupInfo = new SafePInvoke.StartupInfo();
			// cb must hold the structure's size, which the call reads to know the layout it was
			// given.
			startupInfo.cb = Marshal.SizeOf(typeof(SafePInvoke.StartupInfo));
			startupInfo.desktop = desktop;

			SafePInvoke.ProcessInformation processInfo;
			// The command line repeats the file name in quotes as argument zero, so a path with
			// spaces stays one token; an empty working directory is passed as null, so the new
			// process uses the caller's current directory.
			if (!SafePInvoke.CreateProcessWithLogonW(user, domain, password,
				loadUserProfile ? SafePInvoke.LogonFlags.LOGON_WITH_PROFILE : 0,
				fileName, "\"" + fileName + "\" " + args,
				SafePInvoke.CreationFlags.CREATE_NO_WINDOW, 0,
				string.IsNullOrEmpty(workingDir) ? null : workingDir,
				ref startupInfo, out processInfo))
				throw new Win32Exception();

			// Both handles are closed at once because the caller keeps only the id; closing them
			// does not end the process.
			SafePInvoke.CloseHandle(processInfo.thread);
			SafePInvoke.CloseHandle(processInfo.process);
			return processInfo.processId;
		}
	}
}
