/*
 * Builds the list of installed Revit products by walking every subkey of the machine-wide
 * uninstall key, first in the 64-bit registry view and then in the 32-bit one. Each entry's
 * DisplayName and InstallLocation go through fromEntry. An entry becomes a product only when its
 * name carries a release year that RevitVersion defines and Revit.exe exists in its folder.
 * Products are kept unique by name, so an entry found in both views is listed once, taken from the
 * 64-bit view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ClarityTaskService
{
    /// <summary>
    /// Finds the Revit products installed on this machine from the installers' uninstall entries
    /// (HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall): an entry whose DisplayName reads
    /// "... Revit [...] 20xx" and whose InstallLocation holds Revit.exe.
    /// </summary>
    public static class RevitProductUtilityClone
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// The greedy .* makes the group take the last standalone 20xx after the word Revit, so
        /// "Autodesk Revit 2024" gives 2024; a name with no such year yields no product.
        /// </summary>
        private static readonly Regex _revitName = new Regex(@"\bRevit\b.*\b(20\d\d)\b", RegexOptions.IgnoreCase);

        public static List<RevitProductClone> GetAllInstalledRevitProducts()
        {
            var products = new List<RevitProductClone>();
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // A failure while reading one view ends only that view's walk; products already
                // found stay in the list and the other view is still read.
                try
                {
                    using (var uninstall = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(UninstallKey))
                    {
                        if (uninstall == null) continue;
                        foreach (var name in uninstall.GetSubKeyNames())
                        {
                            using (var entry = uninstall.OpenSubKey(name))
                            {
                                var product = fromEntry(entry?.GetValue("DisplayName") as string, entry?.GetValue("InstallLocation") as string);
                                if (product != null && products.All(p => p.Name != product.Name))
                                    products.Add(product);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // no registry view here
                }
            }
            return products;
        }

        private static RevitProductClone fromEntry(string displayName, string installLocation)
        {
            if (string.IsNullOrEmpty(displayName) || string.IsNullOrEmpty(installLocation)) return null;
            var match = _revitName.Match(displayName);
            // Enum.IsDefined keeps only years the enum lists, so "Revit 2011" or "Revit 2030"
            // yields null rather than an undefined RevitVersion value.
            if (!match.Success || !Enum.IsDefined(typeof(RevitVersion), int.Parse(match.Groups[1].Value))) return null;
            var product = new RevitProductClone
            {
                Name = displayName,
                Version = (RevitVersion)int.Parse(match.Groups[1].Value),
                InstallLocation = installLocation
            };
            return File.Exists(product.ExecutablePath) ? product : null;
        }
    }
}
