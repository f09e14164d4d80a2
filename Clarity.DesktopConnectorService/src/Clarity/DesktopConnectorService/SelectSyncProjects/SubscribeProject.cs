using System;
using Clarity.DesktopConnectorService.SelectSyncProjects;

namespace Clarity.DesktopConnectorService.SelectSyncProjects
{
    [Flags]
    public enum SubscriptionFlags
    {
        None = 0,
        HasLongPaths = 0x02  // empty folders are allowed to collect paths >256 characters
    }

    public enum SubscriptionState
    {
        Initial,                    // item added, but processing hasn't been initialized
        SubscribePending,           // item ready to be pcoessed on worker thread
        SubscribeInProgress,        // item processing is in progress
        UnsubscribeInProgress,      // item is being unsubscribed
        UpdateInProgress,           // item state update to account for changes is in progress
        Subscribed,                 // item is subscribed
        SubscribeFailed,            // item subscription failed
        UpdateFailed,               // item state update to account for changes failed
        UnsubscribeFailed,          // item unsubscription failed
        UnsubscribePending,         // item is being unsubscribed, but not yet started
        ResubscribePending,     // similar to SubscribePending, but maintaining the previous subscription ID
        ResubscribeInProgress,  // similar to SubscribeInProgress, but maintaining the previous subscription ID
        ResubscribeFailed,      // similar to SubscribeFailed, but maintaining the previous subscription ID
    }
}
