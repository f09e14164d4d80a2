/*
 * Holds the outcome of one project touch as three lists: removed, added and moved-to-top items.
 */
using System.Collections.Generic;

namespace Clarity.DesktopConnectorService.SelectSyncProjects
{
    class TouchChanges<T>
    {

        internal bool HasChanges()
        {
            // Any list set to null makes this report no changes rather than throw.
            if (RemovedItems == null || AddedItems == null || MovedToTop == null)
            {
                return false;
            }

            if (RemovedItems.Count > 0
                || AddedItems.Count > 0
                || MovedToTop.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ignores MovedToTop, so a reorder alone gives false; unlike HasChanges, it has no null
        /// check.
        /// </summary>
        internal bool HasDialogChanges()
        {
            return RemovedItems.Count > 0 || AddedItems.Count > 0;
        }

        public IList<T> RemovedItems { get; set; } = new List<T>();
        public IList<T> AddedItems { get; set; } = new List<T>();
        public IList<T> MovedToTop { get; set; } = new List<T>();

    }
}
