using System;
using System.IO.Pipes;

namespace Clarity.ProcessUtils
{
    /// <summary>
    ///     Sends one-way messages to the Clarity Task Tray's pipe server.
    /// </summary>
    public class ClarityPipeClient
    {
        private const string TaskTrayPipe = "ClarityTaskTrayPipe";
        private const string TaskTrayProcess = "ClarityTaskTray";
        private const string TestConnectionMessage = "TEST_CLARITYTASK_PIPE_CONNECTION";
        private const int TestConnectionTimeoutInMilliseconds = 1000;

        private readonly Action<string, bool> _log;

        public ClarityPipeClient(Action<string, bool> log)
        {
            _log = log;
        }

        /// <summary>
        ///     Sends the test message to the Task Tray of the session; true when it was delivered.
        /// </summary>
        public bool TestConnection(PipeName.PipeNameSessionType sessionType, bool logDetails)
        {
            var pipeName = PipeName.GetPipeName(TaskTrayPipe, TaskTrayProcess, sessionType);
            if (logDetails)
            {
                _log?.Invoke($"Testing connection to pipe {pipeName} ({sessionType}).", false);
            }

            var sent = Send(TestConnectionMessage, pipeName, TestConnectionTimeoutInMilliseconds);
            if (logDetails || !sent)
            {
                _log?.Invoke(sent ? $"Connected to pipe {pipeName}." : $"Unable to connect to pipe {pipeName}.", !sent);
            }

            return sent;
        }

        /// <summary>
        ///     Connects to the pipe (waiting at most timeoutInMilliseconds) and writes the message; false when it can't.
        /// </summary>
        public bool Send(string message, string pipeName, int timeoutInMilliseconds)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    pipe.Connect(timeoutInMilliseconds);
                    PipeMessages.Write(pipe, message);
                }

                return true;
            }
            catch (Exception ex)
            {
                _log?.Invoke($"Unable to send '{message}' to pipe {pipeName}: {ex.Message}", true);
                return false;
            }
        }
    }
}
