/*
 * Wraps a proxy SecurityManifest, exposes its fields read-only and keeps the password as a
 * SecureString. The wrapped proxy's password is replaced with asterisks at construction.
 * IsPathInTrustedPaths decides whether a folder lies at or below one of the trusted paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using Clarity.DistributedTasks.Proxies;
namespace Telsavia.PluginAPI
{
    public class SecurityManifest
    {
        private Clarity.DistributedTasks.Proxies.SecurityManifest _manifest;

        public string Name { get { return _manifest.Name; } }
        public bool RequiresTrustedPath { get { return _manifest.RequiresTrustedPaths; } }
        public IList<string> TrustedPaths { get { return _manifest.TrustedPaths; } }
        public string UserName { get { return _manifest.Username; } }
        public SecureString Password { get; private set; }
        public bool RequiresSecurityContext { get { return _manifest.RequiresSecurityContext; } }

        public Clarity.DistributedTasks.Proxies.SecurityManifest GetManifest()
        {
            return _manifest;
        }

        /// <summary>
        /// The order matters: the password is copied into the SecureString before being
        /// overwritten. After that, the proxy object, which GetManifest also returns, holds only
        /// asterisks.
        /// </summary>
        internal SecurityManifest(Clarity.DistributedTasks.Proxies.SecurityManifest mft)
        {
            _manifest = mft;
            Password = new NetworkCredential("", mft.Password).SecurePassword;
            _manifest.Password = "********";
        }

        /// <summary>
        /// When trusted paths are not required, any folder passes, even null. Otherwise a blank
        /// folder throws, a null list rejects every folder, and relative paths are resolved against
        /// the current directory.
        /// </summary>
        public bool IsPathInTrustedPaths(string folder)
        {
            if (!RequiresTrustedPath)
                return true;
            if (string.IsNullOrEmpty(folder))
                throw new ArgumentException("The input folder cannot be null/blank for checking against trusted paths.");
            if (TrustedPaths == null)
                return false;
            var fullFolder = Path.GetFullPath(folder);
            foreach (var path in TrustedPaths)
            {
                if (string.IsNullOrEmpty(path))
                    continue;
                // Trailing separators are trimmed so that the boundary check in isSameOrBelow sees
                // a bare base path.
                var trimmedPath = Path.GetFullPath(path).TrimEnd(new[] { '\\', '/' });
                if (isSameOrBelow(fullFolder, trimmedPath)) return true;
            }
            return false;
        }

        /// <summary>
        /// The comparison ignores case and needs a separator right after the prefix. With a base of
        /// C:\Data, both C:\Data and C:\Data\Sub match, but C:\DataOld does not.
        /// </summary>
        private static bool isSameOrBelow(string fullFolder, string basePath)
        {
            if (!fullFolder.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                return false;
            if (fullFolder.Length == basePath.Length)
                return true;
            var next = fullFolder[basePath.Length];
            return next == '\\' || next == '/';
        }
    }
}
