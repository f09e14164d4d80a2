/*
 * Only Initialize receives the project, folder, server and project id details, so an
 * implementation keeps them as state that the later publish, upload and copy calls rely on.
 * Failures come back as false or an ePublishStatus, and GetErrorMessage supplies the text.
 */
using Clarity.RevitTaskPlugins.BIM360_Helpers;

namespace Telsavia.RevitTaskPlugins
{
    interface IBIM360ProjectUtils
    {
        bool Initialize(BIM360ProjectAndFolderDetails bim360ProjectAndFolderDetails, string server, string clarityProjectId, bool revitModelsOnly = true);
        ePublishStatus PublishAllModels(bool withLinks, bool waitForCompletion, bool force);
        ePublishStatus PublishModel(string modelName, string modelGuid, string modelUrn, bool withLinks, bool waitForCompletion, bool force);
        string GetErrorMessage();
        bool UploadModel(string newPath, string folderPath, string folderId);
        bool CopyModel(string fromUrn, string folderPath, string folderId);
    }

    /// <summary>
    /// Results of a publish; the last value covers a multi-model publish in which only some models
    /// failed.
    /// </summary>
    enum ePublishStatus
    {
        PublishSuccess,
        PublishTimedOut,
        PublishNotNeeded,
        PublishFailure,
        PublishErrorUnknown,
        PublishStatusSomeFailureInMultipleModelPublish
    }
}
