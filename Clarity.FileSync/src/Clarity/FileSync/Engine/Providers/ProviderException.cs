/*
 * Defines three exception types that separate provider metadata read failures, metadata write
 * failures and setup failures, so a catch block can tell them apart by type. Each derives from
 * ApplicationException and only forwards its message, inner exception or serialization data to the
 * base constructor, adding no state of its own.
 */
using System;
using System.Runtime.Serialization;

namespace Clarity.FileSync.Engine.Providers
{
    /// <summary>
    /// The attribute and the protected SerializationInfo constructor together let the runtime
    /// serialize and rebuild this exception with its base data.
    /// </summary>
    [Serializable]
    class ProviderMetadataReadException : ApplicationException
    {
        public ProviderMetadataReadException()
        {
        }

        public ProviderMetadataReadException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException, so its stack trace is not lost when the
        /// error is rethrown as this type.
        /// </summary>
        public ProviderMetadataReadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ProviderMetadataReadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Shares the read exception's shape, so the two differ by type alone.
    /// </summary>
    [Serializable]
    class ProviderMetadataWriteException : ApplicationException
    {
        public ProviderMetadataWriteException()
        {
        }

        public ProviderMetadataWriteException(string message) : base(message)
        {
        }

        public ProviderMetadataWriteException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ProviderMetadataWriteException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Uses the same four constructors as the metadata exceptions.
    /// </summary>
    [Serializable]
    class ProviderSetupException : ApplicationException
    {
        public ProviderSetupException()
        {
        }

        public ProviderSetupException(string message) : base(message)
        {
        }

        public ProviderSetupException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ProviderSetupException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
