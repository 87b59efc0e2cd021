using System;
using System.Diagnostics.CodeAnalysis;

namespace WebSupergoo.TaskGarden.Launcher
{
    /// <summary>
    /// Client -> Server Message
    /// </summary>
    [Serializable]
    internal sealed class LaunchInfo
    {
        /// <summary>
        /// User Name
        /// </summary>
        public string UserName;
        /// <summary>
        /// Domain Name
        /// </summary>
        public string Domain;
        /// <summary>
        /// Password
        /// </summary>
        public string Password;
        /// <summary>
        /// Load User Profile
        /// </summary>
        public bool LoadUserProfile;

        /// <summary>
        /// Exe Name
        /// </summary>
        public string FileName;

        /// <summary>
        /// Command Arguments for the exe
        /// </summary>
        public string Args;
        /// <summary>
        /// Current Working Directory
        /// </summary>
        public string WorkingDir;

        /// <summary>
        /// Client serializes this with BinaryFormatter. Field names and types form the message, so
        /// both ends must use the same type.
        /// </summary>
        public LaunchInfo(string userName, string domain, string password, bool loadUserProfile, string fileName, string args, string workingDir)
        {
            UserName = userName;
            Domain = domain;
            // The password is carried as a plain string field in the message.
            Password = password;
            LoadUserProfile = loadUserProfile;
            FileName = fileName;
            Args = args;
            WorkingDir = workingDir;
        }
    }
}
