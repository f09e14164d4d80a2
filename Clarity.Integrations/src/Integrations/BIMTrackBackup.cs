/*
 * Backs up one BIMTrack project into a timestamped zip in the project artifact folder. Execute
 * copies task parameters into fields and gets an OAuth token accessor. It builds an API client
 * from the token and an optional URL in the DLL config, then searches the hubs in order for the
 * project by case-insensitive name. It writes project JSON, the project image, models, sheets,
 * issues (raw JSON plus a BCF zip), users and a readme into a temp folder, zips that folder and
 * records the zip as a task output. Initialize must run first to set _artifactPath, and every
 * helper logs through _currentTask, which Execute sets.
 */
using BIMTrack;
using Clarity.OAuth;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

namespace Clarity.Integrations
{
    public class BIMTrackBackup:  ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Zip destination, set by Initialize to the context artifact folder plus
        /// "_ProjectArtifacts"; Execute creates it before any download.
        /// </summary>
        private string _artifactPath;
        /// <summary>
        /// Set per run in Execute; getAPI reads a fresh access token from it when building the
        /// client.
        /// </summary>
        private Clarity.OAuth.ITokenDataAccess _oAuthTokenAccess;
        private Task _currentTask;
        /// <summary>
        /// These defaults are overwritten from task parameters at the start of every Execute, so
        /// they only matter to code that runs before it.
        /// </summary>
        private bool _downloadModels = true;
        private bool _downloadViewPoints = true;
        /// <summary>
        /// Switches models and sheets from the latest revision written flat to every revision in
        /// its own numbered folder, and changes the readme wording.
        /// </summary>
        private bool _downloadAllRevisions;
        #region  ITaskProcessor interface implementation
        public bool CanProcess(string taskType)
        {
            // Comparison is case-insensitive through ToUpper, so "BimTrackBackup" also matches.
            return (taskType.ToUpper() == "BIMTRACKBACKUP");
        }

