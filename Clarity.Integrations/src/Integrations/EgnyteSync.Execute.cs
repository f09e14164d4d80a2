/*
 * Runs one Egnyte task. It differs from the path-based integrations in three ways: there is no
 * target folder check, the ProjectWise connection follows the configured destination type, and
 * folders are created before anything is listed. The source and destination listings use separate
 * filters, filterSourceFile and filterDestinationFile, before SyncController.DetermineSync
 * compares them. The configured option then routes them to simpleDownload or synchFiles. The
 * temporary folder is always cleaned up in the finally block.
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
    // The run: the Egnyte folder's files and the destination's files are compared (folders made first where asked),
    // then downloaded only or synchronized both ways.
    partial class EgnyteSync
    {
        public bool Execute(Task t)
        {
            string tmpFolder = "";
            try
            {
                _currentTask = t;
                getTaskConfig();
                // The connection follows the configured destination type rather than the shape of
                // the path, and SyncTargetFolder.Files uses the ProjectWise search only when this
                // connection is non-null.
                if (_destinationType == FileSyncLocationConsts.LocationType.ProjectWise)
                    _projectWiseConnection = SyncTargetFolder.Connect(_projectFileAccessor, _destinationPath, t);
                tmpFolder = TempLocationUtils.CreateTempLocation();

                _oAuthTokenAccess = OAuthFileAccessorTokenAccess.Get(t.Server, t.AddToLog, t.GetClarityProjectId(), "Egnyte");
                var api = EgnyteApiLegacy.GetEgnyteApiLegacy(_oAuthTokenAccess, t.AddToLog);
                // Runs after the temporary folder exists and before the listing, so the retrieval
                // that follows already sees whatever it creates.
                createAllFolders(api, tmpFolder);

                t.AddToLog("Retrieving File(s) from Egnyte: " + _egnyteFolder, true);
                List<IFileSync> files = api.GetFiles(_egnyteFolder, _includeSubfolders).Where(filterSourceFile).ToList();
                IList<IFileSync> diskFiles = SyncTargetFolder.Files(_projectWiseConnection, _destinationPath, _includeSubfolders).Where(filterDestinationFile).ToList();
                t.AddToLog("Determining synchronization of Egnyte/Local files...", false);
                SyncController.DetermineSync(files, diskFiles);

                if (_synchOption == FileSyncLocationConsts.SynchOption.DownloadOnly)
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
