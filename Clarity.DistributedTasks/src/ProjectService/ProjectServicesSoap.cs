namespace Clarity.DistributedTasks.ProjectService {
    using System.Xml.Serialization;
    using System.ServiceModel;
    using System.CodeDom.Compiler;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.taskplatform.example/ProjectServices", ConfigurationName="ProjectService.ProjectServicesSoap")]
    public interface ProjectServicesSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ProjectServices/GetAllRemoteProjects", ReplyAction="*")]
        Clarity.DistributedTasks.ProjectService.GetAllRemoteProjectsResponse GetAllRemoteProjects(Clarity.DistributedTasks.ProjectService.GetAllRemoteProjectsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ProjectServices/SyncProjects", ReplyAction="*")]
        Clarity.DistributedTasks.ProjectService.SyncProjectsResponse SyncProjects(Clarity.DistributedTasks.ProjectService.SyncProjectsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ProjectServices/HasProject", ReplyAction="*")]
        Clarity.DistributedTasks.ProjectService.HasProjectResponse HasProject(Clarity.DistributedTasks.ProjectService.HasProjectRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ProjectServices/CreateProject", ReplyAction="*")]
        Clarity.DistributedTasks.ProjectService.CreateProjectResponse CreateProject(Clarity.DistributedTasks.ProjectService.CreateProjectRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ProjectServices/UpdateProject", ReplyAction="*")]
        Clarity.DistributedTasks.ProjectService.UpdateProjectResponse UpdateProject(Clarity.DistributedTasks.ProjectService.UpdateProjectRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ProjectServices/DeleteProject", ReplyAction="*")]
        Clarity.DistributedTasks.ProjectService.DeleteProjectResponse DeleteProject(Clarity.DistributedTasks.ProjectService.DeleteProjectRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ProjectServices/LookupProjectFromModel", ReplyAction="*")]
        Clarity.DistributedTasks.ProjectService.LookupProjectFromModelResponse LookupProjectFromModel(Clarity.DistributedTasks.ProjectService.LookupProjectFromModelRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ProjectServices/GetAllProjectFileFilters", ReplyAction="*")]
        Clarity.DistributedTasks.ProjectService.GetAllProjectFileFiltersResponse GetAllProjectFileFilters(Clarity.DistributedTasks.ProjectService.GetAllProjectFileFiltersRequest request);
    }
}
