/*
 * Holds Win32 constants; ERROR_ACCESS_DENIED matches the standard Windows error code.
 */
using System.Security;
using WebSupergoo.TaskGarden.Windows;
using WebSupergoo.TaskGarden.Core;

namespace WebSupergoo.TaskGarden.Windows {
	static class NativeMethods {
		public const int ERROR_ACCESS_DENIED = 5;

	}
}
