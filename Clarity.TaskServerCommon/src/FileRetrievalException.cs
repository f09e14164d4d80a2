using System;
using System.Runtime.Serialization;

namespace Clarity.TaskServerCommon
{
    /// <summary>
    /// Exception indicating failure of a non-fatal file retrieval like zipping a log file.
    /// </summary>
    [Serializable]
    public class FileRetrievalException : Exception
    {
        public FileRetrievalException() { }
        public FileRetrievalException(string message) : base(message) { }

        public FileRetrievalException(string message, Exception inner)
            : base(message, inner) { }

        protected FileRetrievalException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
