using System.Collections.Generic;
using System.Security;
using Clarity.ProcessUtils.Utilities;
using Clarity.DistributedTasks.Proxies;

namespace ClarityTaskService
{
    /// <summary>
    /// What a Revit launched for a task needs besides its version: the shared resources (PDF drivers)
    /// handed to it, and the security context (user) it must run as.
    /// </summary>
    internal class RevitLaunchExtraDetails
    {
        /// <summary>
        /// A project's security manifest, or a task's own user credentials, to launch Revit with.
        /// </summary>
        internal class SecurityManifestEx : SecurityManifest
        {
            public SecurityManifestEx(SecurityManifest sm) : base(sm)
            {
                SpecificUserCredentials = sm.RequiresSecurityContext && !string.IsNullOrEmpty(sm.Username);
            }

            public SecurityManifestEx(string username, SecureString password)
            {
                Name = username;
                Username = username;
                Password = SecurityUtils.SecureStringToString(password);
                RequiresSecurityContext = true;
                SpecificUserCredentials = true;
            }

            public string SecurityContextName => Name;

            /// <summary>True when the launch runs as the user the manifest (or the task) names.</summary>
            public bool SpecificUserCredentials { get; }

            public string Error { get; set; }

            public bool IsValid => string.IsNullOrEmpty(Error) && (!RequiresSecurityContext || !string.IsNullOrEmpty(Username));
        }

        public List<string> Resource { get; set; } = new List<string>();

        public SecurityManifestEx smEx { get; set; }

        public bool NeedsSecurity => smEx != null;

        public string getResourceString()
        {
            return Resource == null || Resource.Count == 0 ? "" : "Resources: " + string.Join(", ", Resource);
        }

        public string GetSecurityString()
        {
            return NeedsSecurity ? "Security: " + smEx.SecurityContextName : "";
        }

        /// <summary>
        /// Names what sets this launch apart (its resources and security context); empty when nothing does.
        /// </summary>
        public string GetUniqueName()
        {
            var parts = new List<string>();
            if (Resource != null && Resource.Count > 0) parts.Add(string.Join("|", Resource));
            if (NeedsSecurity) parts.Add(smEx.SecurityContextName);
            return string.Join("#", parts);
        }
    }
}
