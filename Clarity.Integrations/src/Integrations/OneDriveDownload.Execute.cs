/*
 * Runs one OneDrive task. The ProjectWise connection follows the configured destination type, and
 * folders are created through the API before listing. Both sides are listed and filtered with the
 * same filter schema, and SyncController.DetermineSync compares them. The configured option then
 * routes them to simpleDownload or synchFiles. The finally block removes the temporary folder
 * whatever happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clarity.FileSync;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;

namespace Clarity.Integrations
{
    // The run: the OneDrive folder's files and the destination's files are compared (folders made first where asked),
    // then downloaded only or synchronized both ways.
    public partial class OneDriveDownload
    {
        public bool Execute(Task t)
        {
            string tmpFolder = "";
            try
            {
                _currentTask = t;
                getTaskConfig();
                if (_destinationType == FileSyncLocationConsts.LocationType.ProjectWise)
                    _projectWiseConnection = SyncTargetFolder.Connect(_projectFileAccessor, _destinationPath, t);
                tmpFolder = TempLocationUtils.CreateTempLocation();

                _oAuthTokenAccess = OAuthFileAccessorTokenAccess.Get(t.Server, t.AddToLog, t.GetClarityProjectId(), "OneDrive");
                var api = new OneDriveApi(_oAuthTokenAccess, OneDriveApi.Office365Type.OneDrive, t.AddToLog);
                // Called with the API and the temporary folder before the listing, so whatever it
                // creates is present when files are retrieved.
                createAllFolders(api, tmpFolder);

                t.AddToLog("Retrieving File(s) from OneDrive: " + _oneDriveFolder, true);
                // Both sides use FileSyncFilter.postFilter with the same _filterSchema, so a file
                // the schema excludes is missing from both lists before they are compared.
                IList<IFileSync> files = api.GetFiles(_oneDriveFolder, _includeSubfolders).Where(f => FileSyncFilter.postFilter(f, _filterSchema)).ToList();
                IList<IFileSync> diskFiles = SyncTargetFolder.Files(_projectWiseConnection, _destinationPath, _includeSubfolders)
                    .Where(f => FileSyncFilter.postFilter(f, _filterSchema)).ToList();
                t.AddToLog("Determining synchronization of OneDrive/Local files...", false);
                SyncController.DetermineSync(files, diskFiles);

                if (_synchOption == OneDriveSynchOption.DownloadOnly)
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
