/*
 * Splits a backslash-separated string into a machine name and a processor type, logging an error
 * when the string has no backslash.
 */
using log4net;
using System;
using System.Reflection;

namespace ClarityTaskService
{
    class TaskMachineAndServerName
    {
        private static readonly ILog _log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string MachineName { get; set; }
        public string ClarityProcessorType { get; set; }

        public TaskMachineAndServerName(string serverProcessorName)
        {
            var parts = serverProcessorName.Split('\\');
            // For "HOST\Reports" this gives ["HOST", "Reports"]; any segments after the second are
            // ignored.
            if (parts.Length < 2)
            {
                _log.Error("SR MESSAGE SERVER not in the correct format " + serverProcessorName);
                // Returning here leaves both properties null.
                return;
            }

            MachineName = parts[0];
            ClarityProcessorType = parts[1];
        }
    }
}
