using System;
using System.ComponentModel;
using System.IO;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	/// Handles passed between the caller and its worker process.
	/// </summary>
	[SecuritySafeCritical]
	internal static class Ipc
	{
		// Kept alive for as long as the process runs: it is the standard output handle from then on.
		static SafeFileHandle sNullOutput;

		/// <summary>
		/// This process's handle as seen by the target process; it is the target's to close.
		/// </summary>
		public static SafeProcessHandle DuplicateCurrentProcessHandle(SafeProcessHandle target)
		{
			IntPtr current = SafePInvoke.GetCurrentProcess();
			return new SafeProcessHandle(Duplicate(current, target.DangerousGetHandle()), false);
		}

		/// <summary>
		/// The wait handle as seen by the requesting process; it is the requestor's to close.
		/// </summary>
		public static SafeWaitHandle DuplicateWaitHandle(SafeProcessHandle requestor, SafeWaitHandle waitHandle)
		{
			return new SafeWaitHandle(Duplicate(waitHandle.DangerousGetHandle(), requestor.DangerousGetHandle()), false);
		}

		static IntPtr Duplicate(IntPtr source, IntPtr targetProcess)
		{
			IntPtr result;
			if (!SafePInvoke.DuplicateHandle(SafePInvoke.GetCurrentProcess(), source, targetProcess, out result,
				0, false, SafePInvoke.DUPLICATE_SAME_ACCESS))
				throw new Win32Exception();
			return result;
		}

		/// <summary>
		/// The worker's standard output carries the protocol, so anything else written to the
		/// console, managed or native, is sent nowhere.
		/// </summary>
		public static void DisableConsoleOutput()
		{
			Console.SetOut(TextWriter.Null);
			sNullOutput = SafePInvoke.CreateFile(S._("NUL"),
				SafePInvoke.FileAccessT.GENERIC_WRITE,
				SafePInvoke.FileShareT.FILE_SHARE_READ | SafePInvoke.FileShareT.FILE_SHARE_WRITE,
				IntPtr.Zero,
				SafePInvoke.CreationDispositionT.OPEN_EXISTING,
				SafePInvoke.FileAttributesT.FILE_ATTRIBUTE_NORMAL,
				IntPtr.Zero);
			if (!sNullOutput.IsInvalid)
				SafePInvoke.SetStdHandle(SafePInvoke.StdHandle.STD_OUTPUT_HANDLE, sNullOutput);
		}
	}
}
