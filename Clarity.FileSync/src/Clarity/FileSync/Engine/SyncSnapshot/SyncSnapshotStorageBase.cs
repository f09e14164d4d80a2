/*
 * Holds a sync task's snapshot in memory and converts it to and from JSON with Newtonsoft.Json,
 * leaving where the text lives to subclasses through Read and Write. A subclass's Read feeds the
 * stored text to Load; callers then check or set the config hash, look up or replace per-file
 * entries, and pass SerializeMetadata's output to Write. File entries are keyed by the source
 * file's relative path key, compared without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Clarity.FileAccessor;
using Clarity.FileSync.SyncModels;
using Dalrafen.FileSync.Engine.Interfaces;
using Newtonsoft.Json;

namespace Clarity.FileSync.Engine.SyncSnapshot
{
    /// <summary>
    /// The snapshot of a sync task: the file pairs of its last sync, keyed by the source file's relative path key,
    /// and the fingerprint of the task configuration they were made with. Subclasses say where it is kept.
    /// </summary>
    public abstract class SyncSnapshotStorageBase : ISyncSnapshotStorage
    {
        /// <summary>
        /// The property names become the JSON keys, so renaming one stops existing snapshot text
        /// from filling that property.
        /// </summary>
        private class Snapshot
        {
            public string ConfigHash { get; set; }
            public DateTime ConfigLastSeen { get; set; }
            public Dictionary<string, SyncSnapshotStorage> Files { get; set; } = new Dictionary<string, SyncSnapshotStorage>();
        }

        private Snapshot _snapshot = new Snapshot();

        public abstract bool Read();

        public abstract bool Write(string metadata);

        /// <summary>A hash of a file's metadata, to see later whether it has changed.</summary>
        public static string GetMetadataHash(string metadata)
        {
            // Null or empty metadata gives null rather than a hash of nothing.
            if (string.IsNullOrEmpty(metadata))
                return null;
            using (var sha = SHA1.Create())
            {
                // The UTF-8 bytes are hashed with SHA-1, 20 bytes long. BitConverter prints them
                // as upper-case pairs such as 'AB-CD', and removing the dashes leaves 40 hex
                // digits.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(metadata))).Replace("-", "");
            }
        }

        protected void Load(string metadata)
        {
            // Empty text starts a fresh snapshot.
            _snapshot = string.IsNullOrEmpty(metadata) ? new Snapshot() : JsonConvert.DeserializeObject<Snapshot>(metadata);
            // Files is rebuilt with a case-insensitive comparer whatever comparer deserialization
            // left, and a missing Files property becomes an empty dictionary. Stored keys that
            // differ only in case make this constructor throw.
            _snapshot.Files = new Dictionary<string, SyncSnapshotStorage>(_snapshot.Files ?? new Dictionary<string, SyncSnapshotStorage>(), StringComparer.OrdinalIgnoreCase);
        }

        public bool IsEmpty()
        {
            return _snapshot.Files.Count == 0;
        }

        public string SerializeMetadata()
        {
            return JsonConvert.SerializeObject(_snapshot, Formatting.Indented);
        }

        public bool ConfigHashChanged(string hash)
        {
            // A snapshot without a stored hash never counts as changed. Example: a stored "A"
            // given "B" gives true, while a stored null given "B" gives false.
            return !string.IsNullOrEmpty(_snapshot.ConfigHash) && _snapshot.ConfigHash != hash;
        }

        public void UpdateConfigFingerprint(string hash, bool invalidateMetadata)
        {
            _snapshot.ConfigHash = hash;
            // Clearing drops every file pair, so IsEmpty turns true and the next sync starts with
            // no history.
            if (invalidateMetadata)
                _snapshot.Files.Clear();
            UpdateConfigFingerprintLastSeen();
        }

        public void UpdateConfigFingerprintLastSeen()
        {
            // The time is set only in memory until the serialized text is written.
            _snapshot.ConfigLastSeen = DateTime.UtcNow;
        }

        /// <summary>The files of the snapshot that are not among the given files (found by their relative path key).</summary>
        public IList<IFileSync> NotFoundIn(IList<IFileSync> files1)
        {
            // Builds Deleted placeholders for snapshot entries whose key is not among the given
            // files, carrying only the stored source path. Example: snapshot keys a.txt and b.txt
            // with files [A.TXT] give one item, for b.txt.
            var keys = new HashSet<string>(files1.Select(f => f.fileRelativePath.Key), StringComparer.OrdinalIgnoreCase);
            return _snapshot.Files.Where(p => !keys.Contains(p.Key))
                .Select(p => (IFileSync)new BaseSyncItem
                {
                    id = p.Value.relativePathSource,
                    name = System.IO.Path.GetFileName(p.Value.relativePathSource),
                    fileRelativePath = new FileSyncRelativeFilePath(p.Value.relativePathSource),
                    fileRelativePathCompare = new FileSyncRelativeFilePath(p.Value.relativePathSource),
                    Status = SyncEnums.SyncStatus.Deleted
                })
                .ToList();
        }

        public SyncSnapshotStorage FindPath(string key)
        {
            SyncSnapshotStorage found;
            // The lookup ignores case; a missing key gives null.
            return _snapshot.Files.TryGetValue(key, out found) ? found : null;
        }

        public void UpdateFileSnapshot(IFileSync source, IFileSync target)
        {
            // Replaces any earlier pair under this key, so the latest call wins. The metadata
            // hashes are null when a file has no hashes.
            _snapshot.Files[source.fileRelativePath.Key] = new SyncSnapshotStorage
            {
                relativePathSource = source.fileRelativePath.Path,
                versionSource = source.version,
                lastModifiedSource = source.modified_at,
                lastSizeSource = source.size,
                MetadataHashSource = source.hashes?.metadataHash,
                relativePathTarget = target.fileRelativePath.Path,
                versionTarget = target.version,
                lastModifiedTarget = target.modified_at,
                lastSizeTarget = target.size,
                MetadataHashTarget = target.hashes?.metadataHash
            };
        }
    }
}
