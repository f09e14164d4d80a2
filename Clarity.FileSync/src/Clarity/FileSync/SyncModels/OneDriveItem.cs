/*
 * Base for OneDrive files and folders that adds the drive id and a type string, expected to be one
 * of the three constants below.
 */
namespace Clarity.FileSync.SyncModels
{
        public class OneDriveItem : BaseSyncItem
        {
                public const string FolderWithChildren = "FolderWithChildren";
                public const string FolderWithoutChildren = "FolderWithoutChildren";
                public const string File = "File";

                public string type
                {
                        get;
                        set;
                }

                public string driveId
                {
                        get;
                        set;
                }

                public OneDriveItem()
                {
                }
        }
}
