/*
 * Walks the tree of files linked from a Revit model by reading the model's structured-storage
 * container directly. GetDependenciesFromStorage opens a file through the framework's non-public
 * StorageRoot type and parses the XML in its TransmissionData stream. It records each loaded Revit
 * or CAD link in a dictionary keyed by upper-case file name and recurses into each link when
 * recursion is enabled. A file missing on disk is fetched into the temp folder through the
 * optional RevitServerToolDownload. After the walk, a MakeLocalCopies overload copies or downloads
 * every recorded link into a folder and reports whether all of them arrived.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Clarity.TaskServerWinService
{
    /// <summary>
    /// Helper Class to figure out linked dependenices in a Revit files
    /// </summary>
    internal class RevitStorage
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Holds the links found so far across the whole walk. LinkCount and MakeLocalCopies read
        /// it, so they only give results after GetDependenciesFromStorage has run.
        /// </summary>
        RevitLinks _revitLinks = new RevitLinks();

        /// <summary>
        /// When false, only the direct links of the first file are recorded.
        /// </summary>
        private bool _recurse = true;
        private Action<string> _log;
        private RevitServerToolDownload _rsDownload = null;
        private string _tmpDir = null;

        public int LinkCount
        {
            get { return _revitLinks.Count; }
        }

        public bool CanDownloadFromRevitServer { get { return _rsDownload != null; } }
        public RevitStorage(string tmpDir, bool recurse = true, Action<string> log = null, RevitServerToolDownload rsDownload = null)
        {
            _recurse = recurse;
            _log = log;
            _rsDownload = rsDownload;
            _tmpDir = tmpDir;
        }

        /// <summary>
        /// allFilenames is shared by every level of the walk and stops cycles: a file name already
        /// in it returns true at once. For example, if A.rvt links B.rvt and B.rvt links back to
        /// A.rvt, the walk stops at the second A.rvt. Bare file names are compared with
        /// case-sensitive List.Contains. The method returns false when opening or parsing fails
        /// inside the try block. A missing file with no downloader throws FileNotFoundException
        /// instead, which a parent call catches and logs.
        /// </summary>
        internal bool GetDependenciesFromStorage(string filename, List<string> allFilenames)
        {
            bool success = false;
            if (allFilenames.Contains(Path.GetFileName(filename)))
            {
                return true;
            }
            allFilenames.Add(Path.GetFileName(filename));

            string openPath = filename;
            if (!File.Exists(filename))
            {
                if (CanDownloadFromRevitServer)
                {
                    // The download is saved in _tmpDir under the same file name and opened from
                    // there. filename itself is still used as the parent path of the links found
                    // below and in log messages.
                    openPath = Path.Combine(_tmpDir, Path.GetFileName(filename));
                    _rsDownload.Download(filename, openPath);
                }
                else
                {
                    throw new FileNotFoundException(filename);
                }
            }

            //this is an object, we can't use using statement -- need to manually dispose
            System.IO.Packaging.StorageInfo storageRoot = null;
            try
            {

                // StorageRoot is internal to the framework assembly, so its static Open method is
                // reached by reflection. The arguments open the file read-only and let other
                // readers share it.
                storageRoot = (StorageInfo)InvokeStorageRootMethod(
                                                  null,
                                                 "Open",
                                                  new object[] { openPath, FileMode.Open, FileAccess.Read, FileShare.Read });

                success = true;

                if (storageRoot == null)
                {
                    throw new ApplicationException("Unable to open Revit Structured Storage File: " + filename);
                }

                // SingleOrDefault throws if more than one stream has this name, and that exception
                // is caught below and reported as a parse failure.
                StreamInfo transData = storageRoot.GetStreams().SingleOrDefault(s => s.Name.ToUpper() == "TRANSMISSIONDATA");
                if (transData != null)
                {
                    using (Stream stream = transData.GetStream(FileMode.Open, FileAccess.Read))
                    {
                        byte[] myBytes = new byte[stream.Length];
                        stream.Read(myBytes, 0, (int)stream.Length);
                        // The stream is decoded as UTF-16 and split on NUL characters, and the XML
                        // is taken from the second segment. So content shaped like
                        // header\0<TransmissionData>…\0 yields the TransmissionData document.
                        string transString = Encoding.Unicode.GetString(myBytes);
                        var values = transString.Split('\0');
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.XmlResolver = null;
                        xDoc.LoadXml(values[1]);
                        // Only references of type Revit Link or Cad Link whose last saved load
                        // state was Loaded are followed; unloaded links are ignored.
                        var links = xDoc.SelectNodes("/TransmissionData/ExternalFileReference[(ExternalFileReferenceType = \"Revit Link\" or ExternalFileReferenceType = \"Cad Link\") and LastSavedLoadState = \"Loaded\"]");
                        if (links.Count == 0)
                            return true;
                        foreach (XmlNode link in links)
                        {
                            // Add returns null when the reference has no usable file name, and it
                            // returns the existing entry when that name was seen before. In that
                            // case the recursive call stops on allFilenames.
                            RevitLink referenceRevitLink = _revitLinks.Add(link, filename);
                            if (referenceRevitLink != null && _recurse)
                            {
                                try
                                {
                                    // The child's boolean result is not checked. A child that
                                    // fails logs its own error, and the loop goes on with the next
                                    // link.
                                    GetDependenciesFromStorage(referenceRevitLink.FullPath, allFilenames); //walk file tree
                                }
                                catch (System.IO.FileNotFoundException ex)
                                {
                                    logError("Unable to download link: " + referenceRevitLink.FullPath + ". Details: " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logError("Error occured when parsing transmission data for file refererences: " + Path.GetFileName(filename) + " Details: " + ex.Message);
                return false;
            }
            finally
            {
                // success is set only after Open has returned, so an Open that throws skips the
                // Close call.
                if (success)
                    InvokeStorageRootMethod(storageRoot, "Close", Array.Empty<object>());
            }
            return true;
        }

        /// <summary>
        /// Sends errors to both the optional caller callback and this class's log4net logger.
        /// </summary>
        private void logError(string v)
        {
            _log?.Invoke(v);
            log.Error(v);
        }

        /// <summary>
        /// Counts links whose download returned a non-empty path; a download that throws is logged
        /// and counted as missing. Example: with three links and two successful downloads it logs
        /// "2/3 links copied." and returns false. With no links recorded, 0 &lt; 0 is false and it
        /// returns true.
        /// </summary>
        internal bool MakeLocalCopies(string tmpDir, RevitServerToolDownload revitServerToolDownload)
        {
            int i = 0;
            foreach (var kv in _revitLinks.Links)
            {
                var link = kv.Value;
                string localTarget = Path.Combine(tmpDir, Path.GetFileName(link.FullPath));
                try
                {
                    if (!string.IsNullOrEmpty(revitServerToolDownload.Download(link.FullPath, localTarget)))
                        i++;
                }
                catch (Exception ex)
                {
                    logError("Unable to make a copy of target file: " + Path.GetFileName(link.FullPath) + " Details: " + ex.Message);
                }
            }

            if (i < _revitLinks.Links.Count)
            {
                logError($"{i}/{_revitLinks.Links.Count} links copied.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies each link from its resolved FullPath with File.Copy. File.Copy does not
        /// overwrite, so an existing file of the same name in tmpDir throws and counts as a failed
        /// copy. Successes are counted the same way as in the download overload.
        /// </summary>
        internal bool MakeLocalCopies(string tmpDir)
        {
            int i = 0;
            foreach (var kv in _revitLinks.Links)
            {
                var link = kv.Value;
                string localTarget = Path.Combine(tmpDir, Path.GetFileName(link.FullPath));
                try
                {
                    File.Copy(link.FullPath, localTarget);
                    i++;
                }
                catch (Exception ex)
                {
                    logError("Unable to make a copy of target file: " + Path.GetFileName(link.FullPath) + " Details: " + ex.Message);
                }
            }

            if (i < _revitLinks.Links.Count)
            {
                logError($"{i}/{_revitLinks.Links.Count} links copied.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Invokes methodName on the framework's StorageRoot type. Pass null as storageRoot for
        /// static members such as Open, or an opened root for instance members such as Close.
        /// throwOnError makes GetType throw instead of returning null when the type is not found.
        /// </summary>
        private static object InvokeStorageRootMethod(
    StorageInfo storageRoot,
    string methodName,
    params object[] methodArgs)
        {
            var bindingFlags = BindingFlags.Instance |
                               BindingFlags.Static |
                               BindingFlags.Public |
                               BindingFlags.NonPublic |
                               BindingFlags.InvokeMethod;
            return typeof(StorageInfo).Assembly
                .GetType("System.IO.Packaging.StorageRoot", throwOnError: true)
                .InvokeMember(methodName, bindingFlags, null, storageRoot, methodArgs);

        }

        #region Sub Classes


        /// <summary>
        /// Dictionary of links keyed by upper-case file name, so the same file reached through
        /// different parents or in different letter case maps to one entry.
        /// </summary>
        private class RevitLinks
        {
            public Dictionary<string, RevitLink> Links { get; private set; }
            public int Count { get { return Links.Count; } }

            public RevitLinks()
            {
                Links = new Dictionary<string, RevitLink>();
            }
            public bool HasVisited(string name) { return Links.ContainsKey(name.ToUpper()); }
            /// <summary>
            /// Reads the known child elements of one ExternalFileReference node; passKey collects
            /// every child's name and text only for the error message. The key is the file name of
            /// LastSavedPath, falling back to LastSavedAbsolutePath. For example, a LastSavedPath
            /// of Links\Site.rvt gives SITE.RVT. Returns null when neither path yields a file name.
            /// </summary>
            internal RevitLink Add(XmlNode link, string parentFullPath)
            {
                string elementID = "";
                string lastSavedPath = "";
                string absolutePath = "";
                string lastSavedPathType = "";

                string passKey = "Link Values: ";
                foreach (XmlElement child in link)
                {
                    passKey += string.Format("{0} {1} : {2}", Environment.NewLine, child.LocalName, child.InnerText);
                    switch (child.LocalName)
                    {
                        case "ElementId":
                            elementID = child.InnerText;
                            break;
                        case "LastSavedPath":
                            lastSavedPath = child.InnerText;
                            break;
                        case "LastSavedAbsolutePath":
                            absolutePath = child.InnerText;
                            break;
                        case "LastSavedPathType":
                            lastSavedPathType = child.InnerText;
                            break;

                    }
                }

                string key = Path.GetFileName(lastSavedPath).ToUpper();
                if (string.IsNullOrEmpty(key))
                {
                    key = Path.GetFileName(absolutePath).ToUpper();
                }
                if (string.IsNullOrEmpty(key))
                {
                    log.Error("Unable to find a valid id in the File Reference XML " + passKey);
                    return null;
                }

                RevitLink newLink = null;
                if (HasVisited(key))
                {
                    Links.TryGetValue(key, out newLink);
                    return newLink;
                }


                newLink = new RevitLink(elementID, lastSavedPath, absolutePath, lastSavedPathType, parentFullPath);
                Links.Add(key, newLink);
                return newLink;
            }
        }

        private class RevitLink
        {
            public string ElementId { get; private set; }
            public string FullPath { get; private set; }
            public string LastSavedPath { get; private set; }
            public string AbsolutionPath { get; private set; }
            public string LastSavedPathType { get; private set; }
            public string ParentFullPath { get; private set; }
            public string LocalCopy { get; private set; }

            /// <summary>
            /// Compares with the path type text regardless of case; any other value makes the link
            /// use its absolute path.
            /// </summary>
            public bool IsRelative { get { return (this.LastSavedPathType.ToUpper() == "RELATIVE TO CENTRAL MODEL"); } }

            public RevitLink(string elemId, string lsP, string absPath, string lsPathType, string parentFullPath)
            {
                ElementId = elemId;
                LastSavedPath = lsP;
                AbsolutionPath = absPath;
                FullPath = absPath;
                LastSavedPathType = lsPathType;
                ParentFullPath = parentFullPath;
                // Relative links resolve against the parent file's folder. Example: parent
                // C:\Proj\Main.rvt with LastSavedPath Links\Site.rvt gives C:\Proj\Links\Site.rvt.
                if (IsRelative)
                {
                    FullPath = Path.Combine(Path.GetDirectoryName(parentFullPath), LastSavedPath);
                }
                // A missing file is only logged. The link is still recorded, so a downloader can
                // fetch it later.
                if (!File.Exists(FullPath))
                {
                    log.Error("Unable to find the referenced file :" + FullPath + " on disk for Parent " + parentFullPath);
                }
            }
        }
        #endregion
    }
}
