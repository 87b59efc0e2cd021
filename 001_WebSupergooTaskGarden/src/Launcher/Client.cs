/*
 * Asks a launcher server over a named pipe to start a process as another user: it signals the
 * server's event, connects, sends a serialized LaunchInfo and reads back an RpcReturnValue holding
 * the new process id.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;

using WebSupergoo.TaskGarden.Core;

namespace WebSupergoo.TaskGarden.Launcher
{
    /// <summary>
    /// A named pipe client that sends LaunchInfo serialized messages and receives ProcessInformation
    /// back.
    /// </summary>
    internal sealed class Client : IDisposable
    {
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope"
            , Justification = "Dispose calls it.")]
        public Client( string serverPipeName, BinaryFormatter formatter)
        {
            _client = new NamedPipeClientStream(serverPipeName);
            _formatter = formatter;
            _pulse = Server.GetPulseForServer(serverPipeName);
        }

        [Conditional("DEBUG")]
        private static void Log(string message)
        {
        }

        /// <summary>
        /// Sends a launch request to the server.
        /// </summary>
        public Process LaunchAsUser(string userName, string domain, string password, bool loadUserProfile, string fileName, string args, string workingDir)
        {
            // The event is set before Connect, which waits with no timeout until a server pipe
            // accepts.
            _pulse.Set();

            // A connected pipe can't connect again, so each Client serves a single launch request.
            _client.Connect();

            _formatter.Serialize(_client, new LaunchInfo(userName, domain, password, loadUserProfile, fileName, args, workingDir));

            RpcReturnValue retVal = (RpcReturnValue)_formatter.Deserialize(_client);
            if( retVal.Status != RpcStatus.Success )
            {
                // A non-success status is rethrown as CoreException wrapping the exception sent
                // back by the server.
                throw new CoreException("An exception occurred while attempting to create new instance.", retVal.Exception);
            }

            // The id is resolved locally, and GetProcessById throws ArgumentException if that
            // process has already exited.
            return Process.GetProcessById((int)retVal.ReturnValue);
        }

        public void Dispose()
        {
            if( _client != null )
            {
                _client.Dispose();
            }
            if( _pulse != null )
            {
                _pulse.Close();
            }
        }

        private NamedPipeClientStream _client;

        private BinaryFormatter _formatter;

        private EventWaitHandle _pulse;
    }
}
