/*
 * EgnyteItem marked as a file, because the constructor clears isFolder.
 */
namespace Clarity.FileSync.SyncModels
{
        public class EgnyteFileSyncData : EgnyteItem, IFileSync
        {
                public EgnyteFileSyncData()
                {
                        this.isFolder = false;
                }
        }
}
