using System;
using System.Runtime.Serialization;

namespace Clarity.TaskServerCommon
{
    /// <summary>
    /// Exception indicating failure of a file upload, including upload preparation.
    /// </summary>
    [Serializable]
    internal class FileUploadException : Exception
    {
        public FileUploadException() { }
        public FileUploadException(string message) : base(message) { }

        public FileUploadException(string message, Exception inner) : base(message, inner) { }

        protected FileUploadException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
