/*
 * Serves one client on a named pipe that allows the maximum number of server instances under one
 * name, so several PipeServer objects can wait on the same name at once. The constructor creates
 * the pipe and starts an asynchronous wait. When a client connects, clientConnected raises
 * ClientConnectedEvent and then runs onConnected. Stop ends the connection or the pending wait,
 * and that wait then finishes in clientConnected's catch.
 */
using System;
using System.IO;
using System.IO.Pipes;

namespace Clarity.ProcessUtils
{
    /// <summary>
    ///     One server end of a named pipe: it waits for one client from its creation; onConnected runs once the
    ///     client is there (it usually calls ReadStringAsync).
    /// </summary>
    public class PipeServer
    {
        private readonly NamedPipeServerStream _pipe;
        private readonly string _pipeName;
        private readonly Action<PipeServer> _onConnected;
        private readonly Action<string> _log;

        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;
        public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;

        public PipeServer(string pipeName, Action<PipeServer> onConnected, Action<string> log)
        {
            _pipeName = pipeName;
            _onConnected = onConnected;
            _log = log;
            // Byte mode leaves framing to PipeMessages. The Asynchronous option is needed for
            // BeginWaitForConnection.
            _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The callback runs on a thread-pool thread, so ClientConnectedEvent and onConnected
            // do not run on the thread that constructed the server.
            _pipe.BeginWaitForConnection(clientConnected, null);
        }

        public void ReadStringAsync()
        {
            PipeMessages.ReadAsync(_pipe,
                m => DataReceived?.Invoke(this, new PipeEventArgs(m)),
                () => ClientDisconnectedEvent?.Invoke(this, new ClientDisconnectedEventArgs()),
                _log);
        }

        public void WriteString(string message)
        {
            PipeMessages.Write(_pipe, message);
        }

        public void Stop()
        {
            try
            {
                // Disconnect throws InvalidOperationException when no client is connected, hence
                // the check.
                if (_pipe.IsConnected)
                {
                    _pipe.Disconnect();
                }
            }
            catch (IOException ex)
            {
                _log?.Invoke($"Pipe {_pipeName} disconnect: {ex.Message}");
            }

            // Dispose runs even when Disconnect fails. With a wait still pending, it makes
            // EndWaitForConnection throw in clientConnected.
            _pipe.Dispose();
        }

        /// <summary>
        /// ToString returns the name the pipe was created with.
        /// </summary>
        public override string ToString()
        {
            return _pipeName;
        }

        private void clientConnected(IAsyncResult result)
        {
            try
            {
                // EndWaitForConnection throws IOException or ObjectDisposedException when Stop
                // disposed the pipe before any client came.
                _pipe.EndWaitForConnection(result);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // stopped before a client came
                _log?.Invoke($"Pipe {_pipeName} closed without a client: {ex.Message}");
                return;
            }

            // ClientConnectedEvent is raised before onConnected, so handlers see the connection
            // before reading starts.
            ClientConnectedEvent?.Invoke(this, new ClientConnectedEventArgs());
            _onConnected?.Invoke(this);
        }
    }
}
