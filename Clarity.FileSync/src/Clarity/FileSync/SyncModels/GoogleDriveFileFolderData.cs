/*
 * Wraps one Google Drive search result as both a file and a folder sync item. The constructor
 * joins the parent's relative path and the item name into the file path, the folder path and
 * fullPath. It also parses the modified time and size and takes the SHA-1 checksum.
 * IsActuallyAFolder then tells callers which role the object plays, judged by mime type.
 */
using Clarity.FileAccessor;
using System;
using Dalrafen.FileSync;

namespace Clarity.FileSync.SyncModels
{
        /// <summary>
        /// Google Drive models files and folders via the same mechanism, FileSync just consumes it.
        /// As such, we have wrapped the Google Drive API mechanism in a class that allows us to support both.
        /// </summary>
        public class GoogleDriveFileFolderData : BaseSyncItem, IFileSync, IFolderSync
        {
                public string mimeType { get; set; }
                public DateTime modifiedTime { get; set; }
                public int childCount { get; set; }
                public FileSyncRelativeDirectoryPath folderRelativePath { get; set; }

                public GoogleDriveFileFolderData() { }

                /// <summary>
                /// relativePathName "Docs" and name "a.txt" give "Docs/a.txt" for all three paths,
                /// and an empty relativePathName gives "/a.txt".
                /// </summary>
                public GoogleDriveFileFolderData(GoogleFileSearchItem item, string relativePathName)
                {
                        hashes = new Engine.CheckSumHashing.HashCollection();
                        id = item.id;
                        // DateTime.Parse throws when modifiedTime is null or not a date. The
                        // parsed value is kept in both modifiedTime and modified_at.
                        modifiedTime = DateTime.Parse(item.modifiedTime);
                        modified_at = modifiedTime;
                        mimeType = item.mimeType;
                        name = item.name;
                        fileRelativePath = new FileSyncRelativeFilePath(relativePathName + "/" + item.name);
                        folderRelativePath = new FileSyncRelativeDirectoryPath(relativePathName + "/" + item.name);
                        fullPath = relativePathName + "/" + item.name;
                        // A missing size becomes -1, and a non-numeric size makes Int64.Parse
                        // throw. A missing checksum becomes an empty sha1.
                        size = item.size == null ? -1 : Int64.Parse(item.size);
                        hashes.sha1 = item.sha1Checksum == null ? "" : item.sha1Checksum;
                }


                /// <summary>
                /// Returns true only for the Google Drive folder mime type. A null or any other
                /// mime type counts as a file.
                /// </summary>
                public bool IsActuallyAFolder()
                {
                        if (this.mimeType == null)
                        {
                                return false;
                        }
                        if (this.mimeType == "application/vnd.google-apps.folder")
                        {
                                return true;
                        }
                        return false;
                }

                public override string ToString()
                {
                        return "File: " + name + " id: " + id;
                }
        }
}
