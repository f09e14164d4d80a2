/*
 * Event arguments for the pipe classes: one carries a received message in String, and the other
 * two carry no data.
 */
using System;

namespace Clarity.ProcessUtils
{
    public class PipeEventArgs : EventArgs
    {
        public PipeEventArgs(string text)
        {
            String = text;
        }

        public string String { get; }
    }

    public class ClientConnectedEventArgs : EventArgs
    {
    }

    public class ClientDisconnectedEventArgs : EventArgs
    {
    }
}
