/*
 * Folder entry from a OneDrive listing that adds child count and relative folder path to
 * OneDriveItem, plus PrettyPrint for a readable multi-line dump.
 */
using Clarity.FileAccessor;
using Clarity.FileSync.Engine.CheckSumHashing;
using System.Text;
using Dalrafen.FileSync;

namespace Clarity.FileSync.SyncModels
{
    public class OneDriveFolder : OneDriveItem, IFolderSync
    {
        public OneDriveFolder()
        {
        }

        public int childCount { get; set; }

        public FileSyncRelativeDirectoryPath folderRelativePath { get; set; }

        /// <summary>
        /// Each line is added only when its value is non-empty, so unset name, ids, paths or
        /// metadata are left out. Version, modified time and status are value types whose text is
        /// never empty, so those lines always appear. The name line also shows the size, as in
        /// "Name: Plans (0 bytes)".
        /// </summary>
        public string PrettyPrint()
        {
            var sb = new StringBuilder();
            sb.AppendLineIfNotNullOrEmpty($"Name: {name} ({size} bytes)", name);
            sb.AppendLineIfNotNullOrEmpty($"Id: {id}", id);
            sb.AppendLineIfNotNullOrEmpty($"Full Path: {fullPath}", fullPath);
            sb.AppendLineIfNotNullOrEmpty($"Version: {version}", version.ToString());
            sb.AppendLineIfNotNullOrEmpty($"Version Id: {versionId}", versionId);
            sb.AppendLineIfNotNullOrEmpty($"Modified At: {modified_at}", modified_at.ToString());
            sb.AppendLineIfNotNullOrEmpty($"Status: {Status}", Status.ToString());
            sb.AppendLineIfNotNullOrEmpty($"Description: {description}", description);
            sb.AppendLineIfNotNullOrEmpty($"Attached Metadata: {AttachedMetadata}", AttachedMetadata);
            sb.AppendLineIfNotNullOrEmpty($"Drive Id: {driveId}", driveId);
            sb.AppendLineIfNotNullOrEmpty($"Type: {type}", type);
            sb.AppendLineIfNotNullOrEmpty($"Folder Relative Path: {folderRelativePath?.Path}", folderRelativePath?.Path);
            return sb.ToString();
        }
    }
}
