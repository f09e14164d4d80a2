/*
 * Client-side SOAP contract of the central server's change request service: wrapped request and
 * response messages, and a client whose two methods build a request, send it through Channel and
 * return the single result. Unlike the admin service, no SOAP header is used; the token travels as
 * the first body element of each request.
 */
namespace Clarity.DistributedTasks.ChangeRequestService
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    // The messages of the contract; GetActiveChangeRequestsByProject, which no caller uses, carries nothing yet.
    [MessageContract(WrapperName = "GetActiveChangeRequests", WrapperNamespace = "http://www.vendor.example/ChangeRequests", IsWrapped = true)]
    public class GetActiveChangeRequestsRequest
    {
        /// <summary>
        /// Order 0 to 2 fixes the body sequence token, projectId, modelId, which matches the
        /// argument order of GetActiveChangeRequests.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.vendor.example/ChangeRequests", Order = 0)] public string token;
        [MessageBodyMember(Namespace = "http://www.vendor.example/ChangeRequests", Order = 1)] public string projectId;
        [MessageBodyMember(Namespace = "http://www.vendor.example/ChangeRequests", Order = 2)] public string modelId;
    }

    [MessageContract(WrapperName = "GetActiveChangeRequestsResponse", WrapperNamespace = "http://www.vendor.example/ChangeRequests", IsWrapped = true)]
    public class GetActiveChangeRequestsResponse
    {
        /// <summary>
        /// An array of ChangeRequest, whose XmlType namespace matches this contract's namespace.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.vendor.example/ChangeRequests", Order = 0)] public ChangeRequest[] GetActiveChangeRequestsResult;
    }

    [MessageContract(WrapperName = "GetActiveChangeRequestsByProject", WrapperNamespace = "http://www.vendor.example/ChangeRequests", IsWrapped = true)]
    public class GetActiveChangeRequestsByProjectRequest { }

    [MessageContract(WrapperName = "GetActiveChangeRequestsByProjectResponse", WrapperNamespace = "http://www.vendor.example/ChangeRequests", IsWrapped = true)]
    public class GetActiveChangeRequestsByProjectResponse { }

    [MessageContract(WrapperName = "UpdateChangeRequest", WrapperNamespace = "http://www.vendor.example/ChangeRequests", IsWrapped = true)]
    public class UpdateChangeRequestRequest
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/ChangeRequests", Order = 0)] public string token;
        /// <summary>
        /// One call carries many ids; status and comment are sent once for the whole list of ids.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.vendor.example/ChangeRequests", Order = 1)] public string[] changeRequestIds;
        [MessageBodyMember(Namespace = "http://www.vendor.example/ChangeRequests", Order = 2)] public string status;
        [MessageBodyMember(Namespace = "http://www.vendor.example/ChangeRequests", Order = 3)] public string comment;
    }

    [MessageContract(WrapperName = "UpdateChangeRequestResponse", WrapperNamespace = "http://www.vendor.example/ChangeRequests", IsWrapped = true)]
    public class UpdateChangeRequestResponse
    {
        /// <summary>
        /// The service's answer is a single bool, which the client returns without further checks.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.vendor.example/ChangeRequests", Order = 0)] public bool UpdateChangeRequestResult;
    }

    /// <summary>
    /// Internal, so only code in this assembly creates it; only GetActiveChangeRequests and
    /// UpdateChangeRequest have methods.
    /// </summary>
    internal class ChangeRequestsSoapClient : Helpers.SoapClient<ChangeRequestsSoap>
    {
        public ChangeRequestsSoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public ChangeRequest[] GetActiveChangeRequests(string token, string projectId, string modelId) =>
            Channel.GetActiveChangeRequests(new GetActiveChangeRequestsRequest { token = token, projectId = projectId, modelId = modelId }).GetActiveChangeRequestsResult;

        /// <summary>
        /// Nothing is caught here, so a fault or a communication error reaches the caller instead
        /// of a false result.
        /// </summary>
        public bool UpdateChangeRequest(string token, string[] changeRequestIds, string status, string comment) =>
            Channel.UpdateChangeRequest(new UpdateChangeRequestRequest { token = token, changeRequestIds = changeRequestIds, status = status, comment = comment }).UpdateChangeRequestResult;
    }
}
