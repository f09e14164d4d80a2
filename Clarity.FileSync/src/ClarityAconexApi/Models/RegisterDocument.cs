/*
 * Holds the fields that GetDocumentMetadata deserializes from a document's metadata XML. An
 * unknown document gives null rather than an empty instance.
 */
using System;

namespace ClarityAconexApi.Models
{
    /// <summary>The metadata of one document of the register.</summary>
    public class RegisterDocument
    {
        public long DocumentId { get; set; }
        public string DocumentNumber { get; set; }
        public string Title { get; set; }
        public string Revision { get; set; }
        public string Filename { get; set; }
        public long FileSize { get; set; }
        public DateTime DateModified { get; set; }
    }
}
