/*
 * Locates cloud model files cached on the local disk and the folders that hold them.
 * GetCacheDirectory builds a collaboration cache folder for a given application version under the
 * local application data folder. That folder can be passed as cachePath to GetCachePath to find a
 * model file by its guid. GetCollaborationForRevitDirectory works separately: it reads an add-in
 * install folder from the local machine registry.
 */
namespace Clarity.BIM360Utils
{
    using Microsoft.Win32;
    using System;
    using System.IO;
    using System.Linq;

    public static class BIM360Path
    {
        /// <summary>
        /// Searches cachePath and every subfolder for a file named modelGuid plus .rvt. With latest
        /// false, the first match in search order is returned as it is. Otherwise, matches whose
        /// path contains CENTRALCACHE are skipped and the one with the newest last write time wins.
        /// A missing folder, no match, or every match being excluded gives an empty string.
        /// </summary>
        public static string GetCachePath(string modelGuid, string cachePath, bool latest = true)
        {
            try
            {
                if (!Directory.Exists(cachePath))
                {
                    return "";
                }

                string[] pathFiles = Directory.GetFiles(cachePath, modelGuid + ".rvt", SearchOption.AllDirectories);
                string newestFile = "";
                DateTime newestWrite = DateTime.MinValue;
                if (!pathFiles.Any())
                {
                    return "";
                }
                else
                {
                    if (!latest)
                    {
                        return pathFiles[0];
                    }

                    foreach (string file in pathFiles)
                    {
                        // ToUpper makes the CENTRALCACHE exclusion case-insensitive. File.Exists
                        // drops entries that vanished after the directory listing was taken.
                        if ((File.Exists(file)) && (!file.ToUpper().Contains("CENTRALCACHE")))
                        {
                            // The empty-name test lets the first eligible file win even at
                            // DateTime.MinValue. Later files replace it only when strictly newer,
                            // so a tie keeps the earlier file.
                            if (newestFile == "" || File.GetLastWriteTime(file) > newestWrite)
                            {
                                newestFile = file;
                                newestWrite = File.GetLastWriteTime(file);
                            }
                        }
                    }

                    return newestFile;
                }
            }
            catch
            {
                // Any I/O or access error during the search is reported as no match instead of
                // being thrown.
                return "";
            }
        }

        /// <summary>
        /// Gets the Collaboration for Revit Cache Directory - used to find central model cache
        /// this check using the Revit Version and then makes a couple of checks 
        /// one for Rx since this is how RIM360 stored these caches and another for Autodesk
        /// </summary>
        public static string GetCacheDirectory(string revitAppVersion)
        {
            // A null or empty version returns an empty string, and GetCachePath treats that as a
            // missing folder.
            if (string.IsNullOrEmpty(revitAppVersion))
            {
                return "";
            }

            // For version X, the first candidate is LocalApplicationData\Autodesk\Revit\Autodesk
            // Revit X\CollaborationCache.
            string configFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string docsCache = Path.Combine(configFolder, "Autodesk", "Revit", "Autodesk Revit " + revitAppVersion, "CollaborationCache");
            if (Directory.Exists(docsCache))
            {
                return docsCache;
            }

            // The fallback path is returned without checking that it exists, so callers always get
            // a path for a non-empty version. GetCachePath then returns an empty string when the
            // folder is absent.
            docsCache = Path.Combine(configFolder, "Autodesk", "Rx", "Revit Interoperability " + revitAppVersion, "CollaborationCache");
            return docsCache;
        }

        /// <summary>
        /// Gets the Collaboration for Revit Directory using the Registry
        /// </summary>
        public static string GetCollaborationForRevitDirectory(string revitVersion)
        {
            string keylocation = string.Format("SOFTWARE\\Autodesk\\Revit\\{0}\\Add-Ons\\", revitVersion);

            string collaborationKeyOld = "Collaboration for Revit";
            string collaborationKeyNew = "Cloud Models for Revit";

            string install = string.Empty;

            RegistryKey reg = Registry.LocalMachine.OpenSubKey(keylocation, false);
            if (reg != null)
            {
                string[] keys = reg.GetSubKeyNames();
                foreach (string skey in keys)
                {
                    // An error while handling one sub-key is swallowed, so the loop moves on to
                    // the next one.
                    try
                    {
                        // Sub-key names are matched case-insensitively against both the old and
                        // the new add-in name. The first match in GetSubKeyNames order ends the
                        // search.
                        if (skey.ToUpper().Contains(collaborationKeyOld.ToUpper()) || skey.ToUpper().Contains(collaborationKeyNew.ToUpper()))
                        {
                            string revitLoc = keylocation + string.Format("\\{0}", skey);
                            RegistryKey regInstall = Registry.LocalMachine.OpenSubKey(revitLoc, false);
                            if (regInstall != null)
                            {
                                // A missing InstallDir, or one that is not a string, yields null
                                // rather than an empty string.
                                install = (regInstall.GetValue("InstallDir") as string);
                                regInstall.Close();
                            }
                            reg.Close();
                            // Both keys are closed before returning. A matching sub-key that fails
                            // to open still ends the search here with an empty string, and no
                            // further sub-keys are tried.
                            return install;
                        }
                    }
                    catch
                    {
                    }
                }
                reg.Close();
            }

            // Reached when the Add-Ons key is missing or no sub-key name matches; the result is
            // then an empty string.
            return install;
        }
    }
}
