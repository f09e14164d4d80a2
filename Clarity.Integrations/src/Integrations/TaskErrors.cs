using System;
using Telsavia.PluginAPI;

namespace Clarity.Integrations
{
    /// <summary>
    /// How a plug-in's run that threw ends: the task gets the message (and the code and type of a ClarityException), the log gets it too.
    /// </summary>
    internal static class TaskErrors
    {
        internal static bool Fail(Task t, Exception e)
        {
            var ce = e as ClarityException;
            t.ErrorMessage = e is ApplicationException || e is OperationCanceledException || ce != null
                ? e.Message
                : "Unexpected error: " + e.GetType().Name + ": " + e.Message + " -> there may be more information in the Windows Task Server log.";
            if (ce != null)
            {
                t.ErrorNumber = (int)ce.ClarityErrorCode;
                t.ErrorType = ce.ErrorType;
            }
            t.AddToLog("Error: " + t.ErrorMessage, true);
            return false;
        }
    }
}
