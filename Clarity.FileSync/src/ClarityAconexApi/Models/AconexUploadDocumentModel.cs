using System;

namespace ClarityAconexApi.Models
{
    /// <summary>The metadata sent with a document upload; the sync provider fills its properties from the task's field mappings.</summary>
    public class AconexUploadDocumentModel
    {
        public string DocumentNumber { get; set; }
        public bool AutoNumber { get; set; }
        public string Title { get; set; }
        public string Revision { get; set; }
        public string Discipline { get; set; }
        public long DocumentTypeId { get; set; }
        public long DocumentStatusId { get; set; }
        public bool HasFile { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime UploadDate { get; set; }
        public DateTime RevisionDate { get; set; }
    }
}
