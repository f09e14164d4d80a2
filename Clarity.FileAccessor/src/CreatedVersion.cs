/*
 * Describes the document version an upload produced in the file store: its name, its ids, its
 * version number, size and modification time, all set once in the constructor and read-only
 * afterwards.
 */
using System;

namespace Clarity.FileAccessor
{
    /// <summary>
    /// The document version an upload created in the file store.
    /// </summary>
    public class CreatedVersion
    {
        /// <summary>
        /// Stores each value as given without checks, so a null name or id stays null.
        /// </summary>
        public CreatedVersion(string name, string versionId, string id, long version, long size, DateTime modificationDate)
        {
            Name = name;
            VersionId = versionId;
            Id = id;
            VersionL = version;
            SizeL = size;
            ModificationDate = modificationDate;
        }

        public string Name { get; private set; }

        public string VersionId { get; private set; }

        public string Id { get; private set; }

        public long VersionL { get; private set; }

        public long SizeL { get; private set; }

        public DateTime ModificationDate { get; private set; }
    }
}
