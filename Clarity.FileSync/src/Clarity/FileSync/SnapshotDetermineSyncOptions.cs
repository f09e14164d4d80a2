namespace Clarity.FileSync
{
    public class SnapshotDetermineSyncOptions
    {
        internal bool IncludeSourceDeleted { get; set; }

        /// <summary>
        /// These options default to default "other provider specific" options
        /// </summary>
        internal ReliableSnapshotValues SourceReliableSnapshotValues { get; set; } = new ReliableSnapshotValues();
        internal ReliableSnapshotValues TargetReliableSnapshotValues { get; set; } = new ReliableSnapshotValues();

        internal bool CreateFolders { get; set; }

        internal bool RemoveExtension { get; set; }
    }
}
