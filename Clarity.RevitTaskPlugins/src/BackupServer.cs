/*
 * Backs up the Revit models under a Revit Server path into one zip file, acting as a task
 * processor inside a Revit session. Execute reads the task parameters, fills placeholders in the
 * server path and takes the host from the RSN address. It then tries to get a sign-in token, lists
 * the project's documents through RevitServerApi, mirrors their folders in a fresh temp folder and
 * copies each model there with Application.CopyModel. Finally it zips the temp folder, moves the
 * zip into the backup folder and prunes older zips that share its name prefix. Initialize must
 * store the Revit application before Execute, and Execute stores the task that every log overload
 * writes to.
 */
using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Clarity.Tasks.Helpers;
using Clarity.PluginAPI.TaskErrorCodes;
using Telsavia.RevitPluginAPI;
using Clarity.DistributedTasks;
using DalviVia;
using Clarity.DistributedTasks.Interfaces;
using Clarity.TaskPlugInUtility;
using Clarity.SysUtils;

namespace Telsavia.RevitTaskPlugins
{
    public class BackupServer : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Set only by Initialize; Execute uses it for the login user fallback, parseName for the
        /// version placeholder, and copyFile for CopyModel.
        /// </summary>
        private Application _app;
        /// <summary>
        /// Assigned at the start of Execute; every log overload dereferences it, so logging only
        /// works once a run has begun.
        /// </summary>
        private Task _task;
        /// <summary>
        /// Holds the "Revit Version" parameter text, which must parse as a number and is passed to
        /// RevitServerIni and the document listing.
        /// </summary>
        private string _revitVersion;
        /// <summary>
        /// A negative value keeps every old backup. It is only overwritten when "# To Keep" parses,
        /// so a later run on the same instance with an unparseable value reuses the previous count.
        /// </summary>
        private int _cleanupLatestCopies = -1;

        public bool CanProcess(string taskType)
        {
            // The comparison is case-insensitive through ToUpper, so "BackupRevitServer" as
            // registered in GetPlugInOptions matches.
            return taskType.ToUpper() == "BACKUPREVITSERVER";
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // Only the type name is checked; the extra data is ignored.
            if (this.CanProcess(t.TypeName) == false)
            {
                return false;
            }

            return true;
        }

