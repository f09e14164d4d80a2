/*
 * Base for Egnyte entries that adds the parent's id and a file-or-folder flag.
 */
namespace Clarity.FileSync.SyncModels
{
    public class EgnyteItem : BaseSyncItem
    {
        public string parent_id
        {
            get;
            set;
        }

        public bool isFolder { get; set; }

        public EgnyteItem()
        {
        }
    }
}
