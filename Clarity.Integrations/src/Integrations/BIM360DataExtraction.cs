/*
 * Runs the BIM 360 data extraction task. Execute picks the project or default OAuth token,
 * resolves the destination folder and account id, and filters the requested service groups. It
 * then creates a one-time extraction request through BIM360DataExtractionAPI, waits for the job it
 * produces and polls that job until it completes. Next it downloads the expected zip and
 * optionally extracts it under the destination folder. Failures are caught in Execute and turned
 * into an error message, number and type on the task with a false return. _currentTask and
 * _oAuthTokenAccess are set at the start of Execute and read by getAccountId and
 * findJobsForRequest, so those helpers depend on Execute running first.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SkyScraperApiProxy;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;

namespace Clarity.Integrations
{
    public class BIM360DataExtraction : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Artifact folder supplied by Initialize and passed to TaskUtilities.ParseFolder when
        /// resolving the destination path.
        /// </summary>
        string _artifactPath;
        Task _currentTask = null;
        OAuth.ITokenDataAccess _oAuthTokenAccess;

        #region ITaskProcessor

        public bool CanProcess(string taskType)
        {
            // The comparison is on upper-cased text, so any casing of the two accepted spellings
            // matches.
            return taskType.ToUpper() == "BIM360 DATA EXTRACTION" || taskType.ToUpper() == "BIM360DATAEXTRACTION";
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }

        public bool Execute(Task t)
        {
            try
            {
                _currentTask = t;

                // Project scope uses the OAuth stored for the task's project; every other scope
                // asks for the default one by passing a null project id.
                if (t.Scope == Task.TaskScopeEnum.Project)
                {
                    t.AddToLog("Reading the OAuth for this specific project...", false);
                    _oAuthTokenAccess = OAuthFileAccessorTokenAccess.Get(t.Server, (m, b) => { }, t.ClarityProjectId, "BIM360");
                }
                else
                {
                    t.AddToLog("Reading the default OAuth, because there is no current project", false);
                    _oAuthTokenAccess = OAuthFileAccessorTokenAccess.Get(t.Server, (m, b) => { }, null, "BIM360");
                }

                string path = t.GetParameterValue("Destination Path");
                path = TaskUtilities.ParseFolder(path, _currentTask, _artifactPath);
                // The destination folder is created if missing so the later download and
                // extraction have somewhere to write.
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }

                // get the account id
                string accountId = getAccountId(t);

                t.AddToLog("AccountId: " + accountId, false);
                BIM360DataExtractionAPI api = new BIM360DataExtractionAPI(_oAuthTokenAccess, msg =>
                {
                    t.AddToLog(msg, true);
                });
                api.AccountId = accountId;

                List<string> serviceGroups = new List<string>();
                var validGroups = new List<string>()
                {
                    "admin", "assets", "checklists", "cost", "dailylogs", "forms", "iq", "issues", "locations", "meetingminutes", "photos", "progresstracking", "relationships",
                    "reviews", "rfis", "submittals", "submittalsacc", "sheets", "transmittals", "activities"
                };

                // "ALL" is matched exactly, with case. Otherwise each selected name is kept only
                // if it exactly matches an entry in validGroups, so unknown names are dropped
                // silently and the request can end up with an empty list.
                var selectedGroups = t.GetParamStringList("BIM360 Service Groups");

                if (selectedGroups.Contains("ALL"))
                {
                    serviceGroups.AddRange(validGroups);
                }
                else
                {
                    foreach (var group in selectedGroups)
                    {
                        if (validGroups.Contains(group))
                        {
                            serviceGroups.Add(group);
                        }
                    }
                }

                DataExtractionRequestData request = null;

                // create the data extraction request
                if (t.Scope == Task.TaskScopeEnum.Project)
                {
                    string bimProjectId = t.GetParameterValue("Clarity.ExternalProjectId");
                    // A project id such as "b.abc" or "B.abc" is sent as "abc"; ids without that
                    // prefix pass through unchanged.
                    if (bimProjectId.ToUpper().StartsWith("B."))
                    {
                        bimProjectId = bimProjectId.Substring(2);
                    }
                    t.AddToLog("Creating Data Extraction Request for this specific BIM 360/ACC Project...", true);
                    t.AddToLog("(ProjectId: " + bimProjectId, false);
                    request = api.CreateOneTimeRequest("Requested by Clarity", bimProjectId, serviceGroups);
                }
                else
                {
                    t.AddToLog("Creating Data Extraction Request for the whole BIM 360/ACC Account...", true);
                    request = api.CreateOneTimeRequest("Requested by Clarity", serviceGroups);
                }

                t.AddToLog("Request Id: " + request.id, true);

                //wait a second to allow jobs to be populated
                Thread.Sleep(1000);
                // fetch the specific status for that account
                DataExtractionJobData job = findJobsForRequest(api, request.id);

                // findJobsForRequest either returns a job or throws, so job is not null here.
                _currentTask.AddToLog("Job Id: " + job.id, true);

                // wait until it is complete
                var startTime = DateTime.Now;
                // startTime also bounds the output file search at the end, so only files written
                // to the destination folder from this point on are reported.
                DateTime waitTimeEnd = startTime.AddMinutes(30);
                bool jobCompleted = false;
                // Each pass sleeps a minute before checking, so the first status check happens one
                // minute in and about 30 checks are made before the 30-minute limit ends the loop.
                // Either a "complete" status or 100 percent progress counts as done.
                while (DateTime.Now < waitTimeEnd)
                {
                    // wait a minute
                    Thread.Sleep(1000 * 60);

                    t.AddToLog("Checking on job status...", false);
                    var jobCheck = api.GetJobInfo(job.id);
                    t.AddToLog($"Job Status: {jobCheck.status}: {jobCheck.progress}%", true);

                    if (jobCheck.status == "complete" || jobCheck.progress == 100)
                    {
                        // stop waiting
                        jobCompleted = true;
                        break;
                    }
                }

                // A timeout is marked transient, as is an empty file list below, whereas a listing
                // without the expected zip is marked persistent.
                if (!jobCompleted)
                {
                    throw new ClarityException("BIM 360 Timed out before completing the Data Extraction?", ClarityErrorCode.Integration, Task.TargetErrorType.Transient);

                }
                // collect the data
                var jobFiles = api.GetJobFiles(job.id);
                if (jobFiles == null || jobFiles.Count == 0)
                {
                    throw new ClarityException("No DataExtracted files associated with the job?", ClarityErrorCode.Integration, Task.TargetErrorType.Transient);
                }

                // The extract is picked by an upper-cased name comparison; any other files in the
                // listing are ignored.
                var fileToDownload = jobFiles.FirstOrDefault(f => f.name.ToUpper() == "AUTODESK_DATA_EXTRACT.ZIP");

                if (fileToDownload == null)
                {
                    _currentTask.AddToLog("Unexpected - do not see the autodesk_data_extract.zip file?", false);
                    _currentTask.AddToLog("Files were: " + string.Join(",", jobFiles.Select(f => f.name)), false);
                    throw new ClarityException("There were " + jobFiles.Count.ToString() + " files, but not the one we were expecting? Check logs.", ClarityErrorCode.Integration, Task.TargetErrorType.Persistent);
                }

                _currentTask.AddToLog("Getting the download Url...", false);
                // The listing entry supplies the name and size, and this second call returns the
                // signed URL that DownloadUrlToFolder fetches.
                var fileInfo = api.GetJobFile(job.id, fileToDownload.name);
                _currentTask.AddToLog("Download Url: " + fileInfo.signedUrl, false);

                string downloadPath = System.IO.Path.Combine(path, fileToDownload.name);
                // we do not want to risk it overwriting an existing file
                // because it causes the download to hang
                // So we delete the existing file
                if (System.IO.File.Exists(downloadPath))
                {
                    _currentTask.AddToLog("Cleaning up existing file: " + downloadPath, false);
                    System.IO.File.Delete(downloadPath);
                }

                _currentTask.AddToLog("Downloading " + fileToDownload.name + " (" + fileToDownload.size.ToString() + " bytes) to: " + path, true);
                api.DownloadUrlToFolder(fileInfo.signedUrl, downloadPath);
                _currentTask.AddToLog("Download Completed.", true);

                // do we need to unzip it?
                if (t.GetParameterBool("Unzip Files", true))
                {
                    _currentTask.AddToLog("Unzipping...", true);
                    // extractRoot is made absolute and given a trailing separator so the prefix
                    // test below cannot match a sibling folder: with root "C:\data", an entry
                    // resolving to "C:\data2\x" would otherwise pass StartsWith.
                    string extractRoot = System.IO.Path.GetFullPath(path);
                    if (!extractRoot.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) &&
                        !extractRoot.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
                    {
                        extractRoot += System.IO.Path.DirectorySeparatorChar;
                    }

                    using (ZipArchive archive = ZipFile.Open(downloadPath, ZipArchiveMode.Read))
                    {
                        // Iterate through each file/folder in the ZIP archive
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // Build the destination path for each file/folder
                            string destinationPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(extractRoot, entry.FullName));

                            // Only extract entries that stay within the destination folder
                            if (!destinationPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                            {
                                // Combine followed by GetFullPath resolves ".." segments, so an
                                // entry named "../x.csv" under "C:\data\" resolves to "C:\x.csv",
                                // fails the prefix test and is skipped here with a log line.
                                _currentTask.AddToLog("Skipping archive entry outside of the destination folder: " + entry.FullName, true);
                                continue;
                            }

                            // Create directories if they don't exist
                            string destinationDir = System.IO.Path.GetDirectoryName(destinationPath);
                            // The parent directory is created for every entry that passes the
                            // prefix test, folder-only entries included.
                            if (!System.IO.Directory.Exists(destinationDir))
                            {
                                System.IO.Directory.CreateDirectory(destinationDir);
                            }

                            // Extract the file to the destination path
                            if (entry.Name != "")
                            {
                                // An entry with an empty Name is a folder entry whose directory
                                // already exists from the step above; file entries overwrite any
                                // existing file of the same name.
                                entry.ExtractToFile(destinationPath, true);
                            }
                        }
                    }
                }

                _currentTask.AddToLog("Task Completed.", true);
                // The downloaded zip and any extracted files are newer than startTime, so they
                // become the task's output files.
                t.OutputFiles = TaskUtilities.RetrieveFilesSince(path, startTime);
                return true;

            }
            catch (Clarity.FileSync.Engine.Providers.Exceptions.RESTException ex)
            {
                // REST failures get the fixed error number 305 and are marked persistent; the
                // response content is logged to help diagnose the failed call.
                t.ErrorMessage = ex.Message;
                t.ErrorNumber = 305;
                t.ErrorType = Task.TargetErrorType.Persistent;
                t.AddToLog(ex.Message, true);
                t.AddToLog("Error Content: " + ex.Content, true);
                return false;
            }
            catch (ClarityException ex)
            {
                t.AddToLog("Encountered Clarity Error: " + ex.ClarityErrorCode.ToString() + ": " + ex.Message, true);
                t.AddToLog(ex.StackTrace, false);
                t.ErrorMessage = ex.Message;
                // A ClarityException carries its own error code and transient or persistent type,
                // and both are copied to the task unchanged.
                t.ErrorNumber = (int)ex.ClarityErrorCode;
                t.ErrorType = ex.ErrorType;

                return false;
            }
            catch (ApplicationException ex)
            {
                t.AddToLog("Encountered Error: " + ex.Message, true);
                t.AddToLog(ex.StackTrace, false);
                t.ErrorMessage = ex.Message;
                // ApplicationException, such as the page-limit or missing account id errors from
                // BIM360DataExtractionAPI, gets error number 1 and is marked transient.
                t.ErrorNumber = 1;
                t.ErrorType = Task.TargetErrorType.Transient;
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception also gets error number 1 but is marked persistent, and its
                // type name is added to the message.
                string msg = "Encountered Unexpected Error: " + ex.GetType().Name + ": " + ex.Message;
                t.AddToLog(msg, true);
                t.AddToLog(ex.StackTrace, false);
                t.ErrorMessage = msg;
                t.ErrorNumber = 1;
                t.ErrorType = Task.TargetErrorType.Persistent;
                return false;
            }
        }

        /// <summary>
        /// Figure out the account id - either specified by the task, or given the specified hub name
        /// </summary>
        string getAccountId(Task t)
        {
            BIM360Api api = new BIM360Api(_oAuthTokenAccess);
            // Logging from this helper goes to the current task's log, which is why _currentTask
            // must already be set.
            api.DefaultLogFunction = _currentTask.AddToLog;
            api.EnableVerboseLoggingOfRequestApis = false;
            if (t.Scope == Task.TaskScopeEnum.Project)
            {
                // In project scope a hub id parameter wins over a hub name. Either way the account
                // id is the text after the last dot, so "b.abc" gives "abc". When neither
                // parameter is set, the code falls through to the account name lookup below.
                string hubId = t.GetParameterValue("CLARITY.HUBID", "");
                if (!string.IsNullOrEmpty(hubId))
                {
                    return hubId.Split('.').Last();
                }
                string hubName = t.GetParameterValue("CLARITY.HUBNAME", "");
                if (!string.IsNullOrEmpty(hubName))
                {
                    var hub = api.GetHubByName(hubName);
                    return hub.Id.Split('.').Last();
                }
            }
            else if (t.Scope == Task.TaskScopeEnum.File)
            {
                // File scope is rejected outright; server scope skips the parameters above and
                // goes straight to the account name lookup.
                throw new ClarityException("File Scope is not valid for BIM360 Data Extraction task!",
                    ClarityErrorCode.InvalidInputData);
            }

            var accounts = api.GetHubs();
            string accountName = t.GetParameterValue("BIM360 Account Name");
            // Hub names are compared case-insensitively with invariant culture, and the first
            // match wins when several hubs share a name.
            SkyScraperApiHub itemFolder = accounts.FirstOrDefault(h => h.Name.ToUpperInvariant() == accountName.ToUpperInvariant());

            if (itemFolder != null)
            {
                return itemFolder.Id.Split('.').Last();
            }

            // Reaching here means the named account is not among the hubs visible to this OAuth
            // token.
            throw new ClarityException(
                "The specified BIM360 Hub: " + accountName +
                " could not be seen by this oAuth user?", ClarityErrorCode.RetrieveParameterFailed, Task.TargetErrorType.Transient);
        }

        #endregion ITaskProcessor

        #region IWindowsPlugInt

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the task under its display name for project and server scope with the
            // embedded configuration XML, which is null if getConfiguration could not load it.
            plugIn.Set(new[] { "BIM360 Data Extraction" },
                        getConfiguration(), "PROJECT,SERVER",
                        "This task retrieves BIM360 Account-wide information for the specified hub, for either Business Intelligence or Backup purposes.",
                        "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FData_-_Metrics_Tasks%2FBIM360_Data_Extraction.htm",
                        true, null, null, PlugIn.defaultWindowsPlatform,
                        "Data", "BIM360 Data Extraction", false, "");
        }

        public void Initialize(ExecuteContext artifactPath, PluginExtraData pluginExtraData)
        {
            // Only the artifact folder is kept from the execution context; the extra plugin data
            // is not used.
            _artifactPath = artifactPath.ArtifactFolder;
        }


        #endregion IWindowsPlugInt

        /// <summary>
        /// The documentation is not clear here, but it appears that the Data Extraction Jobs are
        /// created asynchronously, even though the request doesnt suggest that.
        /// To be certain they are created, repeatedly check for jobs for the request for a while
        /// received the list of jobs for the request.
        /// </summary>
        private DataExtractionJobData findJobsForRequest(BIM360DataExtractionAPI api, string requestId)
        {
            // wait for up to 20 minutes
            var timeStart = DateTime.Now;
            // Jobs are polled once a minute for up to 20 minutes, and the first job in the list is
            // returned as soon as the list is non-empty. If none appears in time, a transient
            // ClarityException is thrown and Execute reports it as a failed task.
            var timeEnd = timeStart.AddMinutes(20);
            int loopCount = 0;
            while (DateTime.Now < timeEnd)
            {
                _currentTask.AddToLog("Querying Jobs for the Request...", false);
                // GetRequestJobs pages through all jobs of the request before returning, so the
                // count logged below is the full total.
                var jobs = api.GetRequestJobs(requestId);
                _currentTask.AddToLog("There are " + jobs.Count.ToString() + " jobs for the request.", false);
                // typically the first one is the one we want to wait for
                var firstJob = jobs.FirstOrDefault();
                if (firstJob != null)
                {
                    return firstJob;
                }

                if (loopCount == 0)
                {
                    // this first message is important to let the user know to be patient.
                    // It can take a while
                    _currentTask.AddToLog("Not seeing the created job yet. Will wait until " + timeEnd.ToString(), true);
                }
                else
                {
                    _currentTask.AddToLog("Not seeing job yet. Waiting for another minute...", false);
                }
                // pause for 1 minute
                System.Threading.Tasks.Task.Delay(1000 * 60).Wait();
                // loopCount only chooses which message is logged; the clock decides when the loop
                // ends.
                loopCount++;
            }

            throw new ClarityException("The Data Extraction Request was created, but no jobs resulted? check logs.", ClarityErrorCode.CouldNotImportFile, Task.TargetErrorType.Transient);
        }


        private string getConfiguration()
        {
            try
            {
                var execAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                // The name must match the namespace-qualified name of the embedded resource. If it
                // does not, GetManifestResourceStream returns null, the StreamReader constructor
                // throws, and the catch below returns null.
                var configStream = execAssembly.GetManifestResourceStream("Clarity.Integrations.BIM360DataExtractionConfig.xml");
                using (var reader = new System.IO.StreamReader(configStream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                // we will not cause a problem if we cannot load a config file, but it should only happen due to programming errors
                return null;
            }
        }
    }

}
