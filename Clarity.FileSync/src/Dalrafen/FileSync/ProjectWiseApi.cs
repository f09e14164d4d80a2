/*
 * Implements IFileSyncProviderApi over a ProjectWiseConnection, with the connection's BasePath as
 * the root for all operations. Listing files and folders goes through ProjectWiseFileSearch.
 * Creating and deleting use capability interfaces cast from the connection's file accessor, and
 * each helper throws ApplicationException when the accessor lacks that capability. Downloading and
 * uploading throw NotSupportedException, so a caller must not route transfers through this
 * provider. Log messages go to an optional callback given at construction.
 */
using Clarity.FileAccessor;
using Clarity.FileSync.SyncModels;
using Clarity.FileSync;
using Clarity.ProjectWiseUtils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrafen.FileSync
{
    public class ProjectWiseApi : IFileSyncProviderApi
    {
        private readonly ProjectWiseConnection _projectWiseConnection;
        private readonly Action<string, bool> _logFunc;

        /// <summary>
        /// Private, so instances come only from GetProjectWiseApi; log may be null.
        /// </summary>
        private ProjectWiseApi(ProjectWiseConnection projectWiseConnection, Action<string, bool> log = null)
        {
            _projectWiseConnection = projectWiseConnection;
            _logFunc = log;
        }

        internal static ProjectWiseApi GetProjectWiseApi(ProjectWiseConnection projectWiseConnection, Action<string, bool> logF)
        {
            return new ProjectWiseApi(projectWiseConnection, logF);
        }

        /// <summary>
        /// The base path is checked first, so a missing root raises an ApplicationException naming
        /// the path instead of coming back as an empty list. Only Recurse and IncludeMetadata are
        /// taken from the search parameters; the search starts from the connection itself.
        /// </summary>
        public List<IFileSync> GetFiles(IFileSyncSearchParameters searchParameters)
        {
            IProjectFileAccessorQuery query = getPWApiQuery();
            if (!query.FolderExists(_projectWiseConnection.BasePath))
            {
                throw new ApplicationException("Folder: " + _projectWiseConnection.BasePath + " not found in ProjectWise!");
            }

            return ProjectWiseFileSearch.Search(_projectWiseConnection, searchParameters.Recurse, searchParameters.IncludeMetadata).ToList();
        }

        /// <summary>
        /// Folders are listed from the connection's own base through ProjectWiseFileSearch and
        /// copied into a list.
        /// </summary>
        public List<IFolderSync> GetFolders(string folder, bool includeSubfolders)
        {
            return ProjectWiseFileSearch.SearchFolders(_projectWiseConnection, includeSubfolders).ToList();
        }

        public bool DownloadFile(IFileSync file, string targetFilename)
        {
            throw new NotSupportedException();
        }

        public byte[] DownloadFileBytes(IFileSync file)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// relativePath is joined to BasePath with the shared path helper, and the whole path is
        /// handed to the create accessor, whose result is returned.
        /// </summary>
        public bool CheckAndCreateFolder(string fromTopFolder, string relativePath)
        {
            return getPWApiCreate().CreateFolderPath(Clarity.SysUtils.PathExtension.CombinePathWithCatchAndAlternate(_projectWiseConnection.BasePath, relativePath));
        }


        public IFileSync UploadNewFile(string folder, UploadNewFileDetails uploadFileDetails, Clarity.FileAccessor.FileSyncRelativeFilePath toUploadRelativePath)
        {
            throw new NotSupportedException();
        }

        public IFileSync UploadNewVersion(IFileSync originalFile, UploadExistingFileDetails uploadFileDetails)
        {
            throw new NotSupportedException();
        }

        private string UploadNewVersion(string fileId, UploadExistingFileDetails uploadFileDetails)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletes by the file's fullPath and returns the accessor's result; a non-modifiable
        /// accessor throws instead of returning false.
        /// </summary>
        public bool DeleteFile(IFileSync f)
        {
            if (getPWApiModify().DeleteFile(f.fullPath))
            {
                return true;
            }

            return false;
        }

        internal bool DeleteFolder(string folder, string relativePath)
        {
            return false;
        }

        private void log(string msg, bool isProminent)
        {
            // With no callback given, logging does nothing.
            _logFunc?.Invoke(msg, isProminent);
        }

        private IProjectFileAccessor getPWApi()
        {
            return _projectWiseConnection.fileAccessor;
        }

        private IProjectFileAccessorModify getPWApiModify()
        {
            // A null result from the cast is taken to mean the accessor cannot modify.
            IProjectFileAccessorModify apiModify = FileAccessorTypeCast.getFileAccessor<IProjectFileAccessorModify>(_projectWiseConnection.fileAccessor);
            if (apiModify == null)
                throw new ApplicationException("Unable to modify folders or files in ProjectWise!");

            return apiModify;
        }

        private IProjectFileAccessorQuery getPWApiQuery()
        {
            IProjectFileAccessorQuery apiQuery = FileAccessorTypeCast.getFileAccessor<IProjectFileAccessorQuery>(_projectWiseConnection.fileAccessor);
            if (apiQuery == null)
                throw new ApplicationException("Unable to query folders or files in ProjectWise!");

            return apiQuery;
        }

        private IProjectFileAccessorCreate getPWApiCreate()
        {
            // A null result means the accessor cannot create, so folder creation fails with this
            // exception.
            IProjectFileAccessorCreate apiCreate = FileAccessorTypeCast.getFileAccessor<IProjectFileAccessorCreate>(_projectWiseConnection.fileAccessor);
            if (apiCreate == null)
                throw new ApplicationException("Unable to create new folders or files in ProjectWise!");

            return apiCreate;
        }
    }
}
