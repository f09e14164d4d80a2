// Stand-in for the bridge's ProjectWise document: a file in a datasource folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace ProjectWiseBridge
{
    public class ProjectWiseDocument
    {
        private readonly string _stateFolder;

        internal ProjectWiseDocument(ProjectWiseProject folder, string localPath, string stateFolder)
        {
            _stateFolder = stateFolder;
            LocalPath = localPath;
            FileName = Path.GetFileName(localPath);
            Name = FileName;
            ProjectPath = folder.FullPath;
            FilePath = LocalIds.Join(folder.FullPath, FileName);
            ProjectID = folder.ProjectID;
            ProjGuid = folder.ProjectGuid;
            DocGuid = LocalIds.GuidOf("D:" + FilePath);
            DocumentID = LocalIds.IdOf(DocGuid);
            Buffer = new IntPtr(DocumentID);
            Refresh();
        }

        internal string LocalPath { get; }

        public string Name { get; }

        public string FileName { get; }

        /// <summary>
        /// The datasource path of the folder holding the document
        /// </summary>
        public string ProjectPath { get; }

        /// <summary>
        /// The datasource path of the document, ProjectPath\FileName
        /// </summary>
        public string FilePath { get; }

        public int ProjectID { get; }

        public int DocumentID { get; }

        public Guid ProjGuid { get; }

        public Guid DocGuid { get; }

        /// <summary>
        /// Handle of the document; zero when it is not accessible
        /// </summary>
        public IntPtr Buffer { get; }

        public long Size { get; private set; }

        public int VersionNo { get; private set; }

        public string Version => VersionNo.ToString();

        public string Update_Time { get; private set; }

        public string FileUpdateTime { get; private set; }

        /// <summary>
        /// Referenced documents: files on disk carry no references
        /// </summary>
        public List<ProjectWiseDocument> Children { get; } = new List<ProjectWiseDocument>();

        internal string VersionsFolder => Path.Combine(_stateFolder, "versions", DocumentID.ToString());

        internal string AttributesFile => Path.Combine(_stateFolder, "attributes", DocumentID + ".xml");

        internal string CheckOutFile => Path.Combine(_stateFolder, "checkouts", DocumentID.ToString());

        /// <summary>
        /// Frees a checked out document without checking it in
        /// </summary>
        public void Free()
        {
            if (File.Exists(CheckOutFile))
            {
                File.Delete(CheckOutFile);
            }
        }

        internal void Refresh()
        {
            var info = new FileInfo(LocalPath);
            Size = info.Exists ? info.Length : 0;
            VersionNo = Directory.Exists(VersionsFolder) ? Directory.GetDirectories(VersionsFolder).Length + 1 : 1;
            FileUpdateTime = info.LastWriteTime.ToString("s");
            Update_Time = (File.Exists(AttributesFile) && File.GetLastWriteTime(AttributesFile) > info.LastWriteTime ? File.GetLastWriteTime(AttributesFile) : info.LastWriteTime).ToString("s");
        }
    }
}
