// Stand-in for the bridge's ProjectWise session. A datasource "server:name" is the local folder
// server/name (the server a local folder, relative to the working directory when not rooted); its
// folders and files are the datasource's folders and documents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ProjectWiseBridge
{
    public class ProjectWise : IDisposable
    {
        private string _root;
        private string _user;

        public bool SupportsIMSLogin { get; set; }

        /// <summary>
        /// Minutes after which a login is made again
        /// </summary>
        public double ReloginInterval { get; set; } = 120;

        public bool IsLoggedIn { get; private set; }

        public DateTime LastTimeLoggedIn { get; private set; } = DateTime.MinValue;

        public double MinutesUntilNextForcedLogin => IsLoggedIn ? ReloginInterval - (DateTime.Now - LastTimeLoggedIn).TotalMinutes : 0;

        public string DataSourceName { get; private set; } = "";

        public int LastErrorId { get; private set; }

        public string LastErrorMessage { get; private set; } = "";

        public string GetCurrentUserName() => _user ?? "";

        /// <summary>
        /// Logs into "server:datasource"; a session still inside its relogin interval stays as it is
        /// </summary>
        public bool Login(string user, string password, string dataSource, Action<string, bool> log)
        {
            if (IsLoggedIn && MinutesUntilNextForcedLogin > 0 && string.Equals(DataSourceName, dataSource, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_user, user, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            int split = dataSource?.LastIndexOf(':') ?? -1;
            string root = split > 0 ? Path.GetFullPath(Path.Combine(dataSource.Substring(0, split), dataSource.Substring(split + 1))) : null;
            if (root == null || !Directory.Exists(root) || string.IsNullOrEmpty(user))
            {
                IsLoggedIn = false;
                return fail(1, $"Unable to log in to datasource {dataSource} as {user}: no such datasource");
            }
            // a user that the datasource lists (.projectwise/users, "user=password" a line) logs in with that password only
            string users = Path.Combine(root, LocalIds.StateFolder, "users");
            // A user that the users file does not list, or any user when the file is missing, logs
            // in here with any password at all, whereas a real ProjectWise datasource checks every
            // login against the accounts its server keeps.
            if (File.Exists(users) && File.ReadAllLines(users).Any(l => l.StartsWith(user + "=", StringComparison.OrdinalIgnoreCase) && l.Substring(user.Length + 1) != password))
            {
                IsLoggedIn = false;
                return fail(1, $"Unable to log in to datasource {dataSource} as {user}: wrong password");
            }
            _root = root;
            _user = user;
            DataSourceName = dataSource;
            IsLoggedIn = true;
            LastTimeLoggedIn = DateTime.Now;
            log?.Invoke($"Logged in to datasource {dataSource} ({root}) as {user}", false);
            return true;
        }

        public void Logout()
        {
            IsLoggedIn = false;
        }

        public void Dispose()
        {
            Logout();
        }

        public ProjectWiseProject GetFolderByPath(string path)
        {
            string fullPath = (path ?? "").Replace('/', '\\').Trim('\\');
            string local = localPathOf(fullPath);
            return Directory.Exists(local) ? new ProjectWiseProject(local, fullPath) : null;
        }

        public ProjectWiseProject GetFolderByGuid(string guid)
        {
            var wanted = new Guid(guid);
            return subFolders().FirstOrDefault(f => f.ProjectGuid == wanted);
        }

        public List<ProjectWiseDocument> GetDocuments(ProjectWiseProject folder)
        {
            return Directory.GetFiles(folder.LocalPath).OrderBy(f => f).Select(f => new ProjectWiseDocument(folder, f, stateFolder())).ToList();
        }

        public ProjectWiseDocument FindDocument2(ProjectWiseProject folder, string fileName, Action<string> log)
        {
            var doc = GetDocuments(folder).FirstOrDefault(d => string.Equals(d.FileName, fileName, StringComparison.OrdinalIgnoreCase));
            if (doc == null)
            {
                log?.Invoke($"Document {fileName} not found in {folder.FullPath}");
            }
            return doc;
        }

        public bool DocumentExists(ProjectWiseProject folder, string fileName)
        {
            return FindDocument2(folder, fileName, null) != null;
        }

        public bool DeleteDocument(ProjectWiseDocument doc)
        {
            if (doc == null)
            {
                return fail(2, "No document to delete");
            }
            File.Delete(doc.LocalPath);
            deleteState(doc.VersionsFolder, doc.AttributesFile, doc.CheckOutFile);
            return true;
        }

        public ProjectWiseProject CreateProjectEnv(ProjectWiseProject parent, string name, Action<string> log)
        {
            string local = Path.Combine(parent.LocalPath, name);
            if (Directory.Exists(local))
            {
                fail(3, $"Folder name {name} is not unique in {parent.FullPath}");
                throw new ApplicationException(LastErrorMessage);
            }
            Directory.CreateDirectory(local);
            log?.Invoke($"Created folder {name} in {parent.FullPath}");
            return new ProjectWiseProject(local, LocalIds.Join(parent.FullPath, name));
        }

        /// <summary>
        /// Adds a local file to the folder as a new document, with an empty attribute sheet when asked
        /// </summary>
        public ProjectWiseDocument CreateDocument(ProjectWiseProject folder, string localFile, bool withAttributes)
        {
            string target = Path.Combine(folder.LocalPath, Path.GetFileName(localFile));
            if (File.Exists(target))
            {
                fail(4, $"Document {Path.GetFileName(localFile)} is not unique in {folder.FullPath}");
                return null;
            }
            File.Copy(localFile, target);
            var doc = new ProjectWiseDocument(folder, target, stateFolder());
            if (withAttributes)
            {
                writeAttributes(doc, new Dictionary<string, string>());
            }
            return doc;
        }

        public bool UpdateProjectWiseEnvironmentData(string metaDataFile, Dictionary<string, string> values, int projectId, int documentId)
        {
            var folder = findFolder(projectId);
            var doc = folder == null ? null : GetDocuments(folder).FirstOrDefault(d => d.DocumentID == documentId);
            if (doc == null)
            {
                return fail(5, $"Document {documentId} not found in folder {projectId}");
            }
            var all = readAttributes(doc);
            foreach (var value in values)
            {
                all[value.Key] = value.Value;
            }
            writeAttributes(doc, all);
            doc.Refresh();
            return true;
        }

        /// <summary>
        /// The document's properties and attributes as Root/Document_Properties and Root/Environment_Properties
        /// </summary>
        public string GetMetadata(ProjectWiseDocument doc, Action<string> log)
        {
            var props = new Dictionary<string, string>
            {
                ["Name"] = doc.Name, ["FileName"] = doc.FileName, ["Folder"] = doc.ProjectPath, ["Version"] = doc.Version,
                ["Size"] = doc.Size.ToString(), ["UpdateTime"] = doc.Update_Time, ["DocumentGuid"] = doc.DocGuid.ToString()
            };
            return new XElement("Root",
                new XElement("Document_Properties", props.Select(p => new XElement("DocProp", new XAttribute("Name", p.Key), new XAttribute("Value", p.Value)))),
                new XElement("Environment_Properties", readAttributes(doc).Select(p => new XElement("EnvProp", new XAttribute("Name", p.Key), new XAttribute("Value", p.Value))))).ToString();
        }

        /// <summary>
        /// Copies the document to the folder, or to this user's working directory when none is given, with
        /// its metadata beside it as file.xml when asked; returns the local file
        /// </summary>
        public string DownloadDocument(ProjectWiseDocument doc, string folder, bool includeMetadata, Action<string> log)
        {
            string target = Path.Combine(folder ?? workingFolder(doc.ProjectPath), doc.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(doc.LocalPath, target, true);
            if (includeMetadata)
            {
                File.WriteAllText(target + ".xml", GetMetadata(doc, log));
            }
            log?.Invoke($"Downloaded {doc.FilePath} to {target}");
            return target;
        }

        /// <summary>
        /// Checked out to another user
        /// </summary>
        public bool DocumentLocked(ProjectWiseDocument doc)
        {
            return File.Exists(doc.CheckOutFile) && !string.Equals(File.ReadAllLines(doc.CheckOutFile)[0], _user, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Read access (1) needs the file, write access (2) a file that is not read-only
        /// </summary>
        public bool HasAccess(ProjectWiseDocument doc, int access)
        {
            // Only the local file's existence and its read-only flag decide access here, whereas a
            // real ProjectWise datasource grants read and write access by the rights the logged-in
            // user holds on the document and its folder.
            return File.Exists(doc.LocalPath) && ((access & 2) == 0 || !new FileInfo(doc.LocalPath).IsReadOnly);
        }

        /// <summary>
        /// Keeps the current file as the previous version; the document becomes the next version
        /// </summary>
        public void CreateNewVersion(ProjectWiseDocument doc, string comment)
        {
            string kept = Path.Combine(doc.VersionsFolder, doc.VersionNo.ToString());
            Directory.CreateDirectory(kept);
            File.Copy(doc.LocalPath, Path.Combine(kept, doc.FileName), true);
            File.WriteAllText(Path.Combine(kept, "comment.txt"), comment ?? "");
            doc.Refresh();
        }

        public void ChangeDocumentFile(ProjectWiseDocument doc, string localFile)
        {
            File.Copy(localFile, doc.LocalPath, true);
            doc.Refresh();
        }

        /// <summary>
        /// Copies the document out for editing (to the folder, or the working directory) and, unless only
        /// a copy is asked for, locks it to this user until it is checked in or freed
        /// </summary>
        public string CheckOutDocument(ProjectWiseDocument doc, string folder, bool copyOnly)
        {
            if (DocumentLocked(doc))
            {
                fail(6, $"Document {doc.FilePath} is checked out to another user");
                return null;
            }
            string copy = DownloadDocument(doc, folder, false, null);
            if (!copyOnly)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(doc.CheckOutFile));
                File.WriteAllLines(doc.CheckOutFile, new[] { _user, copy });
            }
            return copy;
        }

        /// <summary>
        /// Puts the checked out copy back as the document's file and frees it
        /// </summary>
        public bool CheckInDocument(ProjectWiseDocument doc)
        {
            if (!File.Exists(doc.CheckOutFile))
            {
                return fail(7, $"Document {doc.FilePath} is not checked out");
            }
            File.Copy(File.ReadAllLines(doc.CheckOutFile)[1], doc.LocalPath, true);
            doc.Free();
            doc.Refresh();
            return true;
        }

        private bool fail(int id, string message)
        {
            LastErrorId = id;
            LastErrorMessage = message;
            return false;
        }

        private string localPathOf(string fullPath)
        {
            return fullPath.Length == 0 ? _root : Path.Combine(_root, fullPath.Replace('\\', Path.DirectorySeparatorChar));
        }

        private string stateFolder() => Path.Combine(_root, LocalIds.StateFolder);

        private string workingFolder(string folderPath)
        {
            string ds = DataSourceName.Substring(DataSourceName.LastIndexOf(':') + 1);
            return Path.Combine(Path.GetTempPath(), "ProjectWiseWorkingDir", _user, ds, folderPath.Replace('\\', Path.DirectorySeparatorChar));
        }

        private ProjectWiseProject findFolder(int projectId)
        {
            var root = GetFolderByPath("");
            if (root.ProjectID == projectId)
            {
                return root;
            }
            return subFolders().FirstOrDefault(f => f.ProjectID == projectId);
        }

        // Every folder under the datasource's root, but the state folder and its contents.
        private IEnumerable<ProjectWiseProject> subFolders()
        {
            return Directory.GetDirectories(_root, "*", SearchOption.AllDirectories)
                .Select(d => d.Substring(_root.Length).Replace(Path.DirectorySeparatorChar, '\\').Trim('\\'))
                .Where(p => p.Split('\\')[0] != LocalIds.StateFolder)
                .Select(GetFolderByPath);
        }

        private Dictionary<string, string> readAttributes(ProjectWiseDocument doc)
        {
            return !File.Exists(doc.AttributesFile) ? new Dictionary<string, string>()
                : XElement.Load(doc.AttributesFile).Elements("EnvProp").ToDictionary(e => (string)e.Attribute("Name"), e => (string)e.Attribute("Value"));
        }

        private void writeAttributes(ProjectWiseDocument doc, Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(doc.AttributesFile));
            new XElement("Attributes", values.Select(v => new XElement("EnvProp", new XAttribute("Name", v.Key), new XAttribute("Value", v.Value ?? "")))).Save(doc.AttributesFile);
        }

        private static void deleteState(string versions, params string[] files)
        {
            if (Directory.Exists(versions))
            {
                Directory.Delete(versions, true);
            }
            foreach (string file in files.Where(File.Exists))
            {
                File.Delete(file);
            }
        }
    }
}
