/*
 * Callback raised when an upload finishes, which is identified by its session id string.
 */
using System;

namespace Clarity.DistributedTasks
{
    public delegate void UploadCompleteHandler(String sessionId, EventArgs e);
}
