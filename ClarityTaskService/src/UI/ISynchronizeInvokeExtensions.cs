/*
 * Runs an action against a synchronizing object such as a control, marshaling it through a
 * blocking Invoke when called from another thread and calling it directly otherwise.
 */
using System;
using System.ComponentModel;

namespace ClarityTaskService.UI
{
    public static class ISynchronizeInvokeExtensions
    {
        public static void InvokeEx<T>(this T @this, Action<T> action)
            where T : ISynchronizeInvoke
        {
            if (@this.InvokeRequired)
            {
                @this.Invoke(action, new object[] { @this });
            }
            else
            {
                action(@this);
            }
        }
    }
}
