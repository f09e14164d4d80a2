// Stand-in for Dropbox.Api.Files.ListFolderResult: one page of a folder listing.
using System.Collections.Generic;

namespace Dropbox.Api.Files
{
    public class ListFolderResult
    {
        public IList<Metadata> Entries { get; internal set; }
        public string Cursor { get; internal set; }
        public bool HasMore { get; internal set; }
    }
}
