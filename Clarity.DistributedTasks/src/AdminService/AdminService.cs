using System.Xml.Serialization;

namespace Clarity.DistributedTasks.AdminService
{
    using System;
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System.ServiceModel;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.vendor.example/AdminService")]
    public enum WebUserRole {
        
        Administrator,
        
        ProjectCoordinator,
        
        ChangeRequestEditor,
        
        WebEditor,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.vendor.example/AdminService")]
    public enum ProjectUserRole {
        
        Standard,

        TaskCoordinator,

        Coordinator,
        
        Viewer,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.vendor.example/AdminService", ConfigurationName="AdminService.AdminServiceSoap")]
    internal interface AdminServiceSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetCentralServerManifest", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetCentralServerManifestResponse GetCentralServerManifest(GetCentralServerManifestRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/IsMaster", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool IsMaster();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetMasterServer", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetMasterServer();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetLicenseType", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetLicenseType();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetMinimumClientVersion", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetMinimumClientVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetSetting", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetSettingResponse GetSetting(GetSettingRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetSettings", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetSettingsResponse GetSettings(GetSettingsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetCategorySettings", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetCategorySettingsResponse GetCategorySettings(GetCategorySettingsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetProjectSettings", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetProjectSettingsResponse GetProjectSettings(GetProjectSettingsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetClarityProjectSettings", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetClarityProjectSettingsResponse GetClarityProjectSettings(GetClarityProjectSettingsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetAllUsers", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetAllUsersResponse GetAllUsers(GetAllUsersRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetUserById", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetUserByIdResponse GetUserById(GetUserByIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetAllProjects", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetAllProjectsResponse GetAllProjects(GetAllProjectsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/DoIHaveAccessToProject", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        DoIHaveAccessToProjectResponse DoIHaveAccessToProject(DoIHaveAccessToProjectRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetUserAssignments", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetUserAssignmentsResponse GetUserAssignments(GetUserAssignmentsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetMyProjects", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetMyProjectsResponse GetMyProjects(GetMyProjectsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/GetProjectAssignments", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetProjectAssignmentsResponse GetProjectAssignments(GetProjectAssignmentsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/CreateUser", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        CreateUserResponse CreateUser(CreateUserRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/AddProject", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AddProjectResponse AddProject(AddProjectRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/CreateUserWithId", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        CreateUserWithIdResponse CreateUserWithId(CreateUserWithIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/UpdateUser", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        UpdateUserResponse UpdateUser(UpdateUserRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/SetProjectAssignments", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        SetProjectAssignmentsResponse SetProjectAssignments(SetProjectAssignmentsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/RemoveUser", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        RemoveUserResponse RemoveUser(RemoveUserRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/AdminService/DisableUser", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        DisableUserResponse DisableUser(DisableUserRequest request);
    }
}