        public string GetConfiguration()
        {
            try
            {
                // If the embedded resource is missing, the null stream makes the StreamReader
                // constructor throw, and the catch turns that into a null configuration.
                Stream fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.BackupServer-Config.xml");
                string configurationString = null;
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    configurationString = streamReader.ReadToEnd();
                }

                return configurationString;
            }
            catch
            {
                return null;
            }
        }

        public bool Execute(Task t)
        {
            // The resolver is attached before the try and detached in the outer finally, so it is
            // active only for the length of this run.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            try
            {
                _task = t;

                // Get required input parameters.
                var backupFolder = TaskParameterUtilities.GetTaskParameterValue(t, "Backup Folder", "").Trim().TrimEnd('\\');
                // Trailing backslashes are trimmed so the later separator handling does not
                // produce empty path segments.
                var revitServerPath = TaskParameterUtilities.GetTaskParameterValue(t, "Revit Server Path", "").Trim().TrimEnd('\\');
                // This lookup has no default; a missing or non-numeric value fails TryParse and
                // leaves _cleanupLatestCopies as it was.
                var cleanupParam = TaskParameterUtilities.GetTaskParameterValue(t, "# To Keep");
                int cleanupVal = 0;
                if (int.TryParse(cleanupParam, out cleanupVal))
                {
                    _cleanupLatestCopies = cleanupVal;
                }

                // The check runs after trimming, so a whitespace-only folder is rejected too.
                if (string.IsNullOrEmpty(backupFolder))
                {
                    throw new ApplicationException("Input: You must specify a backup folder!");
                }

                if (string.IsNullOrEmpty(revitServerPath))
                {
                    throw new ApplicationException("Input: You must specify an Revit Server folder.");
                }

                //Get basic parameters
                var revitVersionParam = t.TaskParameters.FirstOrDefault(rv => rv.Name.ToUpper() == "REVIT VERSION");
                // If no "Revit Version" parameter exists, _revitVersion keeps its previous value,
                // and a null value then fails the numeric check further down.
                if (revitVersionParam != null)
                {
                    _revitVersion = revitVersionParam.Value;
                }

                //Normalize the backup folder.
                backupFolder = TaskUtilities.ParseFolder(backupFolder, t);

                log("Backup Folder: " + backupFolder);

                //Parse our path and build a server folder we work with
                //STEP 1: Parse Project folder path all the way back out to our Project name and build a folder for it in the backup folder
                //STEP 2: Pull list of RVT files from ProjectName


                //Now when querying the Revit Server, we need to pull down our
                //backup folder to a temp files folder only, then zip the entire folder
                //and copy back to the backupFolder

                revitServerPath = parseName(t, revitServerPath);
                revitServerPath = revitServerPath.Replace("\\", "/");

                if (revitServerPath.EndsWith("/") == false)
                {
                    revitServerPath += "/";
                }

                if (System.IO.Directory.Exists(backupFolder) == false)
                {
                    log("Backup Folder: " + backupFolder + " does not exist. Creating.");
                    System.IO.Directory.CreateDirectory(backupFolder);
                }

                string tempZipFolder = "";

                try
                {
                    // The tick count in the name gives each run its own temp folder; a failure is
                    // logged and rethrown to the outer handlers.
                    tempZipFolder = Path.GetTempPath().CombineAndCreate("ClarityBackupServer" + DateTime.Now.Ticks.ToString());
                }
                catch (Exception ex)
                {
                    log("Unable to create temp folder! Reason: " + ex.GetType()?.ToString() + ":" + ex.Message);
                    throw;
                }

                log("Reading Revit Server structure...");
                int numErrors = 0;
                int numCopied = 0;


                //Extract host from hostName parameter
                var r = new Regex(@"RSN://([^/]+)/(.*)", RegexOptions.IgnoreCase);

                if (r.IsMatch(revitServerPath) == false)
                {
                    throw new ApplicationException("Bad format for Revit Server Path!");
                }

                string remoteProjectHost = r.Match(revitServerPath).Groups[1].Value;

                if (string.IsNullOrEmpty(remoteProjectHost))
                {
                    throw new ApplicationException("Remote project host is not in the database!");
                }

                double internalServerRevitVersion = 0;
                // The version text must be numeric, for example "2021"; otherwise the run stops
                // with an input error.
                if (double.TryParse(_revitVersion, out internalServerRevitVersion) == false)
                {
                    throw new ApplicationException(string.Format("Remote project version ({0}) is not numeric!", _revitVersion));
                }

                string servertoken = "";
                string signInUser = "";
                try
                {
                    // Failing to sign in does not stop the run. When the returned user name is
                    // empty, the Revit login user is used instead, and the token stays empty.
                    var authResponses = this.getSignInToken(t, remoteProjectHost);
                    servertoken = !string.IsNullOrEmpty(authResponses.Item1) ? authResponses.Item1 : servertoken;
                    signInUser = !string.IsNullOrEmpty(authResponses.Item2) ? authResponses.Item2 : _app.LoginUserId;
                }
                catch (Exception ex)
                {
                    log("Info: not a Clarity Connect Revit Server? or other issue. " + ex?.ToString(), false);
                }

                log("Checking Revit Server ini file...", false);
                try
                {
                using (RevitServerIni revitIni = new RevitServerIni(remoteProjectHost, this._revitVersion))
                {
                    // Three seconds is used whenever the server setting cannot be read or is not
                    // an integer.
                    var requestTimeoutSeconds = 3;
                    try
                    {
                        var tsm = DistributedTasksFactory.GetTaskManager(t.Server, (TaskManagerConsts.TaskServerProcessingTypes.None).ToString(), log);
                        requestTimeoutSeconds = int.Parse(tsm.GetSettingsMgr().LookupServerSetting("Revit Server Data Access Timeout"));
                        log("Retrieved Revit Server Data Access Timeout from Server", false);
                    }
                    catch (Exception ex)
                    {
                        log("Unable to read backup setting from server: " + ex.GetType().Name + ": " + ex.Message);
                    }

                    var revitServerApi = new RevitServerApi(servertoken, signInUser)
                    {
                        EnableVerboseLoggingOfRequestApis = false,
                        RequestTimeout = requestTimeoutSeconds
                    };

                    List<string> usefulServerFiles = new List<string>(); // This is a list of the files on the RS that are either RVT files or that Contain an RVT file
                    // The call fills usefulServerFiles with paths relative to revitServerPath,
                    // which is why they are later combined with both the temp folder and the
                    // server path. A false result aborts the run.
                    if (revitServerApi.GetAllDocumentsInProject(revitServerPath, this._revitVersion, usefulServerFiles, log))
                    {
                        if (usefulServerFiles.Count == 0)
                        {
                            // An empty project counts as success: the run returns true with a
                            // message, and the finally block still deletes the temp folder.
                            t.ErrorMessage = "No Files/Folders found on the Revit Server";
                            log(t.ErrorMessage);
                            return true;
                        }

                        log($"Creating directory structure for {usefulServerFiles.Count} files...");
                        // In the first pass, folder creation failures are only logged. The second
                        // pass skips any file whose folder is still missing and counts it as an
                        // error.
                        foreach (var file in usefulServerFiles)
                        {
                            var fileFolder = Path.Combine(tempZipFolder, Path.GetDirectoryName(file));

                            try
                            {
                                if (System.IO.Directory.Exists(fileFolder) == false)
                                {
                                    System.IO.Directory.CreateDirectory(fileFolder);
                                }

                                if (System.IO.Directory.Exists(fileFolder) == false)
                                {
                                    log("Unable to create directory: " + fileFolder);
                                }
                            }
                            catch (Exception ex)
                            {
                                log("Errors occured reproducing directory " + fileFolder + "Details: " + ex.Message + ".  Continuing...");
                            }
                        }

                        log($"Creating {usefulServerFiles.Count} files...");

                        int i = 0;
                        foreach (string file in usefulServerFiles)
                        {
                            var fileFolder = Path.Combine(tempZipFolder, Path.GetDirectoryName(file));
                            if (System.IO.Directory.Exists(fileFolder) == false)
                            {

                                log("Directory " + fileFolder + " doesn't exist, skipping file " + file);

                                numErrors++;
                                continue;
                            }

                            // The counter only advances for files whose folder exists, so skipped
                            // files do not move the progress number.
                            log("Processing " + (++i).ToString() + "/" + usefulServerFiles.Count.ToString() + ": " + Path.GetFileName(file));

                            //Ensure right format.
                            var fileToCopy = string.Format("{0}/{1}", revitServerPath, file);
                            fileToCopy = fileToCopy.Replace("\\", "/");
                            try
                            {
                                // copyFile returns the expected local path even when nothing was
                                // copied, so this existence check turns a silent skip into a
                                // counted error.
                                var localFile = copyFile(t, fileToCopy, fileFolder);

                                if (File.Exists(localFile) == false)
                                {
                                    throw new ClarityException("The file was not actually downloaded: " + localFile,
                                                                ClarityErrorCode.UnspecifiedWarning);
                                }

                                numCopied++;
                            }
                            catch (Exception ex)
                            {
                                numErrors++;
                                log("Errors occured copying file " + fileToCopy + ".  Exception: " + ex.Message + " Continuing...");
                            }
                        }

                    }
                    else
                    {
                        t.ErrorMessage = "Errors occurred accessing the Remote Revit Server via the API.  Check your network and Revit Server " + this._revitVersion + " on " + remoteProjectHost;

                        // Returning here still runs the inner finally, which removes the temp
                        // folder.
                        return false;
                    }

                    //BUILD ZIP FILE
                    log("Creating zip backup");
                    var zipUtility = new ZipTask(log, false);
                    // The zip is written into the temp folder itself and must be moved out before
                    // the temp folder is deleted below, or the backup would be lost.
                    string backupZipName = zipUtility.CreateZip(tempZipFolder, tempZipFolder, t, true);

                    string finalBackupZip = Path.Combine(backupFolder, Path.GetFileName(backupZipName));
                    File.Move(backupZipName, finalBackupZip);

                    t.OutputFiles.Add(finalBackupZip);

                    log("Cleaning up Temp folder", false);
                    this.cleanupFolder(tempZipFolder);

                    log("Cleaning up standard backup location");
                    // The zip name must contain "-Backup-" for the prefix lookup. If it does not,
                    // the ApplicationException makes Execute report failure even though the zip
                    // was already saved.
                    this.removeAllButLatestBackups(backupFolder, finalBackupZip, this._cleanupLatestCopies);
                    log("Summary: " + numCopied.ToString() + " file(s) successfully backed up. " + numErrors.ToString() + " file(s) with errors.");
                }
                }
                finally
                {
                    // This catches early returns and exceptions; on the normal path the folder was
                    // already removed above.
                    if (System.IO.Directory.Exists(tempZipFolder))
                    {
                        this.cleanupFolder(tempZipFolder);
                    }
                }
                // Failures do not change the result. For example, 5 copied and 2 failed returns
                // true with this message set, while 0 copied returns false.
                if (numErrors > 0)
                {
                    t.ErrorMessage = "There were " + numErrors.ToString() + " file(s) that failed to backup. See logs.";
                }

                return (numCopied > 0);

            }
            catch (ApplicationException ae)
            {
                t.ErrorMessage = ae.Message;
                log(t.ErrorMessage);
                return false;
            }
            catch (Exception ex)
            {
                t.ErrorMessage = "Unexpected Error: " + ex.GetType().Name + ": " + ex.Message + " (more information in journal/logs).";
                log(t.ErrorMessage);
                log(ex.StackTrace);
                return false;
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            }
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // The registered type name is the one CanProcess accepts, and the configuration comes
            // from the embedded XML read by GetConfiguration.
            plugIn.Set(new string[] { "BackupRevitServer" },
            this.GetConfiguration(),
            "SERVER",
            "This task will save all the Revit Server models into a backup zip file.",
            "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FManagement_Tasks%2FBackup_Revit_Server.htm",
            true, // supports Dev Java script
            "",
            "",
            "REVIT",
            "Management",
            "Backup Revit Server",
            false,    // don't display MacJAM field for this task
            "");
        }

        #region IRevitPlugin Members

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            // Kept for later runs; Execute needs it for copies and the user name fallback.
            _app = doc.Application;
        }

        private Tuple<string, string> getSignInToken(Task t, string host)
        {
            string serverAuthToken = "";
            string signInUser = "";
            try
            {
                // The task server's own host entry supplies the user name. The Revit Server host's
                // entry, if any, is used to sign in. With no entry for the task server, both
                // values come back empty; with no entry for the host, only the user name is
                // returned.
                var configuration = TaskConfiguration.Read();

                if (configuration == null)
                {
                    throw new SystemException("The Task Configuration could not be found?");
                }

                HostConfig myConfig = configuration.HostConfigs.FirstOrDefault(h => h.IsSameMachine(t.Server, true));
                if (myConfig == null)
                {
                    return new Tuple<string, string>(serverAuthToken, signInUser);
                }

                signInUser = myConfig.UserName;

                HostConfig tsConfig = configuration.HostConfigs.FirstOrDefault(h => h.IsSameMachine(host, true));

                if (tsConfig != null)
                {
                    log("Need to setup a sign in token, in case this has Clarity Security...");

                    var securityMgr = DistributedTasksFactory.GetSecurityManager(host, tsConfig.Secure, TaskManagerConsts.TaskServerProcessingTypes.None);
                    // FIPS mode is switched globally from the server's manifest before SignIn
                    // runs, so the sign-in uses the matching encryption mode.
                    bool fips = securityMgr.SetupFIPSFromServerManifest(host, myConfig.UserName, tsConfig.Secure);
                    EncryptionHelper.SetForceFIPS(fips);
                    serverAuthToken = securityMgr.SignIn(tsConfig, fips);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and whatever values were already set are returned, so a
                // known user name survives a failed sign-in.
                log("Unable to get signin token from server: " + host + ": " + ex.Message);
            }

            return new Tuple<string, string>(serverAuthToken, signInUser);
        }

        private string parseName(Task t, string folder)
        {
            // With no project attached, no placeholder is replaced, not even [RevitVersion].
            if (t.Project == null)
            {
                return folder;
            }

            folder = TextReplace.ReplaceKeyword(folder, "[Project]", t.Project);

            folder = TextReplace.ReplaceKeyword(folder, "[ProjectFolder]", t.AbsoluteTarget);

            if (_app != null)
            {
                // This uses the running Revit application's version number, not the "Revit
                // Version" task parameter.
                folder = TextReplace.ReplaceKeyword(folder, "[RevitVersion]", _app.VersionNumber);
            }

            return folder;
        }

        private void removeAllButLatestBackups(string folder, string latest, int numToKeep)
        {
            // negative means "keep all"
            if (numToKeep < 0)
            {
                return;
            }

            log("Removing all but the latest " + numToKeep.ToString() + " backups in " + folder);
            // Only zips sharing the new zip's "[name]-Backup-" prefix are considered, so backups
            // of other projects in the same folder are left alone.
            var prefix = getBackupPrefix(latest);
            var files = Directory.GetFiles(folder, prefix + "*.zip");

            if (files == null || files.Length == 0)
            {
                return;
            }

            // The count includes the zip just created. For example, 3 files with 2 to keep
            // proceeds to pruning, while 2 files with 2 to keep stops here.
            if (files.Length <= numToKeep)
            {
                log("Found " + files.Length + " existing files. No cleanup.");
                return;
            }
            List<Tuple<DateTime, string>> dateBackups = new List<Tuple<DateTime, string>>();

            // Group 1 takes eight date digits and group 2 takes four time digits after the dot.
            var timeRegex = new Regex(@".+-Backup-([0-9]{8})\.([0-9]{4})", RegexOptions.IgnoreCase);

            foreach (var file in files)
            {
                string name = Path.GetFileName(file);
                var m = timeRegex.Match(name);

                // Files without the date pattern are skipped, so they are never deleted.
                if (m == null || m.Success == false)
                {
                    log("Unable to find date pattern in file: " + name);
                    continue;
                }
                var d = m.Groups[1].Value;
                var t = m.Groups[2].Value;

                // A yyyyMMdd date and an HHmm time are rebuilt as "yyyy-MM-ddTHH:mm" so
                // DateTime.Parse can read them.
                var isoDate = d.Substring(0, 4) + "-" + d.Substring(4, 2) + "-" + d.Substring(6, 2) + "T" + t.Substring(0, 2) + ":" + t.Substring(2, 2);


                try
                {
                    // Digits that form no real date, such as month 13, throw here; that file is
                    // skipped and kept.
                    var convertedDate = DateTime.Parse(isoDate);
                    dateBackups.Add(new Tuple<DateTime, string>(convertedDate, file));
                }
                catch (Exception ex)
                {
                    log("Unable to convert backup time: " + isoDate + " to a valid date. Skipping", false, ex);
                    continue;
                }

            }

            // The list is sorted newest first, so the loop keeps the first numToKeep entries. With
            // 2 to keep and 5 dated files, the third to fifth are deleted.
            dateBackups = dateBackups.OrderByDescending(b => b.Item1).ToList();

            int i = 0;
            int removedFiles = 0;

            // we should never not have a match (we've already checked for files.Length), but just in case let's not delete the latest...
            foreach (var backupTuple in dateBackups)
            {
                i++;
                if (i <= numToKeep)
                {
                    continue;
                }

                // sanity check
                if (backupTuple.Item2.ToUpper().Contains(latest.ToUpper()))
                {
                    log("Weird issue: we're trying to delete the latest. Don't do it!");
                    continue;
                }

                log("Cleaning up: Removing backup: " + backupTuple.Item2);
                // A delete failure is not caught here and propagates to Execute, which then
                // reports failure after the zip has been saved.
                File.Delete(backupTuple.Item2);
                removedFiles++;
            }

            log("Cleaned up: " + removedFiles.ToString() + " old backup files.");
        }

        // A pattern for backup prefixes:
        // [projectname]-Backup-20180501.1300
        // So, we want to identify the [projectname]-Backup- portion
        private string getBackupPrefix(string latest)
        {
            // Uses the first "-Backup-" in the file name, matched case-sensitively; a name without
            // it throws, which Execute reports as an input error.
            var name = Path.GetFileName(latest);
            var prefixValue = "-Backup-";
            var pIdx = name.IndexOf(prefixValue);

            if (pIdx < 0)
            {
                throw new ApplicationException("Unable to identify backup file pattern to clean up old files");
            }

            return name.Substring(0, pIdx) + prefixValue;
        }

        private void cleanupFolder(string folder)
        {
            try
            {
                // Recursive delete; failures are logged with the exception rather than thrown, so
                // cleanup never ends a run.
                System.IO.Directory.Delete(folder, true);
            }
            catch (Exception ex)
            {
                log("Unable to cleanup folder: " + folder, false, ex);
            }
        }

        private string copyFile(Task t, string file, string folder)
        {
            var fileName = Path.GetFileName(file);

            // The copy keeps the server file name inside the mirrored folder built by Execute.
            var local = Path.Combine(folder, fileName);

            // The prefix test is case-insensitive. A path without it is only logged, and the
            // unchanged local path is returned without a file behind it.
            if (file.ToUpper().StartsWith("RSN:"))
            {

                log("Downloading Local File from Server: " + t.Server + " Location: " + file, false);

                ModelPath mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(file);
                // The third argument lets CopyModel overwrite an existing local file.
                _app.CopyModel(mp,
                                   local,
                                   true);

                log("Download complete for file " + file, false);
            }
            else
            {
                log("Not a valid RSN path for file: " + file);
            }

            return local;
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            //Need for *1.11 and below (when we can desupport)
            if ((args.Name.ToUpper().Contains("RESTSHARP")
                || (args.Name.ToUpper().Contains("NEWTON")))) // This is for TaskServer which adds the TaskPlugIns folder to the DLL folder, but Revit servers don't
            {
                // Only RestSharp and Newtonsoft requests are handled, by looking beside this
                // plugin's own assembly; any other request returns null and normal resolution
                // continues.
                var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // The simple name is the text before the first comma of the full name, so
                // "RestSharp, Version=..." becomes "RestSharp.dll" in the plugin folder.
                string dll = args.Name.Substring(0, args.Name.IndexOf(','));
                dll = Path.Combine(location, dll + ".dll");

                if (File.Exists(dll))
                {
                    return Assembly.LoadFrom(dll);
                }
            }
            return null;
        }

        private void log(string msg)
        {
            // Every message logged through this overload is published.
            _task.AddToLog(msg, true);
        }

        private void log(string msg, bool publish)
        {
            if (publish)
            {
                _task.AddToLog(msg, true);
            }
            else
            {
                _task.AddToLog(msg, false);
            }
        }

        /// <summary>
        /// With an exception, the message goes to the task logger's exception log and the publish
        /// flag is ignored. A two-argument call such as log(msg, false) binds to the overload
        /// above, not this one.
        /// </summary>
        private void log(string msg, bool publish, Exception ex = null)
        {
            if (ex != null)
            {
                _task.TaskLogger.LogException(msg, ex);
            }
            else
            {
                this.log(msg, publish);
            }
        }

        #endregion

        public OpeningOptions GetOpenOptions(Task t)
        {
            // The default Revit opening options are returned for every task.
            return OpeningOptions.DefaultOpeningOptions();
        }
    }
}
