using System;

namespace WebSupergoo.TaskGarden.Core
{
	internal static class DebugUtils
	{
		/// <summary>
		/// Ends the process at once, as a crash would; used by the -crash test option.
		/// </summary>
		public static void Crash()
		{
			Environment.FailFast(S._("crash requested"));
		}
	}
}
