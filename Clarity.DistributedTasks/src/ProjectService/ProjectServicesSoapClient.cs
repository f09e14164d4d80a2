/*
 * Declares the wrapped SOAP message contracts of the ProjectServices operations and a typed client
 * for that service. Each operation has a request contract named after it and a response contract
 * whose wrapper adds a Response suffix, all in one namespace. None of them declares body members,
 * so each wrapper element is sent empty. ProjectServicesSoapClient only forwards a binding and
 * endpoint to the generic SoapClient base, parameterized on the ProjectServicesSoap contract.
 */
namespace Clarity.DistributedTasks.ProjectService
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    // Operations of the contract that no caller uses: their messages carry nothing yet.
    [MessageContract(WrapperName = "GetAllRemoteProjects", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class GetAllRemoteProjectsRequest { }

    /// <summary>
    /// Wrapped contracts are matched by wrapper element name and namespace. Renaming WrapperName or
    /// changing the namespace stops the message from matching what the service sends or expects.
    /// </summary>
    [MessageContract(WrapperName = "GetAllRemoteProjectsResponse", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class GetAllRemoteProjectsResponse { }

    /// <summary>
    /// With IsWrapped true, the body is one element named by WrapperName. Members added later would
    /// need MessageBodyMember attributes with an Order, as the Security contracts use.
    /// </summary>
    [MessageContract(WrapperName = "SyncProjects", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class SyncProjectsRequest { }

    [MessageContract(WrapperName = "SyncProjectsResponse", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class SyncProjectsResponse { }

    [MessageContract(WrapperName = "HasProject", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class HasProjectRequest { }

    [MessageContract(WrapperName = "HasProjectResponse", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class HasProjectResponse { }

    [MessageContract(WrapperName = "CreateProject", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class CreateProjectRequest { }

    [MessageContract(WrapperName = "CreateProjectResponse", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class CreateProjectResponse { }

    [MessageContract(WrapperName = "UpdateProject", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class UpdateProjectRequest { }

    [MessageContract(WrapperName = "UpdateProjectResponse", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class UpdateProjectResponse { }

    [MessageContract(WrapperName = "DeleteProject", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class DeleteProjectRequest { }

    [MessageContract(WrapperName = "DeleteProjectResponse", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class DeleteProjectResponse { }

    [MessageContract(WrapperName = "LookupProjectFromModel", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class LookupProjectFromModelRequest { }

    [MessageContract(WrapperName = "LookupProjectFromModelResponse", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class LookupProjectFromModelResponse { }

    [MessageContract(WrapperName = "GetAllProjectFileFilters", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class GetAllProjectFileFiltersRequest { }

    [MessageContract(WrapperName = "GetAllProjectFileFiltersResponse", WrapperNamespace = "http://www.taskplatform.example/ProjectServices", IsWrapped = true)]
    public class GetAllProjectFileFiltersResponse { }

    /// <summary>
    /// Declares no operation methods of its own. Operations would go through the Channel that
    /// SoapClient provides, the way SecuritySoapClient calls ClaritySignIn.
    /// </summary>
    internal class ProjectServicesSoapClient : Helpers.SoapClient<ProjectServicesSoap>
    {
        /// <summary>
        /// The binding fixes transport and encoding and the address fixes the endpoint. The
        /// constructor only passes both on, so a caller must supply them already configured.
        /// </summary>
        public ProjectServicesSoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }
    }
}
