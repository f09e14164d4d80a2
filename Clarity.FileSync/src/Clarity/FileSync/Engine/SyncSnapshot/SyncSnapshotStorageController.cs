using System;
using System.Collections.Generic;
using System.Linq;
using Dalrafen.FileSync.Engine.Interfaces;

namespace Clarity.FileSync.Engine.SyncSnapshot
{
    /// <summary>
    /// Gives the sync engine the snapshot of the task's last sync and records the new one. A snapshot made with
    /// another task configuration (another fingerprint) is dropped.
    /// </summary>
    public class SyncSnapshotStorageController
    {
        private readonly ISyncSnapshotStorage _storage;

        public SyncSnapshotStorageController(ISyncSnapshotStorage storage, string configFingerprint, Action<string, bool> log = null)
        {
            _storage = storage;
            _storage.Read();
            var changed = _storage.ConfigHashChanged(configFingerprint);
            if (changed)
                log?.Invoke("The task configuration has changed since the last sync: the sync snapshot is reset.", true);
            _storage.UpdateConfigFingerprint(configFingerprint, changed);
        }

        public bool IsEmpty()
        {
            return _storage.IsEmpty();
        }

        public ISyncSnapshotStorage Get()
        {
            return _storage;
        }

        /// <summary>
        /// Records every source file that now has a counterpart in the target: the one it was paired with or
        /// transferred to, else the target file with the same key (the same file name when flattened).
        /// </summary>
        public void WriteFileSnapshots(IList<IFileSync> sourceFiles, IList<IFileSync> destFiles, bool flatten = false)
        {
            Func<IFileSync, string> key = f => flatten ? f.fileRelativePath.FileNameKey : f.fileRelativePath.Key;
            var targets = new Dictionary<string, IFileSync>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in destFiles)
                targets[key(d)] = d;

            foreach (var s in sourceFiles.Where(f => f.Status != SyncEnums.SyncStatus.FlattenedDuplicate))
            {
                IFileSync target;
                if (!targets.TryGetValue(key(s), out target))
                    target = s.CorrespondingFile;
                if (target != null)
                    _storage.UpdateFileSnapshot(s, target);
            }
            _storage.Write(_storage.SerializeMetadata());
        }

        public void WriteConfigFingerprint()
        {
            _storage.UpdateConfigFingerprintLastSeen();
            _storage.Write(_storage.SerializeMetadata());
        }
    }
}
