using System;
using System.ComponentModel;
using System.Security;
using WebSupergoo.TaskGarden.Core;

namespace WebSupergoo.TaskGarden.Windows {

	/// <summary>
	/// Makes a window station the process's own until disposed of, then puts the previous one back.
	/// </summary>
	[SecuritySafeCritical]
	internal sealed class ScopedSetProcessWindowStation : IDisposable {
		IntPtr _previous;

		public ScopedSetProcessWindowStation(SafeWindowStationHandle windowStation) {
			_previous = SafePInvoke.GetProcessWindowStation();
			if (!SafePInvoke.SetProcessWindowStation(windowStation))
				throw new Win32Exception();
		}

		public void Dispose() {
			SafePInvoke.SetProcessWindowStation(new SafeWindowStationHandle(_previous, false));
		}
	}

	/// <summary>
	/// Makes a desktop the calling thread's own until disposed of, then puts the previous one back.
	/// </summary>
	[SecuritySafeCritical]
	internal sealed class ScopedSetThreadDesktop : IDisposable {
		IntPtr _previous;

		public ScopedSetThreadDesktop(SafeWindowDesktopHandle desktop) {
			_previous = SafePInvoke.GetThreadDesktop(SafePInvoke.GetCurrentThreadId());
			if (!SafePInvoke.SetThreadDesktop(desktop))
				throw new Win32Exception();
		}

		public void Dispose() {
			SafePInvoke.SetThreadDesktop(new SafeWindowDesktopHandle(_previous, false));
		}
	}
}
