using System;
using Microsoft.Win32;

namespace ClarityTaskService
{
    /// <summary>
    /// The shell folders that open the Autodesk cloud drive in Windows Explorer: "This PC", and the desktop-connector
    /// drive that the Explorer namespace lists (a Desktop\NameSpace entry named "BIM 360" or "Autodesk Docs").
    /// </summary>
    internal static class AutodeskProcessHelper
    {
        private const string ThisPC = "{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
        private const string NameSpaceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace";

        internal static void getWindowsExplorerGuids(ref string guidThisPC, ref string guidBim360)
        {
            guidThisPC = ThisPC;
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (var nameSpace = root.OpenSubKey(NameSpaceKey))
                    {
                        if (nameSpace == null) continue;
                        foreach (var guid in nameSpace.GetSubKeyNames())
                        {
                            using (var entry = nameSpace.OpenSubKey(guid))
                            {
                                var name = entry?.GetValue("") as string ?? "";
                                if (name.IndexOf("BIM 360", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    name.IndexOf("Autodesk Docs", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    guidBim360 = guid;
                                    return;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // no such registry here
                }
            }
        }
    }
}
