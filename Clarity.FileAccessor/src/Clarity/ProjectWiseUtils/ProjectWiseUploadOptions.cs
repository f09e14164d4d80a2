namespace Clarity.ProjectWiseUtils
{
    /// <summary>
    /// What an upload to ProjectWise is told
    /// </summary>
    public static partial class ProjectWiseUploadOptions
    {
        /// <summary>
        /// One file to put in ProjectWise: the local file and the pw:\\server:datasource\folder\file (or connection-relative) document it becomes
        /// </summary>
        public class ClarityUploadParameters
        {
            public ClarityUploadParameters(string uploadFile, string upToProjectWise, bool createSubFolders, bool createZip, bool isVersionedFile = false, string descriptionLogic = "")
            {
                UploadFile = uploadFile;
                UpToProjectWise = upToProjectWise;
                CreateSubFolders = createSubFolders;
                IsVersionedFile = isVersionedFile;
            }

            public string UploadFile { get; }

            public string UpToProjectWise { get; }

            /// <summary>Creates the document's folder when it is missing.</summary>
            public bool CreateSubFolders { get; }

            /// <summary>An existing document gets a new version instead of being replaced.</summary>
            public bool IsVersionedFile { get; }
        }
    }
}
