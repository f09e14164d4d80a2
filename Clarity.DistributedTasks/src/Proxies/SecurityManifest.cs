/*
 * Settable description of a security manifest: an id, a name, a priority, trusted paths and
 * optional credentials, plus a copy constructor.
 */
using System;
using System.Collections.Generic;

namespace Clarity.DistributedTasks.Proxies
{
    public class SecurityManifest
    {
        public SecurityManifest()
        {

        }

        /// <summary>
        /// Copies all eight properties. TrustedPaths is copied by reference, so both manifests
        /// share one list and each sees the other's changes to it. A null smCopy throws
        /// NullReferenceException.
        /// </summary>
        public SecurityManifest(SecurityManifest smCopy)
        {
            this.Id = smCopy.Id;
            this.Name = smCopy.Name;
            this.Priority = smCopy.Priority;
            this.RequiresSecurityContext = smCopy.RequiresSecurityContext;
            this.RequiresTrustedPaths = smCopy.RequiresTrustedPaths;
            this.Username = smCopy.Username;
            this.Password = smCopy.Password;
            this.TrustedPaths = smCopy.TrustedPaths;
        }

        #region Public Properties
        public int Id { get; set; }

        public string Name { get; set; }

        public int Priority { get; set; }

        public bool RequiresTrustedPaths { get; set; }

        public List<String> TrustedPaths { get; set; }

        public bool RequiresSecurityContext { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
        #endregion
    }
}
