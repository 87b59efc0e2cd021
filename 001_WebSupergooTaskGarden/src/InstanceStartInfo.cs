using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;

using WebSupergoo.TaskGarden.Core;

namespace WebSupergoo.TaskGarden
{
    /// <summary>
    /// Additional information relevant to starting up a new instance
    /// </summary>
    [Serializable]
    public sealed class InstanceStartInfo : ISerializable
    {
        #region Member Fields

        /// <summary>
        /// Only Communication gets a non-default value here. Every other field keeps its type
        /// default.
        /// </summary>
        public InstanceStartInfo()
        {
            #region Handle Pre-Win2008
            try
            {
                OperatingSystem os = Environment.OSVersion;

                // Example: version 5.2 on Win32NT gets NamedPipe. Version 6.1 or another platform
                // keeps the enum's default value.
                if (os.Platform == PlatformID.Win32NT)
                {
                    if (os.Version.Major < 6)
                    {
                        _communication = InterProcessCommunication.NamedPipe;
                    }
                }
            }
            catch
            {
                // Used only when reading the OS version throws.
                _communication = InterProcessCommunication.StandardStreams;
            }

            #endregion
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Keys must match those written in GetObjectData. AttachDebugger is not restored, so it is
        /// false after a round trip.
        /// </summary>
        internal InstanceStartInfo(SerializationInfo info, StreamingContext context)
        {
            // Enums travel as their integer values, so both sides must use the same numbering for
            // RunIn, LoadingStrategy and InterProcessCommunication.
            _runIn = (RunIn)info.GetInt32(Tokens.RunIn);
            _userName = info.GetString(Tokens.UserName);
            _domain = info.GetString(Tokens.Domain);
            _password = info.GetString(Tokens.Password);
            _loadUserProfile = info.GetBoolean(Tokens.LoadUserProfile);
            _workingDirectory = info.GetString(Tokens.WorkingDirectory);

            _loadingStrategy = (LoadingStrategy)info.GetInt32(Tokens.LoadingStrategy);
            _communication = (InterProcessCommunication)info.GetInt32(Tokens.Communication);
            _killOnParentExit = info.GetBoolean(Tokens.KillOnParentExit);
            _crashOnStart = info.GetBoolean(Tokens.CrashOnStart);
            _deleteContainingFolderOnExit = info.GetBoolean(Tokens.DeleteFolderOnExit);
            _debugMode = info.GetBoolean(Tokens.DebugMode);
        }

        /// <summary>
        /// Writes every field except _attachDebugger. Values are looked up by key, so write order
        /// does not matter.
        /// </summary>
        [System.Security.SecurityCritical]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(Tokens.RunIn, (int)_runIn);
            info.AddValue(Tokens.UserName, _userName);
            info.AddValue(Tokens.Domain, _domain);
            info.AddValue(Tokens.Password, _password);
            info.AddValue(Tokens.LoadUserProfile, _loadUserProfile);
            info.AddValue(Tokens.WorkingDirectory, _workingDirectory);

            info.AddValue(Tokens.LoadingStrategy, (int)_loadingStrategy);
            info.AddValue(Tokens.Communication, (int)_communication);
            info.AddValue(Tokens.KillOnParentExit, _killOnParentExit);
            info.AddValue(Tokens.CrashOnStart, _crashOnStart);
            info.AddValue(Tokens.DeleteFolderOnExit, _deleteContainingFolderOnExit);
            info.AddValue(Tokens.DebugMode, _debugMode);
        }

        #endregion

        /// <summary>
        /// Where to run the instance
        /// </summary>
        public RunIn RunIn { get { return _runIn; } set { _runIn = value; } }

        /// <summary>
        /// The username to be used to create the process
        /// </summary>
        public string UserName { get { return _userName; } set { _userName = value; } }

        /// <summary>
        /// The domain to be used to create the process
        /// </summary>
        public String Domain { get { return _domain; } set { _domain = value; } }

        /// <summary>
        /// The password to be used to create the process
        /// </summary>
        public String Password { get { return _password; } set { _password = value; } }

        /// <summary>
        /// Loads the user's profile into the HKey CurrentUser
        /// </summary>
        public Boolean LoadUserProfile { get { return _loadUserProfile; } set { _loadUserProfile = value; } }


        #region Internal Members

        /// <summary>
        /// The folder from which to load the assembly and dependencies
        /// </summary>
        internal String WorkingDirectory { get { return _workingDirectory; } set { _workingDirectory = value; } }
        /// <summary>
        /// Determines what resources are used in creating the new instance.
        /// <para>Mono does not support Reflection so you must specify DLLReference</para>
        /// </summary>
        internal LoadingStrategy LoadingStrategy { get { return _loadingStrategy; } set { _loadingStrategy = value; } } 

        /// <summary>
        /// When accepting and requesting messages to or from a cross-process instance, 
        /// the type of channel to open.
        /// </summary>
        internal InterProcessCommunication Communication { get { return _communication; } set { _communication = value; } }

        /// <summary>
        /// Determines whether or not the child process will exit when the parent process is terminated.
        /// </summary>
        public Boolean KillOnParentExit { get { return _killOnParentExit; } set { _killOnParentExit = value; } }

        /// <summary>
        /// Used to test scenarios.  Will crash the instance instead of attempting to load it.
        /// </summary>
        internal Boolean CrashOnStart { get { return _crashOnStart; } set { _crashOnStart = value; } }

        /// <summary>
        /// Forces the deletion of files copied to the remote instance host process.
        /// </summary>
        internal Boolean DeleteContainingFolderOnExit { get { return _deleteContainingFolderOnExit; } set { _deleteContainingFolderOnExit = value; } }

        /// <summary>
        /// Serialized with the other settings, unlike AttachDebugger below.
        /// </summary>
        internal bool DebugMode { get { return _debugMode; } set { _debugMode = value; } }

        /// <summary>
        /// Never serialized, so it has effect only in the process that set it.
        /// </summary>
        internal bool AttachDebugger { get { return _attachDebugger; } set { _attachDebugger = value; } }
        
        #endregion

        #region MEMBER FIELDS

        /// <summary>
        /// Defaults to the zero value of RunIn. Start creates an RpcCaller only for NewProcess.
        /// </summary>
        RunIn _runIn;

        String _userName;

        String _domain;

        String _password;

        Boolean _loadUserProfile;

        String _workingDirectory;

        LoadingStrategy _loadingStrategy;

        InterProcessCommunication _communication;

        Boolean _killOnParentExit;

        Boolean _crashOnStart;

        Boolean _deleteContainingFolderOnExit;

        Boolean _debugMode;

        bool _attachDebugger;

        #endregion
    }
}
