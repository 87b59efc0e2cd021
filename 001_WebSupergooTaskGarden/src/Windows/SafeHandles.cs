using System;
using System.Security;
using Microsoft.Win32.SafeHandles;
using WebSupergoo.TaskGarden.Core;

namespace WebSupergoo.TaskGarden.Windows {

	/// <summary>
	/// A window station handle, closed with CloseWindowStation when owned.
	/// </summary>
	[SecuritySafeCritical]
	internal sealed class SafeWindowStationHandle : SafeHandleZeroOrMinusOneIsInvalid {
		SafeWindowStationHandle() : base(true) {
		}

		public SafeWindowStationHandle(IntPtr handle, bool ownsHandle) : base(ownsHandle) {
			SetHandle(handle);
		}

		protected override bool ReleaseHandle() {
			return SafePInvoke.CloseWindowStation(handle);
		}
	}

	/// <summary>
	/// A desktop handle, closed with CloseDesktop when owned.
	/// </summary>
	[SecuritySafeCritical]
	internal sealed class SafeWindowDesktopHandle : SafeHandleZeroOrMinusOneIsInvalid {
		SafeWindowDesktopHandle() : base(true) {
		}

		public SafeWindowDesktopHandle(IntPtr handle, bool ownsHandle) : base(ownsHandle) {
			SetHandle(handle);
		}

		protected override bool ReleaseHandle() {
			return SafePInvoke.CloseDesktop(handle);
		}
	}

	/// <summary>
	/// A user's access token, closed with CloseHandle.
	/// </summary>
	[SecuritySafeCritical]
	internal sealed class SafeUserTokenHandle : SafeHandleZeroOrMinusOneIsInvalid {
		SafeUserTokenHandle() : base(true) {
		}

		protected override bool ReleaseHandle() {
			return SafePInvoke.CloseHandle(handle);
		}
	}
}
