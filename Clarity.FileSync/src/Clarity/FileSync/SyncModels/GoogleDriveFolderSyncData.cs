using Dalrafen.FileSync;

namespace Clarity.FileSync.SyncModels
{
        /// <summary>
        /// Google Drive does not use the same mechanism as Box.
        /// Google, always contains a reference to its ultimate parent. In this case the parent which contains
        /// both itself, and its immediate parent.
        /// </summary>
        public class GoogleDriveFolderSyncData : BaseSyncItem, IFolderSync
        {
                public string kind { get; set; }
                public string mimeType { get; set; }
                public string teamDriveId { get; set; }
                public string driveId { get; set; }
                public System.Collections.Generic.List<string> parents { get; set; }
                public System.DateTime modifiedTime { get; set; }
                public int childCount { get; set; }
                FileAccessor.FileSyncRelativeDirectoryPath IFolderSync.folderRelativePath { get; set; }

                public bool isATeamDrive()
                {
                        return !string.IsNullOrEmpty(teamDriveId);
                }

                public override string ToString()
                {
                        return "Folder: " + name + " id: " + id;
                }

                public GoogleDriveFolderSyncData()
                {
                }
        }
}
