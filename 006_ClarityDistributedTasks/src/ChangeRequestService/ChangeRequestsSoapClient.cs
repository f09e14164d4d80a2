namespace Clarity.DistributedTasks.ChangeRequestService
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    // Operations of the contract that no caller uses: their messages carry nothing yet.
    [MessageContract(WrapperName = "GetActiveChangeRequests", WrapperNamespace = "http://www.vendor.example/ChangeRequests", IsWrapped = true)]
    public class GetActiveChangeRequestsRequest { }

    [MessageContract(WrapperName = "GetActiveChangeRequestsResponse", WrapperNamespace = "http://www.vendor.example/ChangeRequests", IsWrapped = true)]
    public class GetActiveChangeRequestsResponse { }

    [MessageContract(WrapperName = "GetActiveChangeRequestsByProject", WrapperNamespace = "http://www.vendor.example/ChangeRequests", IsWrapped = true)]
    public class GetActiveChangeRequestsByProjectRequest { }

    [MessageContract(WrapperName = "GetActiveChangeRequestsByProjectResponse", WrapperNamespace = "http://www.vendor.example/ChangeRequests", IsWrapped = true)]
    public class GetActiveChangeRequestsByProjectResponse { }

    [MessageContract(WrapperName = "UpdateChangeRequest", WrapperNamespace = "http://www.vendor.example/ChangeRequests", IsWrapped = true)]
    public class UpdateChangeRequestRequest { }

    [MessageContract(WrapperName = "UpdateChangeRequestResponse", WrapperNamespace = "http://www.vendor.example/ChangeRequests", IsWrapped = true)]
    public class UpdateChangeRequestResponse { }

    internal class ChangeRequestsSoapClient : ClientBase<ChangeRequestsSoap>
    {
        public ChangeRequestsSoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }
    }
}
