using System.IO;
using System.Reflection;

namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	/// Loads assemblies the way the caller asked for in InstanceStartInfo.LoadingStrategy.
	/// </summary>
	internal static class AssemblyLoader
	{
		public static LoadingStrategy LoadingStrategy { get; set; }

		public static Assembly Load(string path)
		{
			if (LoadingStrategy == LoadingStrategy.LoadBytes)
				return Assembly.Load(File.ReadAllBytes(path));

			return Assembly.LoadFrom(path);
		}
	}
}
