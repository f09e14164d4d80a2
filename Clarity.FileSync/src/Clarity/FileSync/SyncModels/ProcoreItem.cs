/*
 * Base for Procore items. GetID parses the string id as a long and gives 0 when it is null or not
 * numeric.
 */
namespace Clarity.FileSync.SyncModels
{
        public class ProcoreItem : BaseSyncItem
        {
                internal long GetID()
                {
                        long ret = -1;
                        long.TryParse(this.id, out ret);
                        return ret;
                }
        }
}