        /// <summary>
        /// Decides only on the task's type name; the extra plugin data is ignored.
        /// </summary>
        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }
        #endregion
        /// <summary>
        /// Returns true only when the zip was written; any exception is turned into a fatal task
        /// error and false, and the temp folder is always handed to CleanupTemp.
        /// </summary>
        public bool Execute(Task t)
        {
            
            // Starts empty so the finally block can still call CleanupTemp when a failure happens
            // before the temp location exists.
            string tmpFolder = "";
            try
            {
                _downloadModels = t.GetParameterBool("Backup Models", true);
                _downloadViewPoints = t.GetParameterBool("Backup Viewpoint Images", true);
                // Only the exact text "All Revisions" selects every revision; the default "Latest
                // Revisions" or any other value keeps latest-only mode.
                _downloadAllRevisions = t.GetParameterValue("Download Option", "Latest Revisions") == "All Revisions";
                _currentTask = t;  // because I'm being lazy and not passing it into the functions below...

                // The token store is looked up by server, project id and the provider name
                // "BIMTrack".
                _oAuthTokenAccess = Clarity.TaskPlugInUtility.OAuthFileAccessorTokenAccess.Get(t.Server, t.AddToLog, t.GetClarityProjectId(), "BIMTrack");

                var api = this.getAPI();
                var resp = api.GetHubs();
                // A null or empty hub list is treated as an expected failure, so the message is
                // reported without the "Unexpected Error" prefix.
                if (resp == null || resp.Count == 0) { throw new ApplicationException("The OAuth Token has access to zero BIMTrack hubs?!"); }

                // Creating the artifact folder before downloading makes a permission problem fail
                // the task before any API traffic.
                this.createFolderIfNecessary(this._artifactPath);

                BIMTrackProject p = null;

                // BIMTrackBackup task still is using the old parameter name, since Newforma Konekt is a recent name
                var projectName = t.GetParameterValue("Newforma Konekt Project", t.GetParameterValue("BIMTrack Project Name"));
               
                // Null here means neither the new nor the old parameter name produced a value.
                if (projectName == null) { throw new ApplicationException("Newforma Konekt projectName parameter was not found"); }
                this.log("Retrieving Project: " + projectName, false);
                // Names from every hub searched so far are kept only to list them in the not-found
                // error.
                var allProjectnames = new List<string>();
                BIMTrackHub h = null;
                // Hubs are searched in order and the loop stops at the first one that holds a
                // matching project, so h is then that project's hub.
                foreach (var h1 in resp)
                {
                    h = h1;
                    var plist = api.GetProjects(h1.Id);
                    foreach (var p1 in plist)
                    {
                        allProjectnames.Add(p1.Name);
                    }
                    // Exact match ignoring case: "tower a" finds "Tower A", but "Tower" does not.
                    // The first match in the hub wins.
                    p = plist.FirstOrDefault(p1 => p1.Name.ToUpper() == projectName.ToUpper());
                    if (p != null) { break; }
                }

                if (p == null)
                {
                    throw new ApplicationException("The application could not find the BIMTrack project: " + projectName + ". Available projects: " + string.Join(",", allProjectnames));
                }

                // The temp location name includes the task id.
                tmpFolder = TempLocationUtils.CreateTempLocation("BIMTrackBackup"+t.Id);
                log("Temp Download Folder: " + tmpFolder, false);
                log("Downloading Project Info...", true);
                var projectJson = api.GetProjectJson(h.Id, p.Id);
                File.WriteAllText(Path.Combine(tmpFolder, "project.json"), projectJson);

                if (p.Image != null)
                {
                    // combineInside keeps the cleaned image name inside the temp folder.
                    this.downloadFile(p.Image.Url, combineInside(tmpFolder,p.Image.Name.CleanFileName()));
                }

                this.log("Downloading Models...", false);

                // Each download step writes only its own subfolder (Models, Sheets, Issues,
                // Users), and all must finish before the readme and zip are made.
                this.downloadModels(h, p, api, tmpFolder);
                this.downloadSheets(h, p, api, tmpFolder);
                this.downloadIssues(h, p, api, tmpFolder);
                this.downloadUsers(h, p, api, tmpFolder);

                this.writeManifest(tmpFolder);

                // The local timestamp has minute resolution, so two runs in the same minute
                // produce the same name; any such file is deleted first.
                var backupFilename = Path.Combine(this._artifactPath, "BIMTrackBackup-" + t.Project.CleanFileName() + DateTime.Now.ToString("yyyyMMddHHmm") + ".zip");
                // Deletion goes through the impersonation helper using the task's current
                // impersonation state.
                SysIOExtension.DeleteFileImpersonating(backupFilename, "pre-existing zip file", _currentTask.AddToLog, _currentTask.IsImpersonating());
                // The file list is taken before the zip is opened; the zip itself sits in the
                // artifact folder, so it never lists itself.
                string[] filenames = Directory.GetFiles(tmpFolder, "*", SearchOption.AllDirectories);
                using (var zipStream = new FileStream(backupFilename, FileMode.Create))
                {
                    using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create))
                    {
                        foreach (string fn in filenames)
                        {
                            // Makes entry names relative to the temp root, for example
                            // "<tmp>\Models\A.ifc" becomes "Models\A.ifc".
                            string entryPath = fn.Replace(tmpFolder, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            // Leaving the using blocks disposes the archive before the stream,
                            // which completes the zip file on disk.
                            zip.CreateEntryFromFile(fn, entryPath, CompressionLevel.Optimal);
                        }
                    }
                }
                // Registering the zip as an output file lets the host see what the task produced.
                t.OutputFiles.Add(backupFilename);
                this.log("Backup " + Path.GetFileName(backupFilename) + " created. Put in project artifact folder", true);

                // need to close the file to get the zip dojne

                Thread.Sleep(1000);

                try
                {
                    // A failure here is only logged; the finally block still calls CleanupTemp on
                    // the same folder.
                    Directory.Delete(tmpFolder, true);  // cleanup temp 
                }
                catch (Exception cleanupFileException)
                {
                    log("NOTE: Unable to cleanup backup folder: " + tmpFolder + ": " + cleanupFileException.GetType().Name + ": " + cleanupFileException.Message, false);
                }

                this.log("Backup Completed: " + backupFilename, false);
                t.Status = Task.TaskStatusEnum.Completed;
                return true;
            }
            catch (ApplicationException appEx)
            {
                // ApplicationException marks expected failures such as a missing project or a
                // blocked folder, so its message is shown as is.
                t.ErrorType = Task.TargetErrorType.Fatal;
                t.ErrorMessage = appEx.Message;
                log(t.ErrorMessage, false);
                log(appEx.StackTrace, false);
                return false;
            }
            catch (Exception ex)
            {
                t.ErrorType = Task.TargetErrorType.Fatal;
                // Anything else is reported with its exception type name after the "Unexpected
                // Error" prefix.
                t.ErrorMessage = "Unexpected Error: " + ex.GetType().Name + ": " + ex.Message;
                log(t.ErrorMessage,true);
                log(ex.StackTrace, false);
                return false;
            }
            finally
            {
                // Runs on success and on both failure paths, including when tmpFolder is still
                // empty.
                TempLocationUtils.CleanupTemp(tmpFolder);
            }
        }



        #region   IWindowsPlugin

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the single task type "BIMTrackBackup" at project scope, using the embedded
            // XML from GetConfiguration as its parameter definition.
            plugIn.Set(new[] {"BIMTrackBackup"}, GetConfiguration(), "PROJECT",
                /* description      */ "Back up the contents (data and optionally files) of your BIMTrack (Newforma Konekt) Project to a zip file. Issues are stored as BCF format.",
                /* HelpPath         */ "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FBIMTrack_Backup.htm",
                /* IsBundleItem     */ true,
                /* SupportedDesigns */ "",
                /* SupportedDrawings*/ "",
                /* SupportedOSes    */ PlugIn.defaultWindowsPlatformBeforeOAuthsImplemented,
                /* ToolSet          */ "Collaboration" ,
                /* DefaultTaskLabel */ "Newforma Konekt Backup",
                /* WCF              */ true,
                /* WCFPath          */ ""
            );
            
        }

        public void Initialize(ExecuteContext context, PluginExtraData pluginExtraData)
        {
            // A trailing backslash is removed before combining, so "D:\Art\" and "D:\Art" both
            // give "D:\Art\_ProjectArtifacts".
            this._artifactPath = Path.Combine(context.ArtifactFolder.TrimEnd('\\'), "_ProjectArtifacts");
        }
        #endregion


        private BIMTrackAPI getAPI()
        {
            
            var urlOverride = "";
            var assemblyLocation = Assembly.GetExecutingAssembly().Location; // empty when the plug-in loader loads it from its bytes: then the host's plugins folder
            var configLocation = Path.Combine(string.IsNullOrEmpty(assemblyLocation) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins") : Path.GetDirectoryName(assemblyLocation), "Clarity.Integrations.dll.config");
            // A missing config file is only logged; the default host is then used.
            if (!File.Exists(configLocation)) { log("Unable to find Integrations.dll.config ", true); }

            var xDoc = new XmlDocument();
            // Without a loaded file the document is empty, so SelectNodes finds nothing and the
            // loop below does not run.
            if (File.Exists(configLocation)) { xDoc.Load(configLocation); }

            XmlNodeList nodes = xDoc.SelectNodes("/configuration/appSettings/add");

            string url = "";
            
            foreach (XmlNode node in nodes)
            {
                XmlAttribute keyAttribute = node.Attributes["key"];
                XmlAttribute valueAttribute = node.Attributes["value"];
                

                if (keyAttribute.InnerText.ToLower() == "bimtrackurl")
                {
                    url = valueAttribute.InnerText;
                }

                if (!string.IsNullOrEmpty(url)) {
                    this.log("Alternate BIMTrack URL specified: " + url, false);
                    if (!url.ToUpper().StartsWith("HTTPS://") && !url.ToUpper().StartsWith("HTTP://"))
                    {
                        url = "https://" + url;
                    }

                    urlOverride = url;
                }
            }

            if (string.IsNullOrEmpty(urlOverride))
            {
                // The access token is read once, when the client is created.
                return new BIMTrackAPI(this._oAuthTokenAccess.GetAuthToken().Token.AccessToken, "https://api.bimtrackapp.co");
            }
            else
            {
                return new BIMTrackAPI(this._oAuthTokenAccess.GetAuthToken().Token.AccessToken, urlOverride);
            }
        }

        /// <summary>
        /// Writes Readme.txt describing the archive. The revision wording follows
        /// _downloadAllRevisions, and the header includes the assembly version, local time and
        /// machine name.
        /// </summary>
        private void writeManifest(string tmpFolder)
        {
            var sb = new StringBuilder();
            sb.AppendLine("BIMTrack Project Backup via Clarity " + Assembly.GetExecutingAssembly().GetName().Version);
            sb.AppendLine("Created on " + DateTime.Now.ToString() + " Machine: " + Environment.MachineName);
            sb.AppendLine("Contents: ");
            sb.AppendLine("  - Project.json: Raw Json of all project data.");
            sb.AppendLine("  - Models: " + (this._downloadAllRevisions ? "all revisions" : "the latest revisions") + " of all IFC files and other files in the project.");
            sb.AppendLine("  - Sheets: " + (this._downloadAllRevisions ? "all revisions" : "the latest revisions") + " of each Sheet in the project");
            sb.AppendLine("  - Issues: The full data from all issues in the project, both in Raw JSON format and BCF-XML");
            sb.AppendLine("  - Users:  All data about the users involved in the project");

            File.WriteAllText(Path.Combine(tmpFolder,"Readme.txt"), sb.ToString());
        }


        /// <summary>
        /// Fetches all project users as one JSON string and saves it as Users/users.json.
        /// </summary>
        private void downloadUsers(BIMTrackHub hub, BIMTrackProject project, BIMTrackAPI api, string tmpFolder)
        {
            this.log("Retrieving Users...", false);

            var usersJson = api.GetUsersJson(hub.Id, project.Id);

            var folder = Path.Combine(tmpFolder, "Users");
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    // A non-empty SID means the task runs as a Windows user. The error is then
                    // turned into an ApplicationException with an access hint; otherwise it is
                    // rethrown unchanged and reported as unexpected.
                    if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                    {
                        throw new ApplicationException("Error creating user folder " + folder + ": " + ex.GetType().Name + " : " + ex.Message + ". The task is running in a user security context. Verify the user has access to the path.");
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            File.WriteAllText(Path.Combine(folder,"users.json"), usersJson);
        }


        /// <summary>
        /// Fetches issues with Viewpoints and ClashGroup included and saves the raw JSON. It then
        /// builds Issues.bcfzip with one topic per issue, holding its markup plus, when enabled,
        /// each viewpoint's bcfv and image, which are also downloaded into Issues/Images.
        /// </summary>
        private void downloadIssues(BIMTrackHub hub, BIMTrackProject project, BIMTrackAPI api, string tmpFolder)
        {
            this.log("Retrieving Issues...",true);

            var issuesJson = api.GetIssuesJson(hub.Id, project.Id, "Viewpoints,ClashGroup");
            var issuesFolder = Path.Combine(tmpFolder, "Issues");
            this.createFolderIfNecessary(issuesFolder);
            File.WriteAllText(Path.Combine(issuesFolder, "issues.json"), issuesJson.ToString());

            {
                JsonConvert.DeserializeObject<List<BIMTrackIssue>>(issuesJson.ToString());
                var imagesFolder = Path.Combine(issuesFolder, "Images");
                this.createFolderIfNecessary(imagesFolder);

                log("Writing Issues into BCF",true);
                // Version "2.1", a new random GUID per run and the task's project name go into the
                // BCF file.
                var bcfFile = new BCFXMLFile(Path.Combine(issuesFolder,"Issues.bcfzip"),"2.1",Guid.NewGuid().ToString(),this._currentTask.Project);

                var counter = 0;
                // total is read before the loop, so the division below only runs with at least one
                // issue.
                var total = issuesJson.Count;

                foreach(var jToken in issuesJson)
                {
                    counter++;
                    var issueBcf = BIMTrackIssueBCFAdapter.GetMarkup(jToken);
                    var issue = JsonConvert.DeserializeObject<BIMTrackIssue>(jToken.ToString());

                    // write out markup BCF file

                    bcfFile.AddContentToTopic(issueBcf.UniqueId, "markup.bcf", issueBcf.Markup.ToString());

                    // Integer percentage, logged only at multiples of ten; with 7 issues the
                    // values are 14, 28, 42, 57, 71, 85 and 100, so only the last is logged.
                    var percentComplete = (int)((((double)counter) / total) * 100D);
                    if (percentComplete%10 == 0) { this.log($"Downloading files: {percentComplete}% completed.", true); }

                    //if we are downloading images and there is an image available
                    if (_downloadViewPoints && issue.Viewpoints != null)
                    {
                        foreach (var vp in issue.Viewpoints)
                        {
                            if (vp.Image != null)
                            {
                                if (!string.IsNullOrEmpty(vp.Image.Url))
                                {
                                    // The image name is used without cleaning, but combineInside
                                    // rejects any name that resolves outside the Images folder.
                                    var filename = combineInside(imagesFolder, vp.Image.Name);
                                    this.downloadFile(vp.Image.Url, filename);

                                    // GUID must be lined up in the following file names
                                    // technically the guid doesn't need to be the issue guid to work with newforma. But it's easier to keep straight for us.

                                    // Std BCF vp file: "Viewpoint_XXXX.bcfv";
                                    var fnWithoutPrefix = vp.Image.GetFileNameWithoutPrefix();
                                    // This name must equal the key the BCF adapter produced for
                                    // the viewpoint. If it does not, neither the bcfv nor the
                                    // image is added to the topic, though the image file stays in
                                    // Images.
                                    var bcfvFilename = "Viewpoint_" + fnWithoutPrefix + ".bcfv";

                                    if (issueBcf.Viewpoints.ContainsKey(bcfvFilename))
                                    {
                                        bcfFile.AddContentToTopic(issueBcf.UniqueId, bcfvFilename, issueBcf.Viewpoints[bcfvFilename].ToString());
                                        bcfFile.AddFileToTopic(issueBcf.UniqueId,vp.Image.Name, filename);
                                    }
                                    else
                                    {
                                        log("Weird Error with issues. Viewpoint is not found in expected dictionary? " + bcfvFilename + " for issue " + issueBcf.UniqueId, true);
                                        log("Weird: BCF Issue contained " + issueBcf.Viewpoints.Count.ToString()+" viewpoints: "+ string.Join(",",issueBcf.Viewpoints.Select(d=>d.Key)), true);
                                    }
                                }

                                // we also try to get the thumb, although the URL could be missing.
                                if (!string.IsNullOrEmpty(vp.Image.ThumbnailUrl))
                                {
                                    // The thumbnail is saved next to the image with "_thumb"
                                    // before the extension, so "vp1.png" becomes "vp1_thumb.png".
                                    this.downloadFile(vp.Image.ThumbnailUrl,combineInside(imagesFolder,Path.GetFileNameWithoutExtension(vp.Image.Name) + "_thumb" + Path.GetExtension(vp.Image.Name)));
                                }
                            }
                        }
                    }
                }

                log("Writing out BCF File...",true);
                // The BCF file is written once, after all topics have been added.
                bcfFile.Write();

            }
        }

        /// <summary>
        /// Lists sheets, then fetches each one's details to get its revisions. In latest mode the
        /// highest revision Number is saved flat in Sheets. In all mode each revision goes to
        /// Sheets\&lt;folder&gt;\&lt;sheet&gt;\&lt;number&gt;.
        /// </summary>
        private void downloadSheets(BIMTrackHub hub, BIMTrackProject project, BIMTrackAPI api, string tmpFolder)
        {
            var allSheets = api.GetProjectSheets(hub.Id, project.Id);
            var sheetFolder = Path.Combine(tmpFolder, "Sheets");
            this.createFolderIfNecessary(sheetFolder);

            log("Retrieving " + allSheets.Count.ToString() + " sheet(s)",true);
            var thisFolderCounter = 0;
            foreach (var sheet in allSheets)
            {
                thisFolderCounter++;
                log($"Retrieving: ({thisFolderCounter}/{allSheets.Count}): {sheet.Name}",true);

                var thisSheetFolder = sheetFolder;

                // The list entries are used for names and ids, while this detailed call supplies
                // the Revisions collection.
                var sh = api.GetProjectSheet(hub.Id, project.Id,sheet.Id);

                log("  => Sheet " + sh.Name + " has " + sh.Revisions.Count.ToString() + " revision(s).",true);
                var thisSheetRevisionsToDownload = new List<BIMTrackSheetRevision>();


                if (this._downloadAllRevisions)
                {
                    // download all revisions
                    thisSheetRevisionsToDownload.AddRange(sh.Revisions);
                    
                    // create sheet folder location 
                    if (sheet.Folder != null)
                    {
                        // The sheet name is cleaned but the folder name is not; combineInside
                        // still keeps both inside the Sheets folder.
                        thisSheetFolder = combineInside(sheetFolder,sheet.Folder.Name,sheet.Name.CleanFileName());
                    }
                    else
                    {
                        thisSheetFolder = combineInside(sheetFolder, sheet.Name.CleanFileName());
                    }
                }
                else
                {
                    // download only the last revision
                    var lastRevision = sh.Revisions.OrderByDescending(r => r.Number).First();
                    thisSheetRevisionsToDownload.Add(lastRevision);
                }

                this.createFolderIfNecessary(thisSheetFolder);

                foreach (var rev in thisSheetRevisionsToDownload)
                {
                    var rSheetFolder = thisSheetFolder;
                    if (this._downloadAllRevisions)
                    {
                        rSheetFolder = Path.Combine(rSheetFolder, rev.Number.ToString());
                        this.createFolderIfNecessary(rSheetFolder);
                    }

                    // The JSON is requested by sheet id, not revision, so in all mode every
                    // revision folder receives the same sheet document.
                    var sheetJson = api.GetProjectSheetJson(hub.Id, project.Id, sheet.Id);
                    // In latest mode every sheet shares the Sheets folder, and the sheet id in the
                    // name keeps same-named sheets from overwriting each other.
                    File.WriteAllText(combineInside(rSheetFolder,"Sheet-"+sheet.Id.ToString()+"-"+sheet.Name.CleanFileName()+".json"),sheetJson);

                    this.log("Downloading file(s) for (" + thisFolderCounter.ToString() + "/" + allSheets.Count.ToString() + "): " + sheet.Name, false);

                    if(rev.FileInfo != null)
                    {
                        // The API's file date becomes the file's creation time.
                        this.downloadFile(rev.FileInfo.Url,combineInside(rSheetFolder,rev.FileInfo.Name.CleanFileName()),rev.FileInfo.Date);
                    }
                }
            }
        }

        /// <summary>
        /// Lists models and their revisions. In all mode every revision is saved under
        /// Models\&lt;folder&gt;\&lt;model&gt;\&lt;number&gt;. In latest mode the current revision
        /// is saved directly in Models. Each saved revision gets a revinfo JSON and, when enabled,
        /// its IFC, WexBIM and properties files.
        /// </summary>
        private void downloadModels(BIMTrackHub hub, BIMTrackProject project, BIMTrackAPI api, string tmpFolder)
        {
            // create list of models
            var allModels = api.GetProjectModels(hub.Id, project.Id);
            var modelFolder = Path.Combine(tmpFolder, "Models");

            // Same folder-creation error handling as createFolderIfNecessary, with a
            // models-specific message.
            if (!Directory.Exists(modelFolder))
            {
                try
                {
                    Directory.CreateDirectory(modelFolder);
                }
                catch (Exception ex)
                {
                    if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                    {
                        throw new ApplicationException("Error creating models folder " + modelFolder + ": " + ex.GetType().Name + " : " + ex.Message + ". The task is running in a user security context. Verify the user has access to the path.");
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // Reassigned for every model in all mode; in latest mode it stays the Models root, so
            // all models share that folder.
            var thisModelFolder = modelFolder;
            log("Retrieving " + allModels.Count.ToString() + " model(s)",true);
            var thisFolderCounter = 0;
            foreach(var model in allModels)
            {
                thisFolderCounter++;
                log($"Retrieving: ({thisFolderCounter}/{allModels.Count}): {model.Name}",true);

                var revs = api.GetProjectModelRevisions(hub.Id, project.Id, model.Id);

                var thisModelRevsToDownload = new List<BIMTrackRevision>();
                if (this._downloadAllRevisions)
                {
                    log("  => Found " + revs.Count().ToString() + " revisions - downloading all, including current: " + model.CurrentRevisionNumber.ToString(),true);
                    // download all the revisions instead
                    thisModelRevsToDownload.AddRange(revs);

                    // in alll revision mode, in the top level of the model folder, there will be numbered folders for each revision
                    if (model.Folder != null)
                    {
                        thisModelFolder = combineInside(modelFolder,model.Folder.Name,model.Name);
                    }
                    else
                    {
                        thisModelFolder = combineInside(modelFolder, model.Name);
                    }
                }
                else
                {
                    log("  => Found " + revs.Count().ToString() + " revisions - looking for current: " + model.CurrentRevisionNumber.ToString(),true);
                    // With CurrentRevisionNumber 3 and revisions 1, 2 and 3, revision 3 is picked.
                    // If none matches, the last one in API order is used. A model with no
                    // revisions is skipped.
                    var thisRev = revs.FirstOrDefault(r => r.Number == model.CurrentRevisionNumber);
                    if (thisRev == null)
                    {
                        log("  => NOTE: Did not find a revision with CurrentRevisionNumber: " + model.CurrentRevisionNumber.ToString(), false);
                        // this shouldn't happen. Fallback - get the highest?
                        thisRev = revs.LastOrDefault();
                        if (thisRev == null)
                        {
                            log("  => Fallback failed - no revisions for this model: " + model.Name, false);
                            continue;
                        }
                    }
                    thisModelRevsToDownload.Add(thisRev);
                }
                
                // We are saving files in  a folder per revision here.
                
                this.createFolderIfNecessary(thisModelFolder);
                    
                foreach(var rev in thisModelRevsToDownload)
                {
                    log("  => Downloading Revision " + rev.Id.ToString(), false);

                    // The full revision record supplies the file URLs that the list entries are
                    // not relied on for.
                    var r = api.GetProjectModelRevision(hub.Id, project.Id, model.Id, rev.Id);

                    var revFolder = thisModelFolder;

                    // create model directory
                    if (this._downloadAllRevisions)
                    {
                        revFolder = Path.Combine(revFolder,rev.Number.ToString());
                    }

                    this.createFolderIfNecessary(revFolder);

                    var revisionJson = api.GetModelRevisionJson(hub.Id,project.Id,model.Id,r.Id);
                    // The revinfo JSON is written even when model files are not downloaded, so
                    // metadata is always backed up.
                    File.WriteAllText(combineInside(revFolder,model.Name + ".revinfo.json"),revisionJson);

                    // Each of the three file kinds is optional and is only downloaded when the
                    // revision reports it.
                    if (this._downloadModels)
                    {
                        this.log("  => Downloading file(s) for (" + thisFolderCounter.ToString() + "/" + allModels.Count.ToString() + "): " + model.Name, false);

                        if(r.IfcFile != null)
                        {
                            this.downloadFile(r.IfcFile.Url,combineInside(revFolder,r.IfcFile.Name),r.IfcFile.Date);
                        }

                        if(r.WexBimFile != null)
                        {
                            this.downloadFile(r.WexBimFile.Url,combineInside(revFolder,r.WexBimFile.Name),r.WexBimFile.Date);
                        }

                        if(r.PropertiesFile != null)
                        {
                            this.downloadFile(r.PropertiesFile.Url,combineInside(revFolder,r.PropertiesFile.Name),r.PropertiesFile.Date);
                        }

                    }
                }
            }
        }



        /// <summary>
        /// Combines the parts under baseFolder and resolves the result to an absolute path. If it
        /// does not lie inside baseFolder, an ApplicationException is thrown. With base "C:\t", the
        /// parts "..", "x" resolve to "C:\x" and are rejected, as is a rooted part, which
        /// Path.Combine lets replace the base.
        /// </summary>
        private static string combineInside(string baseFolder, params string[] parts)
        {
            // The trailing separator stops a sibling such as "C:\tmp2\a" from passing as inside
            // "C:\tmp".
            var root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(new[] { baseFolder }.Concat(parts).ToArray()));
            // The comparison ignores case to match Windows path rules.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new ApplicationException("The name '" + string.Join("\\", parts) + "' resolves to a location outside of " + baseFolder);
            }
            return full;
        }

        private void createFolderIfNecessary(string folder)
        {
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    // Same rule as in downloadUsers: user-context failures get an explanatory
                    // ApplicationException; others are rethrown as they are.
                    if (!string.IsNullOrEmpty(this._currentTask.ClarityWindowsUserSid))
                    {
                        throw new ApplicationException("Error creating folder " + folder + ": " + ex.GetType().Name + " : " + ex.Message + ". The task is running in a user security context. Verify the user has access to the path.");
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Depends on _currentTask, so helpers can only log after Execute has assigned it.
        /// </summary>
        private void log(string msg, bool visible)
        {
            this._currentTask.AddToLog(msg, visible);
        }

        /// <summary>
        /// Returns the embedded XML parameter definition. Any failure, including a missing
        /// resource, yields null instead of an exception.
        /// </summary>
        public string GetConfiguration()
        {
            try
            {
                using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.Integrations.BIMTrackBackupConfig.xml")))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Skips an empty URL with a log entry and creates no file. Otherwise it downloads to
        /// targetPath, logs the size and, when a date is given, sets the creation time in UTC;
        /// failing to set the date is only logged.
        /// </summary>
        private void downloadFile(string url, string targetPath, DateTime? setDateUTC = null)
        {
            log("Downloading " + url, false);
            if (string.IsNullOrEmpty(url))
            {
                log("  => the URL from the API is empty/null for this file! Skipping...", false);
                return;
            }
            using (var client = new WebClient())
            {
                client.DownloadFile(url, targetPath);
            }
            var fInfo = new FileInfo(targetPath);
            log("Download Completed. FileSize: " + fInfo.Length, false);
            if (setDateUTC != null)
            {
                try
                {
                    File.SetCreationTimeUtc(targetPath, setDateUTC.Value);
                }
                catch(Exception ex)
                {
                    this.log("NOTE: Unable to set file date to " + setDateUTC.ToString() + " Error: " + ex.GetType().Name + ": " + ex.Message, false);
                }
            }
        }


    }
}
