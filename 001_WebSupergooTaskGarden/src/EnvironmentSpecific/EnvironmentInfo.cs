using System;
using WebSupergoo.TaskGarden.Windows;

namespace WebSupergoo.TaskGarden.EnvironmentSpecific
{
    /// <summary>
    /// Class containing OS specific information
    /// </summary>
	internal static class EnvironmentInfo
	{
		/// <summary>
		/// The operating system on which TaskGarden is built
		/// </summary>
		public const OperatingSystem OperatingSystem = OperatingSystem.Windows;

        /// <summary>
        /// Gets a JobObject that is appropriate for the current operating system
        /// </summary>
        /// <returns>Process associator</returns>
        public static IJobObject CreateJobObject()
        {
            // Every call returns a new JobObject.
            return new JobObject();
        }

        /// <summary>
        /// Deletes a file with no exception handling.
        /// </summary>
        /// <param name="fileName">path to file</param>
        public static void DeleteFileSilently(string fileName)
        {
            // Forwards to FileDeleter; per the summary, no exception handling is added here.
            FileDeleter.DeleteSilently(fileName);
        }
	}
} // end namespace WebSupergoo.TaskGarden.EnvironmentSpecific
