/*
 * An exception that carries a Clarity error code and a target error type. A missing code becomes
 * ClarityGeneralError, and a missing type is derived from the code. The constructor that takes
 * only a message sets neither, so both properties keep their enum default values.
 */
using System;
namespace Telsavia.PluginAPI
{
    public class ClarityException : Exception
    {
        public Task.TargetErrorType ErrorType { get; private set; }
        public Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode ClarityErrorCode { get; private set; }

        public ClarityException(string message, Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode? errorCode, Task.TargetErrorType? errorType)
            : base(message)
        {
            ClarityErrorCode = errorCode ?? Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.ClarityGeneralError;
            ErrorType = errorType ?? guessErrorTypeFromCode(ClarityErrorCode);
        }

        public ClarityException(string message, Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode? errorCode)
            : base(message)
        {
            ClarityErrorCode = errorCode ?? Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.ClarityGeneralError;
            ErrorType = guessErrorTypeFromCode(ClarityErrorCode);
        }

        public ClarityException(string message, Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode? errorCode, Task.TargetErrorType? errorType, Exception inner)
            : base(message, inner)
        {
            ClarityErrorCode = errorCode ?? Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.ClarityGeneralError;
            ErrorType = errorType ?? guessErrorTypeFromCode(ClarityErrorCode);
        }

        public ClarityException(string message)
            : base(message)
        {
        }

        private Task.TargetErrorType guessErrorTypeFromCode(Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode clarityErrorCode)
        {
            // The numeric value decides the type: for example, 750 maps to System, while 700 or
            // 801 map to Revit.
            if ((int)clarityErrorCode >= 701 && (int)clarityErrorCode <= 800)
                return Task.TargetErrorType.System;
            return Task.TargetErrorType.Revit;
        }
    }
}
