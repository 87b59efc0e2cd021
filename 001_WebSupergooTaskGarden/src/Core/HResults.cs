namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	/// HRESULT values the framework keeps internal.
	/// </summary>
	internal static class HResults
	{
		public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
	}
}
