/*
 * Uploads one local file into ProjectWise through a connection's file accessor. A target that is
 * not a full pw:\\ location is resolved under the connection's folder; the folder is created on
 * request, and the file becomes a new document or replaces (or versions) an existing one. Every
 * failure ends as false with the reason logged, the log flag set to true.
 */
using System;
using System.IO;
using Clarity.FileAccessor;
using static Clarity.ProjectWiseUtils.ProjectWiseUploadOptions;

namespace Clarity.ProjectWiseUtils
{
    /// <summary>
    /// Puts local files in ProjectWise through the connection's file accessor
    /// </summary>
    public static class ProjectWiseUploadUtils
    {
        /// <summary>
        /// Uploads the file as a new document, or over the document that is there already; false (with the reason logged) when it fails
        /// </summary>
        public static bool doProjectWiseFileUpload(this ProjectWiseConnection connection, Action<string, bool> log, ClarityUploadParameters p)
        {
            try
            {
                var target = p.UpToProjectWise.Replace('/', '\\');
                // A relative target joins the connection folder; e.g. FullPath pw:\\srv:ds\Docs
                // and "Sub/a.pdf" give pw:\\srv:ds\Docs\Sub\a.pdf.
                if (!ProjectWiseServerUtils.IsProjectWiseTarget(target))
                    target = connection.FullPath.TrimEnd('\\') + "\\" + target.TrimStart('\\');
                var folder = target.Substring(0, target.LastIndexOf('\\'));

                // The create interface is required for both folder creation and upload; the query
                // interface may be missing, which is checked below.
                var create = FileAccessorTypeCast.getFileAccessorAndThrow<IProjectFileAccessorCreate>(connection.fileAccessor);
                var query = FileAccessorTypeCast.getFileAccessor<IProjectFileAccessorQuery>(connection.fileAccessor);
                // A folder that cannot be created throws, so the catch below logs it as a failed
                // upload.
                if (p.CreateSubFolders && !create.CreateFolderPath(folder))
                    throw new ApplicationException("Unable to create the ProjectWise folder " + folder + ": " + connection.fileAccessor.LastErrorMsg);

                // Without a query interface the document is taken as absent and always uploaded as
                // new.
                bool exists = query != null && query.FileExists(target);
                log?.Invoke((exists ? "Updating ProjectWise document " : "Creating ProjectWise document ") + target, false);
                var created = exists ? create.UploadExisting(p.UploadFile, target, p.IsVersionedFile, "") : create.UploadNew(p.UploadFile, target, "");
                if (created == null)
                    log?.Invoke("Unable to upload " + Path.GetFileName(p.UploadFile) + " to ProjectWise: " + connection.fileAccessor.LastErrorMsg, true);
                // Success is judged only by getting a created version back; the failure reason
                // comes from the accessor's last error message.
                return created != null;
            }
            catch (Exception e)
            {
                log?.Invoke("Unable to upload " + Path.GetFileName(p.UploadFile) + " to ProjectWise: " + e.Message, true);
                return false;
            }
        }
    }
}
