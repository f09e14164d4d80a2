// Stand-in for Dropbox.Api.Files.FileMetadata: a file's id, size, times and revision.
using System;

namespace Dropbox.Api.Files
{
    public class FileMetadata : Metadata
    {
        public string Id { get; internal set; }
        public ulong Size { get; internal set; }
        public DateTime ClientModified { get; internal set; }
        public DateTime ServerModified { get; internal set; }
        public string Rev { get; internal set; }
    }
}
