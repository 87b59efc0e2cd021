using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using WebSupergoo.TaskGarden.Core;

namespace WebSupergoo.TaskGarden.Windows {

	[SecuritySafeCritical]
	internal static class FileDeleter {
		/// <summary>
		/// Deletes a file or a folder with all it holds, and says nothing when it cannot.
		/// </summary>
		public static void DeleteSilently(string path) {
			try {
				if (Directory.Exists(path))
					Directory.Delete(path, true);
				else
					SafePInvoke.DeleteFile(path);
			} catch {
			}
		}

		/// <summary>
		/// Deletes a file or folder some seconds after the calling process has ended: a running
		/// exe cannot delete itself, so a hidden PowerShell waits for it and deletes it.
		/// </summary>
		public static void DeleteWithDelay(string path, int seconds) {
			string command = string.Format(CultureInfo.InvariantCulture,
				S._("-NoProfile -NonInteractive -WindowStyle Hidden -Command \"Wait-Process -Id {0} -ErrorAction SilentlyContinue; Start-Sleep -Seconds {1}; Remove-Item -LiteralPath '{2}' -Recurse -Force\""),
				Process.GetCurrentProcess().Id, seconds, path.Replace("'", "''"));
			var info = new ProcessStartInfo(S._("powershell.exe"), command);
			info.UseShellExecute = false;
			info.CreateNoWindow = true;
			Process.Start(info).Dispose();
		}
	}
}
