/*
 * Lists the paper size names that a Clarity task manager server defines. A missing host name, a
 * null list or any exception gives an empty array, and exceptions are logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clarity.DistributedTasks.Proxies;
using Clarity.DistributedTasks;


namespace Telsavia.RevitTaskPlugins
{
    public static class ClaritySizeUtils
    {
        public static string[] GetClaritySizes(string hostName, Action<string> logger, bool? useSSL = null)
        {
            try
            {
                if (string.IsNullOrEmpty(hostName))
                {
                    return new string[] { };
                }

                // With useSSL given, the SSL overload of the factory is used; with null, the
                // overload that takes the service name string is used.
                Clarity.DistributedTasks.Interfaces.ITaskManager taskManager = 
                    (useSSL != null ?
                        Clarity.DistributedTasks.DistributedTasksFactory.GetTaskManager(hostName, useSSL.Value):
                        Clarity.DistributedTasks.DistributedTasksFactory.GetTaskManager(hostName, "ClarityRevitTaskServer"));

                // The result must be a List; any other collection type fails the cast and ends in
                // the catch.
                List<Clarity.DistributedTasks.Proxies.PaperSize> lstPaperSizes = (List<Clarity.DistributedTasks.Proxies.PaperSize>)
                                                       (taskManager.GetAllPaperSizes());
                if (lstPaperSizes != null)
                {
                    return lstPaperSizes.Select(o => string.Format("{0}", o.Name)).ToArray();
                }

                return new string[] { };
            }
            catch (Exception ex)
            {
                // The type, message and stack trace go to the caller's logger before an empty
                // array is returned.
                logger("Exception while retrieving PDF sizes from server: " + ex.GetType().Name + ": " + ex.Message);
                logger(ex.StackTrace);
                return new string[] { };
            }
        }
    }
}
