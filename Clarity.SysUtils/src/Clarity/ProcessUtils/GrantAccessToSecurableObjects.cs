/*
 * Adds one allow or deny rule for a SID to the access control list of a path, appending it to the
 * rules already there rather than replacing them. A path that is an existing folder uses the
 * directory API with an inheriting rule; every other path uses the file API.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Clarity.ProcessUtils
{
    public static class GrantAccessToSecurableObjects
    {
        /// <summary>
        ///     Adds an access rule for the SID to a file, or to a folder and everything below it.
        /// </summary>
        public static void GrantSidAccessToFileObject(string path, string sid, FileSystemRights rights, AccessControlType controlType)
        {
            // The SecurityIdentifier constructor throws ArgumentException when the string is not a
            // well-formed SID.
            var identity = new SecurityIdentifier(sid);
            if (Directory.Exists(path))
            {
                var security = Directory.GetAccessControl(path);
                // ContainerInherit with ObjectInherit and no propagation limits makes the rule
                // apply to the folder itself and to all subfolders and files below it.
                security.AddAccessRule(new FileSystemAccessRule(identity, rights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, controlType));
                Directory.SetAccessControl(path, security);
            }
            else
            {
                var security = File.GetAccessControl(path);
                // A file has no children, so its rule carries no inheritance flags.
                security.AddAccessRule(new FileSystemAccessRule(identity, rights, controlType));
                File.SetAccessControl(path, security);
            }
        }
    }
}
