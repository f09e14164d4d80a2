/*
 * Finds the writable Profiles registry keys of installed AutoCAD releases under a parent key.
 * GetProfiles maps each supported CAD version to an R-prefixed release tag, picks the caller's
 * subkey names containing that tag, and opens each one's Profiles child for writing. Each opened
 * key is returned with its relative path, and none are closed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
namespace Clarity.CadCommon
{
    internal class AcadRegistryProfile
    {
        public string ParentProfileKey { get; set; }
        public RegistryKey Key { get; set; }
        public AcadRegistryProfile(string profilesSubKey, RegistryKey rkProfile)
        {
            ParentProfileKey = profilesSubKey;
            Key = rkProfile;
        }
    }
    internal class AcadRegistryProfileLookup
    {
        /// <summary>
        /// allSubKeys are names relative to rk, and a null log silently drops messages. A name
        /// containing the tags of two versions is opened and listed once per version.
        /// </summary>
        internal static IList<AcadRegistryProfile> GetProfiles(RegistryKey rk, List<string> allSubKeys, Action<string> log)
        {
            IList<AcadRegistryProfile> result = new List<AcadRegistryProfile>();
            foreach (CadPlatformConsts.SupportedCADVersionsDesc version in Enum.GetValues(typeof(CadPlatformConsts.SupportedCADVersionsDesc)))
            {
                var regVersion = CadPlatformConsts.CadVToVersion[CadPlatformConsts.CadVToRegistryDesc[version]];
                if (log != null)
                {
                    log($"Searching autocad key for R{regVersion}");
                }
                // Skipping here leaves versions with no matching subkey out of the result.
                if (!allSubKeys.Any(x => x.Contains($"R{regVersion}")))
                {
                    continue;
                }
                var kmatches = allSubKeys.Where(x => x.Contains($"R{regVersion}")).ToList();
                if (log != null)
                {
                    log($"Found {kmatches.Count} autocad keys for R{regVersion}");
                }

                foreach (var kmatch in kmatches)
                {
                    if (string.IsNullOrEmpty(kmatch))
                    {
                        if(log != null)
                            log($"Unable to find a supported ACAD- subkey in : {rk.Name}. Continuing Search.");
                        continue;
                    }
                    var profilesSubKey = $"{kmatch}\\Profiles";
                    // Null means the Profiles child does not exist, so that match is skipped.
                    var rkProfile = rk.OpenSubKey(profilesSubKey, true);
                    if (rkProfile == null)
                    {
                        if (log != null)
                            log($"Unable to find the profiles subkey in : {profilesSubKey}. Continuing Search.");
                        continue;
                    }
                    result.Add(new AcadRegistryProfile(profilesSubKey, rkProfile));
                }
            }
            return result;
        }
    }
}
