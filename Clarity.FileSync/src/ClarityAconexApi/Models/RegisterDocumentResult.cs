namespace ClarityAconexApi.Models
{
    /// <summary>The answer to a document upload: whether it was registered, and the new document's id.</summary>
    public class RegisterDocumentResult
    {
        public bool Success { get; set; }
        public long RegisterDocument { get; set; }
    }
}
