using System.IO;
using Clarity.FileAccessor;
using Clarity.FileSync.SyncModels;

namespace Clarity.FileSync
{
    /// <summary>
    /// A file on a local or network folder; its id is its full path.
    /// </summary>
    public class DiskFile : BaseSyncItem
    {
        public DiskFile()
        {
        }

        /// <summary>A file on its own: its relative path is its name.</summary>
        public DiskFile(string fullFileName) : this(fullFileName, Path.GetFileName(fullFileName))
        {
        }

        internal DiskFile(string fullFileName, string relativePath)
        {
            var info = new FileInfo(fullFileName);
            name = info.Name;
            fullPath = info.FullName;
            if (info.Exists)
            {
                size = info.Length;
                modified_at = info.LastWriteTimeUtc;
            }
            FileRelativePath = new FileSyncRelativeFilePath(relativePath);
            fileRelativePathCompare = fileRelativePath;
        }

        /// <summary>Sets the relative path; a file that has no id yet takes its full path as id.</summary>
        public FileSyncRelativeFilePath FileRelativePath
        {
            get { return fileRelativePath; }
            set
            {
                fileRelativePath = value;
                if (string.IsNullOrEmpty(id))
                {
                    id = fullPath;
                }
            }
        }
    }
}
