using System;
using System.Security;
using WebSupergoo.TaskGarden.Core;

namespace WebSupergoo.TaskGarden.Windows {

	/// <summary>
	/// Provides a set of window stations and desktop related methods.
	/// </summary>
	[SecuritySafeCritical]
	internal static class WindowStation  {
		/// <summary>
		/// Creates a new window station.
		/// </summary>
		/// <param name="name">The name of the window station.</param>
		public static SafeWindowStationHandle CreateWindowStation(string name) {
			// Passes 0 for flags and a null security descriptor, so the station gets default
			// security and all window station access rights.
			return SafePInvoke.CreateWindowStation(name, 0, SafePInvoke.AccessRights.WINSTA_ALL_ACCESS, IntPtr.Zero);
		}

		/// <summary>
		/// Creates a new desktop.
		/// </summary>
		/// <param name="name">The name of the desktop.</param>
		public static SafeWindowDesktopHandle CreateDesktop(string name) {
			// Null device and devmode use the default display settings; the desktop is created on
			// the calling process's current window station.
			return SafePInvoke.CreateDesktop(name, null, null, 0, SafePInvoke.AccessRights.GENERIC_ALL, IntPtr.Zero);
		}
	}
}
