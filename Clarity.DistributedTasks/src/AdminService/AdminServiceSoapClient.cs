/*
 * Client-side SOAP contract of the central server's admin service. It holds data types written by
 * XmlSerializer, one wrapped request and response message per operation, and a client whose
 * methods build the request, send it through Channel and return the response's single result
 * member. Each of the six requests the client sends carries a ClarityServiceHeader as a SOAP
 * header, so user, machine and token travel outside the body. Element names and namespaces on the
 * wire come from the attribute values and member names, so renaming a member or changing a
 * namespace changes the XML the service receives.
 */
namespace Clarity.DistributedTasks.AdminService
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Xml.Serialization;

    /// <summary>
    /// Written as one header element whose children UserName, MachineName and Token follow
    /// declaration order; a null property is left out of the XML.
    /// </summary>
    [XmlType(Namespace = "http://www.vendor.example/AdminService")]
    public class ClarityServiceHeader
    {
        public string UserName { get; set; }
        public string MachineName { get; set; }
        public string Token { get; set; }
    }

    /// <summary>
    /// Returned by GetCentralServerManifest; its two strings are read from the response body under
    /// the admin namespace.
    /// </summary>
    [XmlType(Namespace = "http://www.vendor.example/AdminService")]
    public class CentralServerManifest
    {
        public string ServerName { get; set; }
        public string LicenseType { get; set; }
    }

    /// <summary>
    /// One name and value pair; GetCategorySettings and GetClarityProjectSettings return arrays of
    /// these.
    /// </summary>
    [XmlType(Namespace = "http://www.vendor.example/AdminService")]
    public class WebSystemSetting
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// An Id and Name pair, returned in an array by GetAllProjects.
    /// </summary>
    [XmlType(Namespace = "http://www.vendor.example/AdminService")]
    public class WebProject
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// This request has no body members, so it is an empty GetCentralServerManifest wrapper plus
    /// the header.
    /// </summary>
    [MessageContract(WrapperName = "GetCentralServerManifest", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetCentralServerManifestRequest
    {
        /// <summary>
        /// MessageHeader puts this object in the SOAP envelope's header instead of inside the
        /// wrapper element; the same member appears on every request the client sends.
        /// </summary>
        [MessageHeader(Namespace = "http://www.vendor.example/AdminService")]
        public ClarityServiceHeader ClarityServiceHeader;
    }

    [MessageContract(WrapperName = "GetCentralServerManifestResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetCentralServerManifestResponse
    {
        /// <summary>
        /// The single body member is read from a GetCentralServerManifestResult element inside the
        /// response wrapper.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.vendor.example/AdminService", Order = 0)]
        public CentralServerManifest GetCentralServerManifestResult;
    }

    /// <summary>
    /// The body holds one name element, and the reply carries one string.
    /// </summary>
    [MessageContract(WrapperName = "GetSetting", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetSettingRequest
    {
        [MessageHeader(Namespace = "http://www.vendor.example/AdminService")]
        public ClarityServiceHeader ClarityServiceHeader;

        /// <summary>
        /// The field name becomes the element name in the body, so renaming name to Name would send
        /// a different element.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.vendor.example/AdminService", Order = 0)]
        public string name;
    }

    [MessageContract(WrapperName = "GetSettingResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetSettingResponse
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/AdminService", Order = 0)]
        public string GetSettingResult;
    }

    /// <summary>
    /// Same shape as GetSetting's request, but its one body member is called category.
    /// </summary>
    [MessageContract(WrapperName = "GetCategorySettings", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetCategorySettingsRequest
    {
        [MessageHeader(Namespace = "http://www.vendor.example/AdminService")]
        public ClarityServiceHeader ClarityServiceHeader;

        /// <summary>
        /// The single body element; the reply is an array of WebSystemSetting rather than one
        /// string as with GetSetting.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.vendor.example/AdminService", Order = 0)]
        public string category;
    }

    [MessageContract(WrapperName = "GetCategorySettingsResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetCategorySettingsResponse
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/AdminService", Order = 0)]
        public WebSystemSetting[] GetCategorySettingsResult;
    }

    /// <summary>
    /// The only request with more than one body member; each member carries its own Order.
    /// </summary>
    [MessageContract(WrapperName = "GetProjectSettings", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetProjectSettingsRequest
    {
        [MessageHeader(Namespace = "http://www.vendor.example/AdminService")]
        public ClarityServiceHeader ClarityServiceHeader;

        /// <summary>
        /// Order fixes the body sequence projectId, category, names; changing an Order value
        /// reorders the XML the service reads.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.vendor.example/AdminService", Order = 0)]
        public string projectId;

        [MessageBodyMember(Namespace = "http://www.vendor.example/AdminService", Order = 1)]
        public string category;

        [MessageBodyMember(Namespace = "http://www.vendor.example/AdminService", Order = 2)]
        public string[] names;
    }

    [MessageContract(WrapperName = "GetProjectSettingsResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetProjectSettingsResponse
    {
        /// <summary>
        /// The result is a plain string array, unlike the name and value pairs of the other setting
        /// calls.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.vendor.example/AdminService", Order = 0)]
        public string[] GetProjectSettingsResult;
    }

    /// <summary>
    /// Header plus a single projectId body element.
    /// </summary>
    [MessageContract(WrapperName = "GetClarityProjectSettings", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetClarityProjectSettingsRequest
    {
        [MessageHeader(Namespace = "http://www.vendor.example/AdminService")]
        public ClarityServiceHeader ClarityServiceHeader;

        /// <summary>
        /// Only projectId is sent; unlike GetProjectSettings, there is no category or names list.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.vendor.example/AdminService", Order = 0)]
        public string projectId;
    }

    /// <summary>
    /// Returns the same WebSystemSetting array shape as GetCategorySettings.
    /// </summary>
    [MessageContract(WrapperName = "GetClarityProjectSettingsResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetClarityProjectSettingsResponse
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/AdminService", Order = 0)]
        public WebSystemSetting[] GetClarityProjectSettingsResult;
    }

    [MessageContract(WrapperName = "GetAllProjects", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetAllProjectsRequest
    {
        /// <summary>
        /// Like GetCentralServerManifest, this request sends only the header.
        /// </summary>
        [MessageHeader(Namespace = "http://www.vendor.example/AdminService")]
        public ClarityServiceHeader ClarityServiceHeader;
    }

    [MessageContract(WrapperName = "GetAllProjectsResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetAllProjectsResponse
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/AdminService", Order = 0)]
        public WebProject[] GetAllProjectsResult;
    }

    // Operations of the contract that no caller uses: their messages carry nothing yet.
    [MessageContract(WrapperName = "GetSettings", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetSettingsRequest { }

    /// <summary>
    /// With IsWrapped set and no members, the body is only the empty GetSettingsResponse wrapper.
    /// </summary>
    [MessageContract(WrapperName = "GetSettingsResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetSettingsResponse { }

    /// <summary>
    /// This request has no ClarityServiceHeader member, so it would reach the service with no
    /// header at all.
    /// </summary>
    [MessageContract(WrapperName = "GetAllUsers", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetAllUsersRequest { }

    [MessageContract(WrapperName = "GetAllUsersResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetAllUsersResponse { }

    [MessageContract(WrapperName = "GetUserById", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetUserByIdRequest { }

    [MessageContract(WrapperName = "GetUserByIdResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetUserByIdResponse { }

    [MessageContract(WrapperName = "DoIHaveAccessToProject", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class DoIHaveAccessToProjectRequest { }

    [MessageContract(WrapperName = "DoIHaveAccessToProjectResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class DoIHaveAccessToProjectResponse { }

    /// <summary>
    /// Request and reply wrappers follow one pattern: the operation name, then the same name ending
    /// in Response.
    /// </summary>
    [MessageContract(WrapperName = "GetUserAssignments", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetUserAssignmentsRequest { }

    [MessageContract(WrapperName = "GetUserAssignmentsResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetUserAssignmentsResponse { }

    [MessageContract(WrapperName = "GetMyProjects", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetMyProjectsRequest { }

    [MessageContract(WrapperName = "GetMyProjectsResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetMyProjectsResponse { }

    [MessageContract(WrapperName = "GetProjectAssignments", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetProjectAssignmentsRequest { }

    [MessageContract(WrapperName = "GetProjectAssignmentsResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class GetProjectAssignmentsResponse { }

    [MessageContract(WrapperName = "CreateUser", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class CreateUserRequest { }

    [MessageContract(WrapperName = "CreateUserResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class CreateUserResponse { }

    [MessageContract(WrapperName = "AddProject", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class AddProjectRequest { }

    [MessageContract(WrapperName = "AddProjectResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class AddProjectResponse { }

    [MessageContract(WrapperName = "CreateUserWithId", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class CreateUserWithIdRequest { }

    [MessageContract(WrapperName = "CreateUserWithIdResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class CreateUserWithIdResponse { }

    [MessageContract(WrapperName = "UpdateUser", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class UpdateUserRequest { }

    [MessageContract(WrapperName = "UpdateUserResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class UpdateUserResponse { }

    [MessageContract(WrapperName = "SetProjectAssignments", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class SetProjectAssignmentsRequest { }

    [MessageContract(WrapperName = "SetProjectAssignmentsResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class SetProjectAssignmentsResponse { }

    [MessageContract(WrapperName = "RemoveUser", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class RemoveUserRequest { }

    [MessageContract(WrapperName = "RemoveUserResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class RemoveUserResponse { }

    [MessageContract(WrapperName = "DisableUser", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class DisableUserRequest { }

    /// <summary>
    /// A member added to one of these messages is sent only if it carries a MessageBodyMember or
    /// MessageHeader attribute; unattributed members are not serialized.
    /// </summary>
    [MessageContract(WrapperName = "DisableUserResponse", WrapperNamespace = "http://www.vendor.example/AdminService", IsWrapped = true)]
    public class DisableUserResponse { }

    /// <summary>
    /// Internal, so only code in this assembly can create it. It has client methods for six
    /// operations, and the empty message types have none here.
    /// </summary>
    internal class AdminServiceSoapClient : Helpers.SoapClient<AdminServiceSoap>
    {
        /// <summary>
        /// binding and remoteAddress are passed to the SoapClient base unchanged.
        /// </summary>
        public AdminServiceSoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Wraps the header in the request, sends it and unwraps the result. Nothing is caught
        /// here, so faults from the call reach the caller.
        /// </summary>
        public CentralServerManifest GetCentralServerManifest(ClarityServiceHeader ClarityServiceHeader)
        {
            return Channel.GetCentralServerManifest(new GetCentralServerManifestRequest { ClarityServiceHeader = ClarityServiceHeader }).GetCentralServerManifestResult;
        }

        public string GetSetting(ClarityServiceHeader ClarityServiceHeader, string name)
        {
            return Channel.GetSetting(new GetSettingRequest { ClarityServiceHeader = ClarityServiceHeader, name = name }).GetSettingResult;
        }

        public WebSystemSetting[] GetCategorySettings(ClarityServiceHeader ClarityServiceHeader, string category)
        {
            // category goes into the request, and the WebSystemSetting array from the reply is
            // returned as is.
            return Channel.GetCategorySettings(new GetCategorySettingsRequest { ClarityServiceHeader = ClarityServiceHeader, category = category }).GetCategorySettingsResult;
        }

        public string[] GetProjectSettings(ClarityServiceHeader ClarityServiceHeader, string projectId, string category, string[] names)
        {
            // Copies the four arguments into the request's fields one to one, so the argument
            // order matches the body Order 0 to 2.
            return Channel.GetProjectSettings(new GetProjectSettingsRequest { ClarityServiceHeader = ClarityServiceHeader, projectId = projectId, category = category, names = names }).GetProjectSettingsResult;
        }

        public WebSystemSetting[] GetClarityProjectSettings(ClarityServiceHeader ClarityServiceHeader, string projectId)
        {
            // Same pattern, with projectId as the single body argument.
            return Channel.GetClarityProjectSettings(new GetClarityProjectSettingsRequest { ClarityServiceHeader = ClarityServiceHeader, projectId = projectId }).GetClarityProjectSettingsResult;
        }

        public WebProject[] GetAllProjects(ClarityServiceHeader ClarityServiceHeader)
        {
            // Returns the GetAllProjectsResult array as received, without filtering.
            return Channel.GetAllProjects(new GetAllProjectsRequest { ClarityServiceHeader = ClarityServiceHeader }).GetAllProjectsResult;
        }
    }
}
