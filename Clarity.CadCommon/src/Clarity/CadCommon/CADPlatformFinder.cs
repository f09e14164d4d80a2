/*
 * Locates the CAD executable by reading installs from the machine-wide registry and matching them
 * to a requested product and release. When none fits, it falls back to a path read from a plug-in
 * config file. A finder is built with the product, the release and the console choice.
 * GetCadInstallLocation filters installs with fits, tries the highest release first and returns
 * the first whose executable exists. The static helpers read the configured location, report which
 * installs exist, and turn a product name into a /product switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clarity.TaskPlugInUtility;
using Microsoft.Win32;

namespace Clarity.CadCommon
{
    /// <summary>
    /// Finds the CAD program to launch: an install of the requested product and release (newest first, as
    /// the machine's registry records them), else the location set in a plug-in's config file.
    /// </summary>
    public class CADPlatformFinder
    {
        /// <summary>
        /// This key in the plug-in config file holds the fallback program path.
        /// </summary>
        private const string LAUNCH_LOCATION_KEY = "DefaultCADLaunchLocation";
        private const string ANY_VERSION = "ANYVERSION";
        private const string ANY_PRODUCT = "Any";

        // Product names of the task parameter and the /product switch that starts that product.
        private static readonly Dictionary<string, string> ProductSwitches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Civil3D", "C3D" }, { "Map3D", "MAP" }, { "Plant3D", "PLNT3D" }, { "Architecture", "ACA" },
            { "MEP", "MEP" }, { "Mechanical", "ACADM" }, { "Electrical", "ACE" }
        };

        private readonly bool _coreConsole;
        private readonly string _product;
        private readonly string _version;
        private readonly string _userSid;
        private readonly Action<string, bool> _log;

        public CADPlatformFinder(bool coreConsole, string product, string version, string userSid, Action<string, bool> log)
        {
            _coreConsole = coreConsole;
            // An empty product or version becomes the "any" marker, so fits then accepts every
            // product or every release.
            _product = string.IsNullOrEmpty(product) ? ANY_PRODUCT : product;
            _version = string.IsNullOrEmpty(version) ? ANY_VERSION : version;
            _userSid = userSid;
            _log = log;
        }

        public static string GetLaunchLocationFromConfig(string configFileName, Action<string, bool> log)
        {
            // The value is empty when the config file has no such key, and it is logged either
            // way.
            string location = ReadTaskConfig.Read(configFileName, LAUNCH_LOCATION_KEY, "");
            log?.Invoke(LAUNCH_LOCATION_KEY + " in " + configFileName + ": " + (string.IsNullOrEmpty(location) ? "(none)" : location), false);
            return location;
        }

        public static bool IsAnyCADAvailable(string configLocation)
        {
            string[] msgs;
            return IsAnyCADAvailable(configLocation, out msgs);
        }

        public static bool IsAnyCADAvailable(string configLocation, out string[] msgs)
        {
            // Returns true when the registry lists any install or the configured file exists. msgs
            // gives one "year product: folder" line per install, plus a line on the configured
            // location when one is given.
            var installs = findInstalls();
            var found = installs.Select(i => i.Year + " " + i.ProductName + ": " + i.Folder).ToList();
            bool configured = !string.IsNullOrEmpty(configLocation) && File.Exists(configLocation);
            if (!string.IsNullOrEmpty(configLocation))
                found.Add((configured ? "Configured location: " : "Configured location is missing: ") + configLocation);
            msgs = found.ToArray();
            return installs.Count > 0 || configured;
        }

        /// <summary>
        /// The program to launch for the requested product and release; the configured location when no install
        /// fits (or first, when configFirst); empty when there is neither.
        /// </summary>
        public string GetCadInstallLocation(string configLocation, bool configFirst)
        {
            // A configured path counts only when the file exists there.
            bool configured = !string.IsNullOrEmpty(configLocation) && File.Exists(configLocation);
            if (configFirst && configured)
                return configLocation;

            // Core console and the full program are different executables in the same install
            // folder.
            string exe = _coreConsole ? "accoreconsole.exe" : "acad.exe";
            // Releases are tried from the highest Year down. An install whose folder lacks the
            // executable is skipped, and the next one is tried.
            foreach (var install in findInstalls().Where(fits).OrderByDescending(i => i.Year))
            {
                string path = Path.Combine(install.Folder, exe);
                if (File.Exists(path))
                {
                    _log?.Invoke("Using " + install.ProductName + " " + install.Year + ": " + path, false);
                    return path;
                }
            }
            if (configured)
            {
                _log?.Invoke("No " + _product + " " + _version + " install found, using configured location " + configLocation, false);
                return configLocation;
            }
            _log?.Invoke("No " + _product + " " + _version + " install found on " + Environment.MachineName + " (user " + _userSid + ")", false);
            return "";
        }

        public static string GetProductArg(string product, Action<string, bool> log)
        {
            // An empty name, "Any" or the plain program name needs no switch.
            if (string.IsNullOrEmpty(product) || product.Equals(ANY_PRODUCT, StringComparison.OrdinalIgnoreCase) || product.Equals("AutoCAD", StringComparison.OrdinalIgnoreCase))
                return "";
            string productSwitch;
            // Spaces are removed before the lookup, so "Civil 3D" finds C3D. An unknown name is
            // logged and launches without a switch.
            if (ProductSwitches.TryGetValue(product.Replace(" ", ""), out productSwitch))
                return "/product " + productSwitch;
            log?.Invoke("Unknown CAD product " + product + ": launching the plain CAD program", false);
            return "";
        }

        private bool fits((string Year, string ProductName, string Folder) install)
        {
            // The version must equal the install's Year exactly unless it is "any". The product
            // matches as a substring with spaces removed and case ignored, so a requested "Map 3D"
            // fits any product name containing "Map3D".
            if (!_version.Equals(ANY_VERSION, StringComparison.OrdinalIgnoreCase) && install.Year != _version)
                return false;
            return _product.Equals(ANY_PRODUCT, StringComparison.OrdinalIgnoreCase)
                || (install.ProductName ?? "").Replace(" ", "").IndexOf(_product.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Installs as the registry records them: SOFTWARE\Autodesk\AutoCAD\R<release>\<product key>, value AcadLocation.
        private static List<(string Year, string ProductName, string Folder)> findInstalls()
        {
            var installs = new List<(string, string, string)>();
            try
            {
                // Only releases listed in CadPlatformConsts.CadVToVersion are looked up, under "R"
                // plus the mapped value. Each product key with a non-empty AcadLocation is one
                // install, whose Year is the map's key.
                using (RegistryKey acad = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD"))
                {
                    if (acad == null)
                        return installs;
                    foreach (var release in CadPlatformConsts.CadVToVersion)
                    {
                        using (RegistryKey releaseKey = acad.OpenSubKey("R" + release.Value))
                        {
                            if (releaseKey == null)
                                continue;
                            foreach (string productKeyName in releaseKey.GetSubKeyNames())
                            {
                                using (RegistryKey productKey = releaseKey.OpenSubKey(productKeyName))
                                {
                                    string folder = productKey?.GetValue("AcadLocation") as string;
                                    if (!string.IsNullOrEmpty(folder))
                                        installs.Add((release.Key, productKey.GetValue("ProductName") as string, folder));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // no registry to read: no installs
            }
            // After a registry error, this holds the installs read before the error, possibly
            // none.
            return installs;
        }
    }
}
