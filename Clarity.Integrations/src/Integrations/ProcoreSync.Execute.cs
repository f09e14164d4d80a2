/*
 * Resolves the configured Procore value to a project and a folder. findFolder searches the OAuth
 * user's companies in turn and leaves the API set to the company where the project was found. The
 * folder's files are given paths relative to that folder, then filtered and compared with the
 * destination. The configured option routes them to simpleDownload or synchFiles, and synchFiles
 * also receives the project and the folder object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Clarity.FileAccessor;
using Clarity.FileSync;
using Clarity.FileSync.SyncModels;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;

namespace Clarity.Integrations
{
    // The run: the Procore folder, given as "Project/Folder/..." from the home of the OAuth user's companies or as the
    // folder's URL (.../{projectId}/project/documents?folder_id={id}), is compared with the destination, then downloaded
    // only or synchronized both ways.
    public partial class ProcoreSync
    {
        public bool Execute(Task t)
        {
            string tmpFolder = "";
            try
            {
                _currentTask = t;
                getTaskConfig();
                validateTargetFolder();
                if (ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath))
                    _projectWiseConnection = SyncTargetFolder.Connect(_projectFileAccessor, _destinationPath, t);
                tmpFolder = TempLocationUtils.CreateTempLocation();

                _oAuthTokenAccess = OAuthFileAccessorTokenAccess.Get(t.Server, t.AddToLog, t.GetClarityProjectId(), "Procore");
                // Verbose request logging stays off unless the task sets
                // EnableVerboseLoggingOfRequestApis.
                var api = ProcoreApi.GetProcoreAPI(_oAuthTokenAccess, t.AddToLog, t.GetParameterBool("EnableVerboseLoggingOfRequestApis", false));

                ProcoreProject project;
                _procoreTargetFolderObj = findFolder(api, parseFolder(_procoreFolder, t), out project);
                // name_with_path may be null; it is normalized to forward slashes with none at
                // either end so it can prefix-match each file's path.
                string basePath = (_procoreTargetFolderObj.name_with_path ?? "").Replace('\\', '/').Trim('/');

                t.AddToLog("Retrieving File(s) from Procore: " + project.name + "/" + basePath, true);
                IList<ProcoreFolderFile> files = api.GetFiles(project, _procoreTargetFolderObj, _includeSubfolders, false).ToList();
                foreach (var f in files)
                {
                    string path = (f.fullPath ?? f.name).Replace('\\', '/').Trim('/');
                    // Example: basePath "Drawings/Level 1" and fullPath "Drawings\Level
                    // 1\Arch\A101.pdf" give "Arch/A101.pdf"; a path outside the folder, or any
                    // path when basePath is empty, is kept whole.
                    f.fileRelativePath = new FileSyncRelativeFilePath(basePath.Length > 0 && path.StartsWith(basePath + "/", StringComparison.OrdinalIgnoreCase) ? path.Substring(basePath.Length + 1) : path);
                    f.fileRelativePathCompare = f.fileRelativePath;
                }
                // Filtering comes after the relative paths are set, so postFilter and
                // DetermineSync see paths rooted at the chosen folder.
                files = files.Where(postFilter).ToList();
                IList<IFileSync> diskFiles = SyncTargetFolder.Files(_projectWiseConnection, _destinationPath, _includeSubfolders).Where(postFilter).ToList();
                t.AddToLog("Determining synchronization of Procore/Local files...", false);
                SyncController.DetermineSync(files.Cast<IFileSync>().ToList(), diskFiles);

                if (_synchOption == ProcoreSynchOption.DownloadOnly)
                    simpleDownload(t, tmpFolder, api, files);
                else
                    synchFiles(project, _procoreTargetFolderObj, tmpFolder, api, files, diskFiles);
                return true;
            }
            catch (Exception e)
            {
                return TaskErrors.Fail(t, e);
            }
            finally
            {
                TempLocationUtils.CleanupTemp(tmpFolder);
            }
        }

        private ProcoreSyncFolder findFolder(ProcoreApi api, string folder, out ProcoreProject project)
        {
            // A value starting with http counts as a URL even when the folder type says path.
            bool isUrl = _folderType == ProcoreFolderType.ProcoreFolderURL || folder.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            var parts = folder.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            var projectId = Regex.Match(folder, @"/(\d+)/project/");
            var folderId = Regex.Match(folder, @"folder_id=(\d+)");
            // A URL must contain /{digits}/project/, and a path must have at least one segment for
            // the project name.
            if (isUrl ? !projectId.Success : parts.Length == 0)
                throw new ApplicationException("The Procore Folder must name the project: " + folder);

            project = null;
            // SetCurrentCompany runs before each project lookup and the loop stops at the first
            // match, so the API stays on that company for every later call.
            foreach (var company in api.GetCompanies())
            {
                api.SetCurrentCompany(company.id);
                // Example: "Tower A/Drawings/Level 1" matches the project named "Tower A" ignoring
                // case, and ".../562949/project/documents?folder_id=12345" matches project id
                // 562949.
                project = api.GetProjects(company.id).FirstOrDefault(p => isUrl ? p.id.ToString() == projectId.Groups[1].Value : string.Equals(p.name, parts[0], StringComparison.OrdinalIgnoreCase));
                if (project != null)
                    break;
            }
            if (project == null)
                throw new ApplicationException("The Procore project of " + folder + " is not available to the OAuth user.");

            // A URL with folder_id fetches that folder by id, a URL without it uses an empty path,
            // and a path uses its segments after the project name, here "Drawings/Level 1".
            var found = isUrl
                ? (folderId.Success ? api.GetFolderWithContents(project, long.Parse(folderId.Groups[1].Value)) : api.GetFolderByPath(project, ""))
                : api.GetFolderByPath(project, string.Join("/", parts.Skip(1)));
            if (found == null)
                throw new ApplicationException("Unable to find the Procore folder " + folder + ".");
            return found;
        }
    }
}
