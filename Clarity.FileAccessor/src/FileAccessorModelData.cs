using Clarity.FileAccessor.Models;
using System;
using System.IO;

namespace Clarity.FileAccessor
{
    public class FileAccessorModelData : FileAccessorModelDataBase
    {
        private string _fullPath;

        private FileAccessorModelData(string name, string id) : base(name, id)
        {
            ChildCount = -1;
        }

        public FileAccessorModelData(string projectId, string modelId, string modelUrn, string name, string folderId,
            string fullFolderPath, string guid, string projectGuid) : this(name, modelId)
        {
            ProjectId = projectId;
            Urn = modelUrn;
            FolderId = folderId;
            FolderPath = fullFolderPath;
            Guid = guid;
            ProjectGuid = projectGuid;
        }

        public FileAccessorModelData(string projectId, string modelId, string name,
            string fullFolderPath, string guid, string projectGuid, string fullPath) : this(name, modelId)
        {
            this.ProjectId = projectId;
            this.FolderPath = fullFolderPath;
            this.Guid = guid;
            this.ProjectGuid = projectGuid;
            this.FullPath = fullPath;
        }

        public long Version { get; set; }

        public DateTime ModificationDate { get; set; }

        public long Size { get; set; }

        public String ProjectName { get; private set; }

        public String ProjectId { get; private set; }

        public String Urn { get; private set; }

        public String FolderName { get; private set; }

        /// <summary>
        /// This is the relative path of the file for use in the 
        /// sync API
        /// </summary>
        public FileSyncRelativeFilePath RelativePath { get; set; }

        /// <summary>
        /// If it is an exact Clarity match feed in their guid for the REST Service
        /// else if we are just doing folder matching leave it blank
        /// </summary>
        public string Guid { get; set; }

        /// <summary>
        /// If it is an exact Clarity match feed in their guid for the REST Service
        /// else if we are just doing folder matching leave it blank
        /// </summary>
        public string ProjectGuid { get; private set; }

        /// <summary>
        /// How many children are there? If -1 or unknown they need to be set.
        /// </summary>
        public int ChildCount { get; set; }


        public string FolderId { get; private set; }


        public string FolderPath { get; private set; }


        public string FullPath
        {
            get
            {
                //Note: Power users may have passed in the full path. If so, we need to return it instead.
                string computedPath = FolderPath;
                if (!string.IsNullOrEmpty(_fullPath))
                {
                    computedPath = _fullPath;
                }

                if (string.IsNullOrEmpty(_fullPath) || !computedPath.EndsWith(Name))
                {
                    computedPath = Path.Combine(FolderPath, Name);
                }

                return computedPath;
            }
            set
            {
                _fullPath = value;
            }
        }
    }
}
