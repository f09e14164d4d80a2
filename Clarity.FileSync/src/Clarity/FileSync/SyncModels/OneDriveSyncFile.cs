/*
 * OneDrive file entry. The constructor presets type to OneDriveItem.File, and parentId and
 * parentFullName are internal fields filled by code in the same assembly.
 */
using System.Text;

namespace Clarity.FileSync.SyncModels
{
        public class OneDriveSyncFile : OneDriveItem, IFileSync
        {
                internal string parentFullName;

                internal string parentId;

                public OneDriveSyncFile()
                {
                        this.type = OneDriveItem.File;
                }

                /// <summary>
                /// Uses the same rule as the folder dump, so a line appears only when its value is
                /// non-empty. Unlike OneDriveFolder.PrettyPrint, it shows parent details, both
                /// relative paths and the change type, and leaves out version, modified time and
                /// drive id. The change type line always appears.
                /// </summary>
                public string PrettyPrint()
                {
                        var sb = new StringBuilder();
                        sb.AppendLineIfNotNullOrEmpty($"Name: {name} ({size} bytes)", name);
                        sb.AppendLineIfNotNullOrEmpty($"Id: {id}", id);
                        sb.AppendLineIfNotNullOrEmpty($"Full Path: {fullPath}", fullPath);
                        sb.AppendLineIfNotNullOrEmpty($"Parent Id: {parentId}", parentId);
                        sb.AppendLineIfNotNullOrEmpty($"Parent Full Name: {parentFullName}", parentFullName);
                        sb.AppendLineIfNotNullOrEmpty($"Version Id: {versionId}", versionId);
                        sb.AppendLineIfNotNullOrEmpty($"Status: {Status}", Status.ToString());
                        sb.AppendLineIfNotNullOrEmpty($"Description: {description}", description);
                        sb.AppendLineIfNotNullOrEmpty($"Attached Metadata: {AttachedMetadata}", AttachedMetadata);
                        sb.AppendLineIfNotNullOrEmpty($"Type: {type}", type);
                        sb.AppendLineIfNotNullOrEmpty($"File Relative Path: {fileRelativePath?.Path}", fileRelativePath?.Path);
                        sb.AppendLineIfNotNullOrEmpty($"File Relative Path Compare: {fileRelativePathCompare?.Path}", fileRelativePathCompare?.Path);
                        sb.AppendLineIfNotNullOrEmpty($"Sync Status Change Type: {SyncStatusChangeType}", SyncStatusChangeType.ToString());
                        return sb.ToString();
                }
        }
}
