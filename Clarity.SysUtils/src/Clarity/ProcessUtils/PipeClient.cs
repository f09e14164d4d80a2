/*
 * Connects to a named pipe and exchanges length-prefixed messages through PipeMessages. Start must
 * run before any read or write. Once reading starts, messages arrive through DataReceived on a
 * worker thread, and PipeClosed is raised when the read loop ends.
 */
using System;
using System.IO.Pipes;

namespace Clarity.ProcessUtils
{
    /// <summary>
    ///     The client end of a named pipe; Start connects and then runs onConnected (it usually calls ReadStringAsync).
    /// </summary>
    public class PipeClient
    {
        private const int ConnectTimeoutInMilliseconds = 5000;

        private readonly NamedPipeClientStream _pipe;
        private readonly Action<PipeClient> _onConnected;

        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler<EventArgs> PipeClosed;

        public PipeClient(string serverName, string pipeName, Action<PipeClient> onConnected)
        {
            _onConnected = onConnected;
            _pipe = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        public void Start()
        {
            // Connect blocks for up to five seconds and throws TimeoutException when no server
            // answers; onConnected then never runs.
            _pipe.Connect(ConnectTimeoutInMilliseconds);
            _onConnected?.Invoke(this);
        }

        public void ReadStringAsync()
        {
            // No log is passed, so a read that ends with an I/O error raises PipeClosed without
            // recording why.
            PipeMessages.ReadAsync(_pipe,
                m => DataReceived?.Invoke(this, new PipeEventArgs(m)),
                () => PipeClosed?.Invoke(this, EventArgs.Empty),
                null);
        }

        public void WriteString(string message)
        {
            PipeMessages.Write(_pipe, message);
        }

        public void Stop()
        {
            // After Stop the stream is disposed, so a later WriteString or Start throws
            // ObjectDisposedException.
            _pipe.Dispose();
        }
    }
}
