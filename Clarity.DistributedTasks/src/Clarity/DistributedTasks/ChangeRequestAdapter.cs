using Clarity.DistributedTasks.ChangeRequestService;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// A change request as a task works on it: the request from the central server, with the status and the
    /// issue that applying it to the model gave.
    /// </summary>
    public class ChangeRequestAdapter
    {
        private readonly ChangeRequest _request;

        public ChangeRequestAdapter(ChangeRequest request)
        {
            _request = request;
            Status = request.Status;
        }

        public string Id => _request.Id;
        public string UniqueId => string.IsNullOrEmpty(_request.UniqueId) ? _request.Id : _request.UniqueId;
        public long Element => _request.ElementId;
        public string ChangeType => _request.ChangeType ?? "";
        public string ParameterName => _request.ParameterName;
        public string ToValue => _request.ToValue;
        public long TargetTypeId => _request.TargetTypeId;
        public string Category => _request.Category;
        public string Email => _request.Email;
        public bool IsManual => _request.IsManual;
        public string Status { get; set; }
        public string UpdateIssue { get; set; }

        public override string ToString() =>
            $"{Category} element {Element}: {ChangeType} {ParameterName} '{_request.FromValue}' -> '{ToValue}' ({Status})";
    }
}
