using System;

namespace ClarityAconexApi.Models
{
    /// <summary>A document of the register as a search lists it (its latest version).</summary>
    public class RegisterSearchSearchResultsDocument
    {
        public long DocumentId { get; set; }
        public string DocumentNumber { get; set; }
        public string Title { get; set; }
        public string Revision { get; set; }
        public string Discipline { get; set; }
        public string Filename { get; set; }
        public long FileSize { get; set; }
        public DateTime? DateModified { get; set; }
        public long VersionNumber { get; set; }
    }
}
