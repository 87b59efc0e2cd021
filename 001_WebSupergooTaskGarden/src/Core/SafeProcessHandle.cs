using System;
using Microsoft.Win32.SafeHandles;

namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	/// A Win32 process handle, closed through SafePInvoke when owned.
	/// </summary>
	internal sealed class SafeProcessHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		public SafeProcessHandle(IntPtr handle, bool ownsHandle) : base(ownsHandle)
		{
			SetHandle(handle);
		}

		protected override bool ReleaseHandle()
		{
			return SafePInvoke.CloseHandle(handle);
		}
	}
}
