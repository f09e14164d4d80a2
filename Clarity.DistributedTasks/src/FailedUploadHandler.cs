/*
 * Callback for a failed upload, which is identified by its session id string.
 */
using System;

namespace Clarity.DistributedTasks
{
    public delegate void FailedUploadHandler(String sessionId, EventArgs e);
}
