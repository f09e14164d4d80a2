// Stand-in for the bridge's ids: GUIDs and numbers derived from a document's or folder's datasource path.
using System;
using System.Security.Cryptography;
using System.Text;

namespace ProjectWiseBridge
{
    internal static class LocalIds
    {
        /// <summary>
        /// The folder under a datasource's root that keeps versions, attributes and check-outs
        /// </summary>
        internal const string StateFolder = ".projectwise";

        /// <summary>
        /// A name-based (version 3) GUID of the path, the same for the same path in any letter case
        /// </summary>
        internal static Guid GuidOf(string key)
        {
            byte[] hash;
            using (var md5 = MD5.Create())
            {
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(key.ToUpperInvariant()));
            }
            hash[7] = (byte)((hash[7] & 0x0F) | 0x30);
            hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
            return new Guid(hash);
        }

        internal static int IdOf(Guid guid)
        {
            return (BitConverter.ToInt32(guid.ToByteArray(), 0) & 0x7FFFFFFF) | 1;
        }

        internal static string Join(string folderPath, string name)
        {
            return string.IsNullOrEmpty(folderPath) ? name : folderPath + "\\" + name;
        }
    }
}
