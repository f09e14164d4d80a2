namespace ClarityAconexApi.Models
{
    /// <summary>The answer to a large upload: the background job that registers the document.</summary>
    public class AconexChunkUploadResult
    {
        public bool Success { get; set; }
        public ulong JobId { get; set; }
    }
}
