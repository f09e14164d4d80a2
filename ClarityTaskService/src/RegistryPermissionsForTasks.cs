using System;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using log4net;
using Microsoft.Win32;

namespace ClarityTaskService
{
    /// <summary>
    /// Lets the user that a launched Revit runs as (a security context) read and write the product's registry
    /// settings (HKLM\SOFTWARE\VelbeDor). Best effort: a failure is logged.
    /// </summary>
    internal static class RegistryPermissionsForTasks
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal static void GiveRegistryAccess(string account)
        {
            if (string.IsNullOrEmpty(account)) return;
            try
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\VelbeDor"))
                {
                    var security = key.GetAccessControl();
                    security.AddAccessRule(new RegistryAccessRule(new NTAccount(account), RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                    key.SetAccessControl(security);
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Unable to give " + account + " access to the registry settings: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
