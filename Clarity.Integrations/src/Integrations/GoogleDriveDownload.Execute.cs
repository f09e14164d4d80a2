/*
 * Runs one Google Drive task. The configured folder is resolved to a base location first, and
 * empty folders are created optionally. The Drive listing and the destination listing both pass
 * through postFilter, and SyncController.DetermineSync compares them. The typed Drive list then
 * goes to simpleDownload or synchFiles. The temporary folder lives for the run and is removed in
 * the finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clarity.FileSync;
using Clarity.FileSync.SyncModels;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Dalrafen.FileSync;
using Telsavia.PluginAPI;

namespace Clarity.Integrations
{
    // The run: the Google Drive folder (looked up from its path or URL) and the destination are compared, then downloaded
    // only or synchronized both ways.
    public partial class GoogleDriveDownload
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

                _oAuthTokenAccess = OAuthFileAccessorTokenAccess.Get(t.Server, t.AddToLog, t.GetClarityProjectId(), "GoogleDrive");
                var api = GoogleDriveAPILegacy.GetGoogleDriveAPILegacy(_oAuthTokenAccess, t.AddToLog);
                // The configured path or URL is overwritten with what InitializeBaseLocation
                // returns, and every later call uses that value, so this must run before folder
                // creation and listing.
                _googleDriveFolder = api.InitializeBaseLocation(_googleDriveFolder, _folderType);
                if (_createSubfolders && _createEmptyFolders)
                    createAllFolders(GoogleDriveAPI.GetGoogleDriveAPI(_oAuthTokenAccess, t.AddToLog), _googleDriveFolder);

                log("Retrieving File(s) from Google Drive", true);
                IList<GoogleDriveFileFolderData> files = api.GetFilesByFolderId(_googleDriveFolder, _includeSubfolders).Where(postFilter).ToList();
                IList<IFileSync> diskFiles = SyncTargetFolder.Files(_projectWiseConnection, _destinationPath, _includeSubfolders).Where(postFilter).ToList();
                log("Determining synchronization of Google Drive/Local files...", false);
                // Cast gives DetermineSync the IFileSync list it takes, while the typed list is
                // kept for the download and sync calls.
                SyncController.DetermineSync(files.Cast<IFileSync>().ToList(), diskFiles);

                if (_synchOption == GoogleDriveSynchOption.DownloadOnly)
                    simpleDownload(t, tmpFolder, api, files);
                else
                    synchFiles(tmpFolder, api, files, diskFiles);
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
    }
}
