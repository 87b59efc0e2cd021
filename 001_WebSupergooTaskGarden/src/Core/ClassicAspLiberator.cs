using System;
using System.Security;
using System.Security.Principal;

namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	/// Classic ASP runs its threads impersonating the web user, who may not open the processes
	/// this library starts.
	/// </summary>
	internal static class ClassicAspLiberator
	{
		/// <summary>
		/// Runs the function as the process's own identity and then puts any impersonation back.
		/// </summary>
		[SecuritySafeCritical]
		public static T Run<T>(Func<T> function)
		{
			using (WindowsIdentity.Impersonate(IntPtr.Zero))
			{
				return function();
			}
		}
	}
}
