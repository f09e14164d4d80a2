/*
 * Defines four serializable exception types that report file sync provider failures as
 * ClarityException errors, each marked transient so the task treats them as retryable. The first
 * two prefix the message with the location type name and share error code 505; the id and relative
 * path types pass the message unchanged with codes 503 and 504. Each type has one constructor
 * without and one with an inner exception.
 */
using Clarity.PluginAPI.TaskErrorCodes;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;
using System;

namespace Clarity.FileSync.Engine.Providers.Exceptions
{
    [Serializable]
    internal class FileSyncApiException : ClarityException
    {
        /// <summary>
        /// For example, message "timeout" with LocationType.Box gives "Box: timeout".
        /// </summary>
        public FileSyncApiException(string message, FileSyncLocationConsts.LocationType locType)
            : base(locType.ToString() + ": " + message, ClarityErrorCode.ETLDataSourceProviderError_505, TargetErrorType.Transient)
        {
        }

        /// <summary>
        /// Same prefixed message and code as the constructor above, keeping the causing exception.
        /// </summary>
        public FileSyncApiException(string message, FileSyncLocationConsts.LocationType locType, Exception innerException)
            : base(locType.ToString() + ": " + message, ClarityErrorCode.ETLDataSourceProviderError_505, TargetErrorType.Transient, innerException)
        {
        }
    }

    [Serializable]
    internal class FileSyncGeneralException : ClarityException
    {
        /// <summary>
        /// Builds the same prefixed message and error code as FileSyncApiException, so callers can
        /// tell the two apart only by type.
        /// </summary>
        public FileSyncGeneralException(string message, FileSyncLocationConsts.LocationType locType)
            : base(locType.ToString() + ": " + message, ClarityErrorCode.ETLDataSourceProviderError_505, TargetErrorType.Transient)
        {
        }

        public FileSyncGeneralException(string message, FileSyncLocationConsts.LocationType locType, Exception innerException)
            : base(locType.ToString() + ": " + message, ClarityErrorCode.ETLDataSourceProviderError_505, TargetErrorType.Transient, innerException)
        {
        }
    }

    [Serializable]
    internal class FileSyncIdException : ClarityException
    {
        /// <summary>
        /// The message is used as given, with no location prefix.
        /// </summary>
        public FileSyncIdException(string message)
            : base(message, ClarityErrorCode.ETLDataSourceProviderError_503, TargetErrorType.Transient)
        {
        }

        public FileSyncIdException(string message, Exception innerException)
            : base(message, ClarityErrorCode.ETLDataSourceProviderError_503, TargetErrorType.Transient, innerException)
        {
        }

    }

    [Serializable]
    internal class FileSyncRelativePathException : ClarityException
    {
        public FileSyncRelativePathException(string message)
            : base(message, ClarityErrorCode.ETLDataSourceProviderError_504, TargetErrorType.Transient)
        {
        }

        public FileSyncRelativePathException(string message, Exception innerException)
            : base(message, ClarityErrorCode.ETLDataSourceProviderError_504, TargetErrorType.Transient, innerException)
        {
        }

    }
}
