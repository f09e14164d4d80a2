/*
 * Holds, as a bit set, which snapshot values can be relied on; the parameterless constructor
 * defaults to version, modification date and size.
 */
using System;

namespace Clarity.FileSync
{
    public class ReliableSnapshotValues
    {
        [Flags]
        internal enum TypesOfSnapshotValues
        {
            None = 0,
            Version = 1 << 0,
            DateModified = 1 << 1,
            Size = 1 << 2,
            SHA1 = 1 << 3,
            MetadataHash = 1 << 4,
        }
        internal ReliableSnapshotValues(TypesOfSnapshotValues typesOfValues)
        {
            ReliableValues = typesOfValues;
        }

        internal ReliableSnapshotValues()
        {
            // Gives 1 | 2 | 4 = 7; SHA1 and MetadataHash stay off.
            ReliableValues = TypesOfSnapshotValues.Version | TypesOfSnapshotValues.DateModified | TypesOfSnapshotValues.Size;
        }

        internal TypesOfSnapshotValues ReliableValues { get; set; }
    }
}
