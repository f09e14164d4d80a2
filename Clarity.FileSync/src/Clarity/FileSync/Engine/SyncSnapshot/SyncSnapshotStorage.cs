using System;

namespace Clarity.FileSync.Engine.SyncSnapshot
{
    /// <summary>
    /// What one file pair looked like on both sides at the end of the last sync.
    /// </summary>
    public class SyncSnapshotStorage
    {
        public string relativePathSource { get; set; }
        public long versionSource { get; set; } = -1;
        public DateTimeOffset lastModifiedSource { get; set; } = DateTimeOffset.MinValue;
        public long lastSizeSource { get; set; }
        public string MetadataHashSource { get; set; }

        public string relativePathTarget { get; set; }
        public long versionTarget { get; set; } = -1;
        public DateTimeOffset lastModifiedTarget { get; set; } = DateTimeOffset.MinValue;
        public long lastSizeTarget { get; set; }
        public string MetadataHashTarget { get; set; }
    }
}
