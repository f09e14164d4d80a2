namespace ClarityAconexApi.Models
{
    /// <summary>The state of a background upload job: IN_PROGRESS, COMPLETED or FAILED; EntityId is the registered document.</summary>
    public class AconexBackgroundJobStatus
    {
        public string Status { get; set; }
        public string ErrorDetails { get; set; }
        public long EntityId { get; set; }
    }
}
