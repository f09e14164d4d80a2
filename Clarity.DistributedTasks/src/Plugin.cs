/*
 * Holds one task type's registration data as plain settable properties, marked serializable. They
 * are filled either through the parameterless constructor and the setters or through the full
 * constructor. GetEngine is its only logic: it reads the comma-separated Platforms list to decide
 * which program runs the task.
 */
using System;
using System.Linq;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// One task type a task server offers, as registered with the central server or the cloud.
    /// </summary>
    [Serializable]
    public class Plugin
    {
        public string Type { get; set; }
        public string Version { get; set; }
        public string Configuration { get; set; }
        public string Scopes { get; set; }
        public string ConfigHeader { get; set; }
        public string HelpURL { get; set; }
        public bool SupportsPostAction { get; set; }
        public string HasUserSpecificResources { get; set; }
        public string PlatformParameters { get; set; }
        public string Platforms { get; set; }
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Extensions { get; set; }
        public bool IsSecurityAware { get; set; }
        public bool Disabled { get; set; }

        public Plugin()
        {
        }

        /// <summary>
        /// Sets every property except Disabled, which keeps its default of false.
        /// </summary>
        public Plugin(string type, string version, string configuration, string scopes, string configHeader, string helpURL,
            bool supportsPostAction, string hasUserSpecificResources, string platformParameters, string platforms,
            string category, string displayName, string extensions, bool isSecurityAware)
        {
            Type = type;
            Version = version;
            Configuration = configuration;
            Scopes = scopes;
            ConfigHeader = configHeader;
            HelpURL = helpURL;
            SupportsPostAction = supportsPostAction;
            HasUserSpecificResources = hasUserSpecificResources;
            PlatformParameters = platformParameters;
            Platforms = platforms;
            Category = category;
            DisplayName = displayName;
            Extensions = extensions;
            IsSecurityAware = isSecurityAware;
        }

        /// <summary>The program that runs this task type: Revit when it runs there, else Windows.</summary>
        public string GetEngine()
        {
            // Upper-casing and trimming make the match ignore case and spaces, so " Revit ,
            // windows" gives "Revit". Only a whole entry matches, so "RevitServer" alone gives
            // "Windows". A null or empty Platforms becomes one empty entry and also gives
            // "Windows".
            var platforms = (Platforms ?? "").ToUpper().Split(',').Select(p => p.Trim());
            return platforms.Contains("REVIT") ? "Revit" : "Windows";
        }
    }
}
