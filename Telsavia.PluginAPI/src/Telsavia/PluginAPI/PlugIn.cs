/*
 * Describes a plugin's metadata. The constructors set only the version, an optional host name and
 * IsSecurityAware set to false. Everything else stays null until Set fills it, and Set supplies
 * defaults for the platforms and platform parameters. IsValid then needs capabilities, scopes and
 * platforms to be present.
 */
namespace Telsavia.PluginAPI
{
    public class PlugIn
    {
        public PlugIn(string version)
        {
            Version = version;
            IsSecurityAware = false;
        }

        public PlugIn(string version, string hostName)
        {
            Version = version;
            HostName = hostName;
            IsSecurityAware = false;
        }
        public string Version { get; private set; }
        public string HostName { get; private set; }

        public string[] Capabilities { get; private set; }
        public string Platforms { get; private set; }
        public string Config { get; private set; }
        public string Scopes { get; private set; }
        public string ConfigHeader { get; private set; }
        public string HelpURL { get; private set; }
        public bool SupportsPostAction { get; private set; }
        public string HasUserSpecificResources { get; private set; }
        public string Extensions { get; private set; }
        public string PlatformParameters { get; set; }
        public string Category { get; private set; }
        public string DisplayName { get; set; }
        public bool IsSecurityAware { get; set; }
        public bool IsCloudOnly { get; set; }

        /// <summary>
        /// Only the version and host name are copied, so a clone has no capabilities and fails
        /// IsValid until Set is called on it.
        /// </summary>
        public PlugIn Clone()
        {
            return new PlugIn(Version, HostName);
        }

        public bool IsValid()
        {
            // For a one-dimensional array, GetLength(0) is the element count.
            return (Capabilities != null && Capabilities.GetLength(0) > 0 &&
            !string.IsNullOrEmpty(Scopes) && !string.IsNullOrEmpty(Platforms));
        }

        /// <summary>
        /// Only Platforms is lowercased, so p must be given in lower case: "REVIT, HYBRID" matches
        /// "revit" or "hybrid" but not "REVIT". The match is by substring.
        /// </summary>
        public bool SupportsPlatform(string p)
        {
            if (string.IsNullOrEmpty(Platforms)) return true; // default to all platforms
            return Platforms.ToLower().Contains(p);
        }

        /// <summary>
        /// Every settable field is overwritten, including DisplayName and IsSecurityAware. An empty
        /// platforms string falls back to defaultPlatform, but only a null platformParams falls
        /// back to the default XML; an empty string is kept as it is.
        /// </summary>
        public void Set(string[] capabilities,
                        string configData = "", string scopes = "",
                        string configHeader = "", string helpURL = "",
                        bool supportsPostAction = true,
                        string hasUserSpecificResources = "",
                        string platformParams = null,
                        string platforms = "",
                        string category = "Other",
                        string displayName = "",
                        bool isSecurityAware = false,
                        string extensions = "")
        {
            Capabilities = capabilities;
            Config = configData;
            Scopes = scopes;
            ConfigHeader = configHeader;
            HelpURL = helpURL;
            SupportsPostAction = supportsPostAction;
            HasUserSpecificResources = hasUserSpecificResources;
            PlatformParameters = platformParams == null ? defaultPlatformParams : platformParams;
            Platforms = string.IsNullOrEmpty(platforms) ? defaultPlatform : platforms;
            Category = category;
            DisplayName = displayName;
            IsSecurityAware = isSecurityAware;
            Extensions = extensions;
        }

        internal void ClearUserSpecificResources()
        {
            HasUserSpecificResources = string.Empty;
        }

        public static string defaultWindowsPlatform = "WINDOWS, HYBRID";
        public static string defaultWindowsPlatformBeforeOAuthsImplemented = "WINDOWS";
        /// <summary>
        /// The platform list that Set uses when no platforms are given.
        /// </summary>
        public readonly string defaultPlatform = "REVIT, HYBRID";
        /// <summary>
        /// The platform parameters that Set uses when none are given: a single Worksets textbox
        /// whose default is ALL.
        /// </summary>
        private string defaultPlatformParams = "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>";
    }
}
