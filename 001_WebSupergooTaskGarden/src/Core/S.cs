namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	/// Marks the library's own strings; each is returned as it is written.
	/// </summary>
	internal static class S
	{
		public static string _(string text)
		{
			return text;
		}
	}
}
