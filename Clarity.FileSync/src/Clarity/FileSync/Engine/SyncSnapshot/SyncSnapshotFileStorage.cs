/*
 * Keeps the snapshot's JSON text in one file at the given path. Read hands the file's contents to
 * the base class's Load and returns false when the file is absent, and Write replaces the whole
 * file with the given text.
 */
using System.IO;

namespace Clarity.FileSync.Engine.SyncSnapshot
{
    /// <summary>
    /// A sync snapshot kept as a JSON file.
    /// </summary>
    public class SyncSnapshotFileStorage : SyncSnapshotStorageBase
    {
        private readonly string _fileName;

        public SyncSnapshotFileStorage(string fileName)
        {
            _fileName = fileName;
        }

        public override bool Read()
        {
            if (!File.Exists(_fileName))
                return false;
            Load(File.ReadAllText(_fileName));
            return true;
        }

        public override bool Write(string metadata)
        {
            File.WriteAllText(_fileName, metadata);
            return true;
        }
    }
}
