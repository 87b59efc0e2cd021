namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	/// The names under which InstanceStartInfo stores its fields when serialized.
	/// </summary>
	internal static class Tokens
	{
		public const string RunIn = "RunIn";
		public const string UserName = "UserName";
		public const string Domain = "Domain";
		public const string Password = "Password";
		public const string LoadUserProfile = "LoadUserProfile";
		public const string WorkingDirectory = "WorkingDirectory";
		public const string LoadingStrategy = "LoadingStrategy";
		public const string Communication = "Communication";
		public const string KillOnParentExit = "KillOnParentExit";
		public const string CrashOnStart = "CrashOnStart";
		public const string DeleteFolderOnExit = "DeleteFolderOnExit";
		public const string DebugMode = "DebugMode";
	}
}
