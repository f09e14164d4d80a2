using System;
using System.Xml.Serialization;
using Clarity.DistributedTasks;

namespace Clarity.DistributedTasks.ChangeRequestService
{
    using System;
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System.Threading.Tasks;
    using System.ServiceModel;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.vendor.example/ChangeRequests", ConfigurationName="ChangeRequestService.ChangeRequestsSoap")]
    internal interface ChangeRequestsSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/ChangeRequests/GetActiveChangeRequests", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetActiveChangeRequestsResponse GetActiveChangeRequests(GetActiveChangeRequestsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/ChangeRequests/GetActiveChangeRequests", ReplyAction="*")]
        System.Threading.Tasks.Task<GetActiveChangeRequestsResponse> GetActiveChangeRequestsAsync(GetActiveChangeRequestsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/ChangeRequests/GetActiveChangeRequestsByProject", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetActiveChangeRequestsByProjectResponse GetActiveChangeRequestsByProject(GetActiveChangeRequestsByProjectRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/ChangeRequests/GetActiveChangeRequestsByProject", ReplyAction="*")]
        System.Threading.Tasks.Task<GetActiveChangeRequestsByProjectResponse> GetActiveChangeRequestsByProjectAsync(GetActiveChangeRequestsByProjectRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/ChangeRequests/UpdateChangeRequest", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        UpdateChangeRequestResponse UpdateChangeRequest(UpdateChangeRequestRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/ChangeRequests/UpdateChangeRequest", ReplyAction="*")]
        System.Threading.Tasks.Task<UpdateChangeRequestResponse> UpdateChangeRequestAsync(UpdateChangeRequestRequest request);
    }
}
