/*
 * Runs one DropBox task in a fixed order. It loads the settings, checks the target, and connects
 * to ProjectWise only when the destination path is a ProjectWise location. It then fetches token
 * access and the API, and lists and filters both sides with postFilter.
 * SyncController.DetermineSync compares the two lists before the configured option routes them to
 * simpleDownload or synchFiles. The temporary folder is removed in the finally block on success
 * and on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clarity.FileSync;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;

namespace Clarity.Integrations
{
    // The run: the DropBox folder's files and the destination's files are compared, then downloaded only or synchronized both ways.
    public partial class DropBoxDownload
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

                _oAuthTokenAccess = OAuthFileAccessorTokenAccess.Get(t.Server, t.AddToLog, t.GetClarityProjectId(), "DropBox");
                // The API comes from a factory method built on the token access fetched just
                // above, so the OAuth lookup must run first.
                var api = DropBoxApiLegacy.GetDropBoxAPILegacy(_oAuthTokenAccess, t.AddToLog);

                t.AddToLog("Retrieving File(s) from DropBox: " + _dropBoxFolder, true);
                IList<IFileSync> files = api.GetFiles(_dropBoxFolder, _includeSubfolders).Where(postFilter).ToList();
                IList<IFileSync> diskFiles = SyncTargetFolder.Files(_projectWiseConnection, _destinationPath, _includeSubfolders).Where(postFilter).ToList();
                t.AddToLog("Determining synchronization of DropBox/Local files...", false);
                // Runs once, before the mode is chosen, on the same list objects that are then
                // handed to either path.
                SyncController.DetermineSync(files, diskFiles);

                if (_synchOption == DropBoxSynchOption.DownloadOnly)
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
