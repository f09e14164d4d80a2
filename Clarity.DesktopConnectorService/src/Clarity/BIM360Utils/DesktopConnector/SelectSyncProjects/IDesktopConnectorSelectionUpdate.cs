using System.Collections.Generic;

namespace Clarity.BIM360Utils.DesktopConnector.SelectSyncProjects
{
    public interface IDesktopConnectorSelectionUpdate
    {
        bool UpdateChanges(
            IList<Clarity.DesktopConnectorService.SelectSyncProjects.AutodeskProjectSubscriptionModel> addedItems,
            IList<Clarity.DesktopConnectorService.SelectSyncProjects.AutodeskProjectSubscriptionModel> removedItems);

        /// <summary>
        /// This API is used by the web page (and the ClarityConnect Web UI, which also uses local http) to update the
        /// subscription state.
        /// </summary>
        bool UpdateChanges(string hubName, string projectName, bool remove);
    }
}
