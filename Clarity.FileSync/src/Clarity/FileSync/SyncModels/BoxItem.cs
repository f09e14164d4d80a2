/*
 * Adds an item type string to BaseSyncItem, with Folder and File as the expected values.
 */
namespace Clarity.FileSync.SyncModels
{
        public class BoxItem : BaseSyncItem
        {
                public const string Folder = "folder";
                public const string File = "file";

                public string type { get; set; }

                public BoxItem() { }
        }
}
