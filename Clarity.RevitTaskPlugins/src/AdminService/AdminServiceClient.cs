namespace Telsavia.RevitTaskPlugins.AdminService
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class AdminServiceClient : System.ServiceModel.ClientBase<IAdminService>, IAdminService
    {

        public AdminServiceClient()
        {
        }

        public AdminServiceClient(string endpointConfigurationName) :
                base(endpointConfigurationName)
        {
        }

        public AdminServiceClient(string endpointConfigurationName, string remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public AdminServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public AdminServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ServerPropertiesResponse IAdminService.ServerProperties(ServerPropertiesRequest request)
        {
            return base.Channel.ServerProperties(request);
        }
        
        public Telsavia.RevitTaskPlugins.AdminService.ServerProperties ServerProperties(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            ServerPropertiesRequest inValue = new ServerPropertiesRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            ServerPropertiesResponse retVal = ((IAdminService)(this)).ServerProperties(inValue);
            adminFault = retVal.adminFault;
            return retVal.ServerPropertiesResult;
        }
        
        /// <summary>
        /// Retrieve Server Properties.
        /// </summary>
        /// <param name="request">The request containing the Session Token and the Executing Server Name.</param>
        /// <returns>Server Properties.</returns>
        public System.Threading.Tasks.Task<ServerPropertiesResponse> ServerPropertiesAsync(ServerPropertiesRequest request)
        {
            return base.Channel.ServerPropertiesAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ContentsResponse IAdminService.Contents(ContentsRequest request)
        {
            return base.Channel.Contents(request);
        }
        
        /// <summary>
        /// Retrieve the contents of a folder.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingServerName">The Name of the Executing Server.</param>
        /// <param name="relativeFolderPath">Relative folder path. Root is an empty string.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>Folder Contents.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.FolderContents Contents(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativeFolderPath, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            ContentsRequest inValue = new ContentsRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            inValue.relativeFolderPath = relativeFolderPath;
            ContentsResponse retVal = ((IAdminService)(this)).Contents(inValue);
            adminFault = retVal.adminFault;
            return retVal.ContentsResult;
        }
        
        /// <summary>
        /// Retrieve the contents of a folder.
        /// </summary>
        /// <param name="request">FolderContents Request.</param>
        /// <returns>ContentsResponse.</returns>
        public System.Threading.Tasks.Task<ContentsResponse> ContentsAsync(ContentsRequest request)
        {
            return base.Channel.ContentsAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        DirectoryDataResponse IAdminService.DirectoryData(DirectoryDataRequest request)
        {
            return base.Channel.DirectoryData(request);
        }
        
        /// <summary>
        /// Get Directory Data.
        /// </summary>
        /// <param name="sessionToken">The Session Token.</param>
        /// <param name="serverName">The name of the server where the directory is requested from.</param>
        /// <param name="relativePath">The relative path of the folder.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>DirectoryData.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.DirectoryData DirectoryData(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string serverName, string relativePath, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            DirectoryDataRequest inValue = new DirectoryDataRequest();
            inValue.sessionToken = sessionToken;
            inValue.serverName = serverName;
            inValue.relativePath = relativePath;
            DirectoryDataResponse retVal = ((IAdminService)(this)).DirectoryData(inValue);
            adminFault = retVal.adminFault;
            return retVal.DirectoryDataResult;
        }
        
        /// <summary>
        /// Get Directory Data.
        /// </summary>
        /// <param name="request">Directory Data Request.</param>
        /// <returns>DirectoryDataResponse.</returns>
        public System.Threading.Tasks.Task<DirectoryDataResponse> DirectoryDataAsync(DirectoryDataRequest request)
        {
            return base.Channel.DirectoryDataAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ModelInfoDataResponse IAdminService.ModelInfoData(ModelInfoDataRequest request)
        {
            return base.Channel.ModelInfoData(request);
        }
        
        /// <summary>
        /// Get Model Info Data.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="relativeModelPath">Relative Model Path.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>ModelInfoData.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.ModelInfoData ModelInfoData(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string relativeModelPath, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            ModelInfoDataRequest inValue = new ModelInfoDataRequest();
            inValue.sessionToken = sessionToken;
            inValue.relativeModelPath = relativeModelPath;
            ModelInfoDataResponse retVal = ((IAdminService)(this)).ModelInfoData(inValue);
            adminFault = retVal.adminFault;
            return retVal.ModelInfoDataResult;
        }
        
        /// <summary>
        /// Get Model Info Data.
        /// </summary>
        /// <param name="request">ModelInfoDataRequest Request.</param>
        /// <returns>ModelInfoDataResponse.</returns>
        public System.Threading.Tasks.Task<ModelInfoDataResponse> ModelInfoDataAsync(ModelInfoDataRequest request)
        {
            return base.Channel.ModelInfoDataAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        NewFolderResponse IAdminService.NewFolder(NewFolderRequest request)
        {
            return base.Channel.NewFolder(request);
        }
        
        /// <summary>
        /// Create New Folder.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingServerName">Executing Server Name.</param>
        /// <param name="relativeFolderPath">Relative Folder Path.</param>
        /// <param name="newFolderName">New Folder Name.</param>
        /// <param name="adminFault">AdminFault.</param>
        /// <returns>New Folder Data.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.NewFolderData NewFolder(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativeFolderPath, string newFolderName, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            NewFolderRequest inValue = new NewFolderRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            inValue.relativeFolderPath = relativeFolderPath;
            inValue.newFolderName = newFolderName;
            NewFolderResponse retVal = ((IAdminService)(this)).NewFolder(inValue);
            adminFault = retVal.adminFault;
            return retVal.NewFolderResult;
        }
        
        /// <summary>
        /// Create New Folder.
        /// </summary>
        /// <param name="request">New Folder Request.</param>
        /// <returns>New Folder Response.</returns>
        public System.Threading.Tasks.Task<NewFolderResponse> NewFolderAsync(NewFolderRequest request)
        {
            return base.Channel.NewFolderAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        DeleteResponse IAdminService.Delete(DeleteRequest request)
        {
            return base.Channel.Delete(request);
        }
        
        /// <summary>
        /// Delete a folder or model.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingServerName">The Name of the Executing Server.</param>
        /// <param name="relativePath">Relative Path of the folder or model.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>Delete Data.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.DeleteData Delete(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativePath, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            DeleteRequest inValue = new DeleteRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            inValue.relativePath = relativePath;
            DeleteResponse retVal = ((IAdminService)(this)).Delete(inValue);
            adminFault = retVal.adminFault;
            return retVal.DeleteResult;
        }
        
        /// <summary>
        /// Delete a folder or model.
        /// </summary>
        /// <param name="request">Delete Request.</param>
        /// <returns>DeleteResponse.</returns>
        public System.Threading.Tasks.Task<DeleteResponse> DeleteAsync(DeleteRequest request)
        {
            return base.Channel.DeleteAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RenameResponse IAdminService.Rename(RenameRequest request)
        {
            return base.Channel.Rename(request);
        }
        
        /// <summary>
        /// Rename a folder or model.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingServerName">Name of the Executing Server.</param>
        /// <param name="relativePath">Relative Path of Folder or model.</param>
        /// <param name="oldName">Old Name of Folder or model.</param>
        /// <param name="newName">New Name of Folder or model.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>Rename Data.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.RenameData Rename(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativePath, string oldName, string newName, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            RenameRequest inValue = new RenameRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            inValue.relativePath = relativePath;
            inValue.oldName = oldName;
            inValue.newName = newName;
            RenameResponse retVal = ((IAdminService)(this)).Rename(inValue);
            adminFault = retVal.adminFault;
            return retVal.RenameResult;
        }
        
        /// <summary>
        /// Rename a folder or model.
        /// </summary>
        /// <param name="request">RenameRequest.</param>
        /// <returns>RenameResponse.</returns>
        public System.Threading.Tasks.Task<RenameResponse> RenameAsync(RenameRequest request)
        {
            return base.Channel.RenameAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PasteResponse IAdminService.Paste(PasteRequest request)
        {
            return base.Channel.Paste(request);
        }
        
        /// <summary>
        /// Paste a folder or model.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingServerName">Name of the Executing Server.</param>
        /// <param name="relativeSourcePath">Relative Path of Folder or model.</param>
        /// <param name="relativeDestinationFolderPath">Relative Destination Folder Path.</param>
        /// <param name="pasteAction">Action Taking When Pasting.</param>
        /// <param name="duplicateOption">Action Taking When Duplicate Found.</param>
        /// <param name="adminFault">AdminFault.</param>
        /// <returns>PasteData.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.PasteData Paste(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativeSourcePath, string relativeDestinationFolderPath, Telsavia.RevitTaskPlugins.AdminService.PasteAction pasteAction, Telsavia.RevitTaskPlugins.AdminService.DuplicateOption duplicateOption, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            PasteRequest inValue = new PasteRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            inValue.relativeSourcePath = relativeSourcePath;
            inValue.relativeDestinationFolderPath = relativeDestinationFolderPath;
            inValue.pasteAction = pasteAction;
            inValue.duplicateOption = duplicateOption;
            PasteResponse retVal = ((IAdminService)(this)).Paste(inValue);
            adminFault = retVal.adminFault;
            return retVal.PasteResult;
        }
        
        /// <summary>
        /// Paste a folder or model.
        /// </summary>
        /// <param name="request">Paste Request.</param>
        /// <returns>PasteResponse.</returns>
        public System.Threading.Tasks.Task<PasteResponse> PasteAsync(PasteRequest request)
        {
            return base.Channel.PasteAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PasteOnDestinationResponse IAdminService.PasteOnDestination(PasteOnDestinationRequest request)
        {
            return base.Channel.PasteOnDestination(request);
        }
        
        /// <summary>
        /// Paste a folder or model On Destination Server.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingDestinationServerName">Executing Destination Server Name.</param>
        /// <param name="sourceServer">Source Server Name.</param>
        /// <param name="relativeSourcePath">Relative Source Path.</param>
        /// <param name="relativeDestinationPath">Relative Destination Path.</param>
        /// <param name="pasteAction">Paste Action.</param>
        /// <param name="pasteEvent">Event that the copy started in.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>PasteData.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.PasteOnDestinationData PasteOnDestination(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingDestinationServerName, string sourceServer, string relativeSourcePath, string relativeDestinationPath, Telsavia.RevitTaskPlugins.AdminService.PasteAction pasteAction, Telsavia.RevitTaskPlugins.AdminService.PasteEvent pasteEvent, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            PasteOnDestinationRequest inValue = new PasteOnDestinationRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingDestinationServerName = executingDestinationServerName;
            inValue.sourceServer = sourceServer;
            inValue.relativeSourcePath = relativeSourcePath;
            inValue.relativeDestinationPath = relativeDestinationPath;
            inValue.pasteAction = pasteAction;
            inValue.pasteEvent = pasteEvent;
            PasteOnDestinationResponse retVal = ((IAdminService)(this)).PasteOnDestination(inValue);
            adminFault = retVal.adminFault;
            return retVal.PasteOnDestinationResult;
        }
        
        /// <summary>
        /// Paste a folder or model On Destination Server.
        /// </summary>
        /// <param name="request">PasteOnDestination Request.</param>
        /// <returns>PasteOnDestinationResponse.</returns>
        public System.Threading.Tasks.Task<PasteOnDestinationResponse> PasteOnDestinationAsync(PasteOnDestinationRequest request)
        {
            return base.Channel.PasteOnDestinationAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PasteOnDestinationCancelResponse IAdminService.PasteOnDestinationCancel(PasteOnDestinationCancelRequest request)
        {
            return base.Channel.PasteOnDestinationCancel(request);
        }
        
        /// <summary>
        /// Cancel a PasteOnDestination.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingDestinationServerName">Executing Destination Server Name.</param>
        /// <param name="sourceServer">Source Server Name.</param>
        /// <param name="relativeSourcePath">Relative Source Path.</param>
        /// <param name="relativeDestinationPath">Relative Destination Path.</param>
        /// <param name="pasteAction">Paste Action.</param>
        /// <param name="pasteEvent">Event that the copy started in.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>PasteData.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.PasteOnDestinationData PasteOnDestinationCancel(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingDestinationServerName, string sourceServer, string relativeSourcePath, string relativeDestinationPath, Telsavia.RevitTaskPlugins.AdminService.PasteAction pasteAction, Telsavia.RevitTaskPlugins.AdminService.PasteEvent pasteEvent, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            PasteOnDestinationCancelRequest inValue = new PasteOnDestinationCancelRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingDestinationServerName = executingDestinationServerName;
            inValue.sourceServer = sourceServer;
            inValue.relativeSourcePath = relativeSourcePath;
            inValue.relativeDestinationPath = relativeDestinationPath;
            inValue.pasteAction = pasteAction;
            inValue.pasteEvent = pasteEvent;
            PasteOnDestinationCancelResponse retVal = ((IAdminService)(this)).PasteOnDestinationCancel(inValue);
            adminFault = retVal.adminFault;
            return retVal.PasteOnDestinationCancelResult;
        }
        
        /// <summary>
        /// Cancel a PasteOnDestination.
        /// </summary>
        /// <param name="request">PasteOnDestination Request.</param>
        /// <returns>PasteOnDestinationResponse.</returns>
        public System.Threading.Tasks.Task<PasteOnDestinationCancelResponse> PasteOnDestinationCancelAsync(PasteOnDestinationCancelRequest request)
        {
            return base.Channel.PasteOnDestinationCancelAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PasteOnSourceResponse IAdminService.PasteOnSource(PasteOnSourceRequest request)
        {
            return base.Channel.PasteOnSource(request);
        }
        
        /// <summary>
        /// Paste a folder or model on the Source Server.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingSourceServerName">Name of the Executing Source Server.</param>
        /// <param name="relativeSourcePath">Relative Source Path.</param>
        /// <param name="destinationServer">Destination Server Name.</param>
        /// <param name="relativeDestinationPath">Relative Destination Path.</param>
        /// <param name="pasteAction">Paste Action.</param>
        /// <param name="pasteEvent">The event value the paste started in.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>Paste Data.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.PasteOnSourceData PasteOnSource(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingSourceServerName, string relativeSourcePath, string destinationServer, string relativeDestinationPath, Telsavia.RevitTaskPlugins.AdminService.PasteAction pasteAction, Telsavia.RevitTaskPlugins.AdminService.PasteEvent pasteEvent, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            PasteOnSourceRequest inValue = new PasteOnSourceRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingSourceServerName = executingSourceServerName;
            inValue.relativeSourcePath = relativeSourcePath;
            inValue.destinationServer = destinationServer;
            inValue.relativeDestinationPath = relativeDestinationPath;
            inValue.pasteAction = pasteAction;
            inValue.pasteEvent = pasteEvent;
            PasteOnSourceResponse retVal = ((IAdminService)(this)).PasteOnSource(inValue);
            adminFault = retVal.adminFault;
            return retVal.PasteOnSourceResult;
        }
        
        /// <summary>
        /// Paste a folder or model on the Source Server.
        /// </summary>
        /// <param name="request">Paste On Source Request.</param>
        /// <returns>Paste On Source Response.</returns>
        public System.Threading.Tasks.Task<PasteOnSourceResponse> PasteOnSourceAsync(PasteOnSourceRequest request)
        {
            return base.Channel.PasteOnSourceAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        LockResponse IAdminService.Lock(LockRequest request)
        {
            return base.Channel.Lock(request);
        }
        
        /// <summary>
        /// Lock a folder or model.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingServerName">Name of the Executing Server.</param>
        /// <param name="relativePath">Relative Path of the folder or model.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>Lock Data.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.LockData Lock(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativePath, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            LockRequest inValue = new LockRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            inValue.relativePath = relativePath;
            LockResponse retVal = ((IAdminService)(this)).Lock(inValue);
            adminFault = retVal.adminFault;
            return retVal.LockResult;
        }
        
        /// <summary>
        /// Lock a folder or model.
        /// </summary>
        /// <param name="request">Lock Request.</param>
        /// <returns>LockResponse.</returns>
        public System.Threading.Tasks.Task<LockResponse> LockAsync(LockRequest request)
        {
            return base.Channel.LockAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UnlockResponse IAdminService.Unlock(UnlockRequest request)
        {
            return base.Channel.Unlock(request);
        }
        
        /// <summary>
        /// Unlock a folder or model.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingServerName">Name of the Executing Server.</param>
        /// <param name="relativePath">Relative Path of the Folder or Model.</param>
        /// <param name="pathMustExist">If true, then return an error if the folder or model does not physically exist.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>Unlock Data.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.UnlockData Unlock(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativePath, bool pathMustExist, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            UnlockRequest inValue = new UnlockRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            inValue.relativePath = relativePath;
            inValue.pathMustExist = pathMustExist;
            UnlockResponse retVal = ((IAdminService)(this)).Unlock(inValue);
            adminFault = retVal.adminFault;
            return retVal.UnlockResult;
        }
        
        /// <summary>
        /// Unlock a folder or model.
        /// </summary>
        /// <param name="request">Unlock Request.</param>
        /// <returns>UnlockResponse.</returns>
        public System.Threading.Tasks.Task<UnlockResponse> UnlockAsync(UnlockRequest request)
        {
            return base.Channel.UnlockAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CancelLockResponse IAdminService.CancelLock(CancelLockRequest request)
        {
            return base.Channel.CancelLock(request);
        }
        
        /// <summary>
        /// Cancel the Lock State of a folder or model.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingServerName">Name of the Executing Server.</param>
        /// <param name="relativePath">Relative Path of the Folder or Model.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>Cancel Lock Data.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.CancelLockData CancelLock(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativePath, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            CancelLockRequest inValue = new CancelLockRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            inValue.relativePath = relativePath;
            CancelLockResponse retVal = ((IAdminService)(this)).CancelLock(inValue);
            adminFault = retVal.adminFault;
            return retVal.CancelLockResult;
        }
        
        /// <summary>
        /// Cancel the Lock State of a folder or model.
        /// </summary>
        /// <param name="request">CancelLock Request.</param>
        /// <returns>CancelLockResponse.</returns>
        public System.Threading.Tasks.Task<CancelLockResponse> CancelLockAsync(CancelLockRequest request)
        {
            return base.Channel.CancelLockAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CurrentLockStateResponse IAdminService.CurrentLockState(CurrentLockStateRequest request)
        {
            return base.Channel.CurrentLockState(request);
        }
        
        /// <summary>
        /// Get Current Lock State.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingServerName">Name of the Executing Server.</param>
        /// <param name="relativePath">Relative Path of the Folder or Model.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>Lock State Data.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.LockStateData CurrentLockState(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativePath, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            CurrentLockStateRequest inValue = new CurrentLockStateRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            inValue.relativePath = relativePath;
            CurrentLockStateResponse retVal = ((IAdminService)(this)).CurrentLockState(inValue);
            adminFault = retVal.adminFault;
            return retVal.CurrentLockStateResult;
        }
        
        /// <summary>
        /// Get Current Lock State.
        /// </summary>
        /// <param name="request">Current Lock State.</param>
        /// <returns>CurrentLockStateResponse.</returns>
        public System.Threading.Tasks.Task<CurrentLockStateResponse> CurrentLockStateAsync(CurrentLockStateRequest request)
        {
            return base.Channel.CurrentLockStateAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        LockedDescendentsResponse IAdminService.LockedDescendents(LockedDescendentsRequest request)
        {
            return base.Channel.LockedDescendents(request);
        }
        
        /// <summary>
        /// Get Locked Descendents for a specific folder.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingServerName">Name of the Executing Server.</param>
        /// <param name="relativeFolderPath">Relative Path of the folder.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>LockedDescendents Data.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.LockedDescendentsData LockedDescendents(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativeFolderPath, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            LockedDescendentsRequest inValue = new LockedDescendentsRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            inValue.relativeFolderPath = relativeFolderPath;
            LockedDescendentsResponse retVal = ((IAdminService)(this)).LockedDescendents(inValue);
            adminFault = retVal.adminFault;
            return retVal.LockedDescendentsResult;
        }
        
        /// <summary>
        /// Get Locked Descendents for a specific folder.
        /// </summary>
        /// <param name="request">Locked Descendents Request.</param>
        /// <returns>LockedDescendentsResponse.</returns>
        public System.Threading.Tasks.Task<LockedDescendentsResponse> LockedDescendentsAsync(LockedDescendentsRequest request)
        {
            return base.Channel.LockedDescendentsAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UnlockDescendentsResponse IAdminService.UnlockDescendents(UnlockDescendentsRequest request)
        {
            return base.Channel.UnlockDescendents(request);
        }
        
        /// <summary>
        /// Unlock Descendents for a particular folder.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingServerName">Name of the Executing Server.</param>
        /// <param name="relativeFolderPath">Relative Path of Folder.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>Unlock Descendents Data.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.UnlockDescendentsData UnlockDescendents(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativeFolderPath, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            UnlockDescendentsRequest inValue = new UnlockDescendentsRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            inValue.relativeFolderPath = relativeFolderPath;
            UnlockDescendentsResponse retVal = ((IAdminService)(this)).UnlockDescendents(inValue);
            adminFault = retVal.adminFault;
            return retVal.UnlockDescendentsResult;
        }
        
        /// <summary>
        /// Unlock Descendents for a particular folder.
        /// </summary>
        /// <param name="request">Unlock Descendents Request.</param>
        /// <returns>UnlockDescendentsResponse.</returns>
        public System.Threading.Tasks.Task<UnlockDescendentsResponse> UnlockDescendentsAsync(UnlockDescendentsRequest request)
        {
            return base.Channel.UnlockDescendentsAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ModelHistoryResponse IAdminService.ModelHistory(ModelHistoryRequest request)
        {
            return base.Channel.ModelHistory(request);
        }
        
        /// <summary>
        /// Get Model History Data.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingServerName">Name of the Executing Server.</param>
        /// <param name="relativeModelPath">Relative Path of Model.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>Model History Data.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.ModelHistoryData ModelHistory(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativeModelPath, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            ModelHistoryRequest inValue = new ModelHistoryRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            inValue.relativeModelPath = relativeModelPath;
            ModelHistoryResponse retVal = ((IAdminService)(this)).ModelHistory(inValue);
            adminFault = retVal.adminFault;
            return retVal.ModelHistoryResult;
        }
        
        /// <summary>
        /// Get Model History Data.
        /// </summary>
        /// <param name="request">Model History Request.</param>
        /// <returns>ModelHistoryResponse.</returns>
        public System.Threading.Tasks.Task<ModelHistoryResponse> ModelHistoryAsync(ModelHistoryRequest request)
        {
            return base.Channel.ModelHistoryAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        SaveAsResponse IAdminService.SaveAs(SaveAsRequest request)
        {
            return base.Channel.SaveAs(request);
        }
        
        /// <summary>
        /// Saves a Model from a temp location to a new location or overwrite an existing model.
        /// </summary>
        /// <param name="sessionToken">Service Session Token.</param>
        /// <param name="executingServerName">Name of the Executing Server.</param>
        /// <param name="modelPath">Model Path.</param>
        /// <param name="relativeModelPath">Relative Model Path.</param>
        /// <param name="isOverride">If overriding model.</param>
        /// <param name="adminFault">Administration Fault.</param>
        /// <returns>Saves a Model from a temp location to a new location or overwrite an existing model.</returns>
        public Telsavia.RevitTaskPlugins.AdminService.SaveAsData SaveAs(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string modelPath, string relativeModelPath, bool isOverride, out Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            SaveAsRequest inValue = new SaveAsRequest();
            inValue.sessionToken = sessionToken;
            inValue.executingServerName = executingServerName;
            inValue.modelPath = modelPath;
            inValue.relativeModelPath = relativeModelPath;
            inValue.isOverride = isOverride;
            SaveAsResponse retVal = ((IAdminService)(this)).SaveAs(inValue);
            adminFault = retVal.adminFault;
            return retVal.SaveAsResult;
        }
        
        /// <summary>
        /// Saves a Model from a temp location to a new location or overwrite an existing model.
        /// </summary>
        /// <param name="request">Save As Request.</param>
        /// <returns>Save As Response.</returns>
        public System.Threading.Tasks.Task<SaveAsResponse> SaveAsAsync(SaveAsRequest request)
        {
            return base.Channel.SaveAsAsync(request);
        }
    }
}
