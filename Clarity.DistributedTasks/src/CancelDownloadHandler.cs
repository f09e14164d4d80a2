/*
 * Event signature for cancelling a download, using the standard sender and EventArgs pair.
 */
using System;

namespace Clarity.DistributedTasks
{
    public delegate void CancelDownloadHandler(Object sender, EventArgs e);
}
