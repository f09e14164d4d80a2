namespace Clarity.DistributedTasks.ChangeRequestService
{
    /// <summary>
    /// A change that a user asked for on a model's element, as the central server's ChangeRequests service lists it:
    /// a parameter's new value, a new element type, or a general change that the model's owner makes by hand.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace = "http://www.vendor.example/ChangeRequests")]
    public class ChangeRequest
    {
        public string Id { get; set; }
        public string UniqueId { get; set; }
        public long ElementId { get; set; }
        public string ChangeType { get; set; }
        public string ParameterName { get; set; }
        public string FromValue { get; set; }
        public string ToValue { get; set; }
        public long TargetTypeId { get; set; }
        public string Category { get; set; }
        public string Email { get; set; }
        public bool IsManual { get; set; }
        public string Status { get; set; }
    }
}
