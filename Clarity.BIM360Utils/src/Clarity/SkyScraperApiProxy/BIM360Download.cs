/*
 * Downloads a file's tip version in three steps. It resolves the file's storage object, asks the
 * store through BIM360Api.Send (with its token) for a signed address, and then fetches that
 * address with a separate plain RestClient. A storage location given by the caller skips the
 * tip-version lookup through the model helper. After a file download, a reply that turns out to be
 * a zip package can be unpacked beside the file according to UnzipOptions. Token failures are
 * rethrown; any other exception becomes a failed result and a log entry that is not visible.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using RestSharp;

namespace Clarity.SkyScraperApiProxy
{
    public class S3DownloadBytesResults
    {
        public bool Success { get; set; }

        public byte[] resultBytes { get; set; }
    }

    /// <summary>
    /// Downloads of files' tip versions through signed storage addresses.
    /// </summary>
    public class BIM360Download
    {
        /// <summary>
        /// What to do with a download that is a zip package (a model with its links) under the model's name.
        /// </summary>
        public enum UnzipOptions
        {
            NO_UNZIP = 0,
            UNZIP_ALL = 1,
            UNZIP_ALL_EXCEPT_FOR_RVT = 2,
            UnzipOnlyMainDocument = 3,
            /// <summary>
            /// These aliases share values: NoUnzip and noUnzipping equal NO_UNZIP, and UNZIP and
            /// UnzipAllFiles equal UNZIP_ALL, so comparisons treat them alike.
            /// </summary>
            NoUnzip = NO_UNZIP,
            noUnzipping = NO_UNZIP,
            UNZIP = UNZIP_ALL,
            UnzipAllFiles = UNZIP_ALL
        }

        private readonly BIM360Api _api;

        internal BIM360Download(BIM360Api api)
        {
            _api = api;
        }

        /// <summary>
        /// Downloads the tip version of <paramref name="urn"/> to <paramref name="destination"/>. <paramref name="storageLocation"/>
        /// saves looking the version up when known. Returns success and, on failure, why.
        /// </summary>
        public Tuple<bool, string> DownloadItem(string projectId, string scopes, string urn, string destination,
                                                UnzipOptions unzip = UnzipOptions.NO_UNZIP, string storageLocation = "")
        {
            try
            {
                string url = GetSignedUrl(string.IsNullOrEmpty(storageLocation) ? storageOf(projectId, urn) : storageLocation);
                // A fresh client with no Authorization header: the signed address is requested as
                // is.
                using (var stream = new RestClient().DownloadStream(new RestRequest(url)))
                {
                    if (stream == null)
                        return Tuple.Create(false, "No contents downloaded for " + urn);
                    // File.Create overwrites any file already at destination.
                    using (var file = File.Create(destination))
                        stream.CopyTo(file);
                }

                // Unpacks only when asked to and when the file's first bytes mark a zip package.
                // UNZIP_ALL_EXCEPT_FOR_RVT leaves ".rvt" destinations packed.
                if (unzip != UnzipOptions.NO_UNZIP && isZipPackage(destination)
                    && !(unzip == UnzipOptions.UNZIP_ALL_EXCEPT_FOR_RVT && destination.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)))
                {
                    extract(destination, unzip == UnzipOptions.UnzipOnlyMainDocument);
                }
                return Tuple.Create(true, "");
            }
            catch (AccessTokenException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _api.log($"Unable to download {urn} to {destination}: {ex.Message}", false);
                return Tuple.Create(false, ex.Message);
            }
        }

        public S3DownloadBytesResults DownloadBytes(string projectId, string scopes, string urn, string name, string storageLocation)
        {
            try
            {
                string url = GetSignedUrl(string.IsNullOrEmpty(storageLocation) ? storageOf(projectId, urn) : storageLocation);
                var bytes = new RestClient().DownloadData(new RestRequest(url));
                // Success only records that bytes came back; resultBytes is null when it is false.
                return new S3DownloadBytesResults { Success = bytes != null, resultBytes = bytes };
            }
            catch (AccessTokenException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _api.log($"Unable to download {name} ({urn}): {ex.Message}", false);
                return new S3DownloadBytesResults { Success = false };
            }
        }

        /// <summary>
        /// A signed address to read the storage object <paramref name="storageUrn"/> ("urn:adsk.objects:os.object:bucket/object").
        /// </summary>
        internal string GetSignedUrl(string storageUrn)
        {
            // A missing storage id gives null without a request.
            if (string.IsNullOrEmpty(storageUrn))
                return null;
            var response = _api.Send(Method.Get, ObjectResource(storageUrn) + "/signeds3download");
            BIM360Api.ThrowIfFailed(response, "Signed download of " + storageUrn);
            return (string)Newtonsoft.Json.Linq.JObject.Parse(response.Content)["url"];
        }

        internal static string ObjectResource(string storageUrn)
        {
            // E.g. "x:y:bkt/dir/a.rvt" gives bucket "bkt" and object "dir/a.rvt", escaped to
            // "dir%2Fa.rvt" so the key stays one path segment.
            string path = storageUrn.Substring(storageUrn.LastIndexOf(':') + 1);
            int slash = path.IndexOf('/');
            // A missing slash, or a slash at the start (empty bucket), throws.
            if (slash <= 0)
                throw new ApplicationException("Not a storage object: " + storageUrn);
            return $"oss/v2/buckets/{path.Substring(0, slash)}/objects/{Uri.EscapeDataString(path.Substring(slash + 1))}";
        }

        private string storageOf(string projectId, string urn)
        {
            var model = _api.GetModelUtil().GetModelTipVersion(projectId, urn, null);
            // Throws when there is no tip version or no storage location; DownloadItem turns that
            // into a failed result.
            if (string.IsNullOrEmpty(model?.StorageLocation))
                throw new ApplicationException("No stored version found for " + urn);
            return model.StorageLocation;
        }

        private static bool isZipPackage(string path)
        {
            // Names ending in ".zip" are never treated as packages, so a download meant to be a
            // zip stays whole.
            if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return false;
            var head = new byte[4];
            using (var file = File.OpenRead(path))
                return file.Read(head, 0, 4) == 4 && head[0] == 'P' && head[1] == 'K' && head[2] == 3 && head[3] == 4;
        }

        /// <summary>
        /// Unpacks the package beside itself; the entry named as the download takes its place, else the package stays.
        /// </summary>
        private static void extract(string destination, bool mainDocumentOnly)
        {
            string folder = Path.GetFullPath(Path.GetDirectoryName(Path.GetFullPath(destination)));
            string zipPath = destination + ".zip";
            // Removes an earlier package copy first so the rename can't fail on an existing file.
            File.Delete(zipPath);
            File.Move(destination, zipPath);
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // Entries with an empty Name are directory entries and are skipped.
                foreach (var entry in zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)))
                {
                    if (mainDocumentOnly && !entry.Name.Equals(Path.GetFileName(destination), StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Main-document mode flattens the entry into the folder; otherwise the entry's
                    // inner path is kept.
                    string target = Path.GetFullPath(Path.Combine(folder, mainDocumentOnly ? entry.Name : entry.FullName));
                    // Skips entries whose resolved path falls outside the destination folder.
                    if (!target.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                        continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
            // E.g. "C:\m\A.rvt" becomes "C:\m\A.rvt.zip". If an entry "A.rvt" recreates
            // "C:\m\A.rvt", the package is deleted; otherwise the package is renamed back.
            if (File.Exists(destination))
                File.Delete(zipPath);
            else
                File.Move(zipPath, destination);
        }
    }
}
