/*
 * Downloads model files from a Glue project into a local folder as a distributed task plugin.
 * Execute reads the project's Glue settings and the task parameters into instance fields, signs
 * in, and resolves the project and an optional starting folder. It then walks the folder tree to
 * collect matching models and downloads each one. The download loop tallies successes and failures
 * in shared counters, which Execute turns into the task result and error message. An assembly
 * resolver is attached only for the duration of Execute, so the Glue adapter and RestSharp
 * assemblies can be loaded from the plugin's own folder.
 */
namespace Clarity.GlueDownload
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Web;

    using Telsavia.PluginAPI;
    using Clarity.TaskPlugInUtility;
    using Clarity.DistributedTasks;
    using Clarity.DistributedTasks.Interfaces;

    using IMAGINiT.GlueAdapter;
    using Task = Telsavia.PluginAPI.Task;

    /// <summary>
    /// Per-run state lives in fields that each Execute call overwrites, so getGlueConfig must fill
    /// them before the search and download steps read them.
    /// </summary>
    public class GlueDownload : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Set first in Execute; log writes to this task, and downloadFiles adds each downloaded
        /// path to its OutputFiles.
        /// </summary>
        private Task _currentTask;
        private string _artifactPath;
        private string _glueUrl;
        private string _glueAPIkey;
        private string _glueSecretkey;
        private string _userId;
        private string _password;
        private string _companyId;
        private string _glueProject;
        private string _fromGlueFolder;
        private bool _recurse;
        private bool _createSubFolders;
        private IList<string> _fileWildcards;
        private bool _dateFilter;
        /// <summary>
        /// Read only when _dateFilter is set, and getGlueConfig assigns it from the task in that
        /// case.
        /// </summary>
        private double _numberOfDays = 1.0;
        private string _localPath;

        /// <summary>
        /// Counters filled by downloadFiles and read by Execute to decide between full success,
        /// partial failure and total failure.
        /// </summary>
        private int _success;
        private int _fails;

        #region ITaskProcessor Implementation

        public bool CanProcess(string taskType)
        {
            // The comparison ignores case, so "GlueDownloader" and "GLUEDOWNLOADER" both match the
            // type registered in GetPlugInOptions.
            return (taskType.ToUpper() == "GLUEDOWNLOADER");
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

                //registring the current domain to check for an assembly that we can't find (not sure why, but I've seen it can't find it, so need to look in a couple of paths!
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

                // The result is only logged; a false return does not stop the run.
                bool success = HttpWebUtils.SetAllowUnsafeHeaderParsing20();
                log("Set Unsafe Header Parsing to avoid Protocol Error: " + success.ToString(), false);

                // Must run before anything below, because it fills the connection, filter and
                // destination fields; a missing setting throws ApplicationException, which the
                // catch below turns into a false result with that message.
                getGlueConfig(t);

                if (!Directory.Exists(_localPath))
                {
                    log("Target Folder: " + _localPath + " does not exist. Creating.");
                    Directory.CreateDirectory(_localPath);
                }

                GlueClient client = new GlueClient(_glueUrl, "", _glueAPIkey, _glueSecretkey, _companyId);

                log("Signing in to Glue");
                // Sign-in has to succeed before any project or folder call; a failure surfaces
                // through the generic catch as an unexpected error.
                client.Login(_userId, _password);
                log("Sign in successful.");


                GlueProject thisProject = lookupProject(client);
                IList<GlueModelToDownload> filesToDownload = findFiles(client, thisProject);
                // An empty list counts as success: with a date filter it is silent, and without
                // one an error message and error type are set, but true is still returned.
                if (filesToDownload.Count == 0)
                {
                    log("There are no files to download!");
                    if (_dateFilter)
                        return true;
                    
                    t.ErrorMessage = "There are no Glue files to download?";
                    t.ErrorType = Task.TargetErrorType.TargetRelated;
                    return true;
                }

                // Reset here because the fields keep values from any earlier run on the same
                // instance.
                _success = 0;
                _fails = 0;
                downloadFiles(client, filesToDownload);

                // Throwing ApplicationException routes the result through the first catch, so the
                // task returns false with this message.
                if (_success == 0 && _fails > 0)
                {
                    throw new ApplicationException("All files failed to download. Check logs!");
                }
                
                // Partial failure still returns true; for example, 2 failures out of 5 files gives
                // the message "Some file(s) (2/5) failed to download?".
                if (_success > 0 && _fails > 0)
                {
                    t.ErrorMessage = "Some file(s) (" + _fails.ToString() + "/" + filesToDownload.Count.ToString() + ") failed to download?";
                }
                
                // The comparison ignores case: an artifact folder "C:\Art" and a destination
                // "c:\art\glue" give true.
                t.ShouldUploadFiles = _localPath.ToUpper().Contains(_artifactPath.ToUpper());

                return true;
            }
            catch (ApplicationException ex)
            {
                t.ErrorMessage = ex.Message;
                log("Error: " + t.ErrorMessage);
                return false;
            }
            catch (Exception ex)
            {
                // The exception type name is added because these errors are not raised
                // deliberately by this class.
                t.ErrorMessage = "Unexpected error: " + ex.GetType().Name + ": "  + ex.Message + " -> there may be more information in the log or Revit Journal.";
                log(t.ErrorMessage);
                return false;
            }
            finally
            {
                // Runs on every exit path, so the resolver never stays attached after Execute
                // returns.
                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            }
        }

        #endregion


        #region IPlugIn Implementation
        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the same task type name that CanProcess tests, with the embedded XML from
            // GetConfiguration as its configuration.
            plugIn.Set(new string[] { "GLUEDOWNLOADER" }, GetConfiguration(), "PROJECT", "Download Classic BIM360 Glue files", "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FSynchronization%2FGlue_Download.htm", true, "", null, PlugIn.defaultWindowsPlatformBeforeOAuthsImplemented, "Synchronization", "Glue Download", false, "");
        }

        public void Initialize(ExecuteContext context, PluginExtraData pluginExtraData)
        {
            // Execute relies on this value for resolving the destination path and for deciding
            // ShouldUploadFiles.
            _artifactPath = context.ArtifactFolder;
        }

        #endregion

        #region other IPlugIn functions
        public string GetConfiguration()
        {
            try
            {
                // If the resource is missing, the stream is null, the StreamReader constructor
                // throws, and the catch returns null.
                Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.Integrations.GlueDownloaderConfig.xml");
                string ret = null;
                using (StreamReader sr = new StreamReader(resource))
                {
                    ret = sr.ReadToEnd();
                }
                return ret;
            }
            catch
            {
                return null;
            }
        }
        private void getGlueConfig(Task t)
        {
            ITaskManager mgr = Clarity.DistributedTasks.DistributedTasksFactory.GetTaskManager(t.Server, TaskManagerConsts.TaskServerProcessingTypes.SingleTask.ToString(), log);

            // The result array is positional and follows the order of the requested keys.
            string[] results = mgr.GetSettingsMgr().LookupProjectSettings(t.GetParameterValue("Clarity.ProjectExternalId"), "Glue", new string[] { "UseGlue", "Server", "ViewerURL", "APIKey*", "SecretKey*", "UserID", "Password*", "CompanyID", "ProjectID" });
            // Index 0 is UseGlue, and indexes 1 and 3 to 8 feed the fields below; index 2
            // (ViewerURL) is not read.
            string useGlue = results[0];

            // An empty value or "false" in any letter case disables the run.
            if (string.IsNullOrEmpty(useGlue) || useGlue.ToUpper() == "FALSE")
                throw new ApplicationException("The Clarity project is not configured to use Glue! Go to the Manage Glue page under Edit Project to setup.");

            _glueUrl = results[1];
            _glueAPIkey = results[3];
            _glueSecretkey = results[4];
            _userId = results[5];
            _password = results[6];
            _companyId = results[7];
            _glueProject = results[8];


            // The checks run in order, and the first missing value stops with its own message.
            if (string.IsNullOrEmpty(_glueUrl))
                throw new ApplicationException("The Glue URL must be configured!");

            if (string.IsNullOrEmpty(_companyId))
                throw new ApplicationException("The Glue Company Id must be configured");

            if (string.IsNullOrEmpty(_glueAPIkey))
                throw new ApplicationException("The Glue API Key must be configured");

            if (string.IsNullOrEmpty(_glueSecretkey))
                throw new ApplicationException("The Glue Secret Key must be configured");

            if (string.IsNullOrEmpty(_userId))
                throw new ApplicationException("The Glue UserId must be configured!");

            if (string.IsNullOrEmpty(_password))
                throw new ApplicationException("The Glue Password must be configured!");

            if (string.IsNullOrEmpty(_glueProject))
                throw new ApplicationException("The Glue Project must be configured!");


            try
            {
                // Only parses the URL to validate its format; the Uri object itself is not used.
                var uri = new Uri(_glueUrl);
            }
            catch
            {
                throw new ApplicationException("The Glue URL: " + _glueUrl + " was not in a valid format?");
            }

            // An empty value makes lookupGlueFolder return null, which makes findFiles scan the
            // whole project tree.
            _fromGlueFolder = t.GetParameterValue("Glue Root Download Folder (optional)", "");
            _recurse = t.GetParameterBool("Include Subfolders", false);
            _createSubFolders = t.GetParameterBool("Create Subfolders", false);
            _fileWildcards = t.GetParamStringList("File Wildcards");

            string dateFilterValue = t.GetParameterValue("Date Filter", "All Files");
            // Any value other than the exact text "All Files" turns the date filter on.
            _dateFilter = (dateFilterValue != "All Files");
            if (_dateFilter)
            {
                _numberOfDays = t.GetParameterDouble("Number of Days", 1.0);
            }

            _localPath = t.GetParameterValue("Destination Path");
            // The raw parameter is resolved against the task and the artifact folder before use;
            // Execute creates the folder if it is missing.
            _localPath = TaskUtilities.ParseFolder(_localPath, t, _artifactPath);

        }

        /// <summary>
        /// Each file has its own try block, so a failure increments _fails and the loop moves on to
        /// the next file.
        /// </summary>
        private void downloadFiles(GlueClient client, IList<GlueModelToDownload> filesToDownload)
        {
            log("Downloading " + filesToDownload.Count.ToString() + " file(s).");

            for (int i = 0; i < filesToDownload.Count; i++)
            {
                try
                {
                    var currentFile = filesToDownload[i].File;

                    // Node names arrive URL-encoded; for example, "My%20Model.rvt" becomes "My
                    // Model.rvt", and a '+' also decodes to a space.
                    string name = HttpUtility.UrlDecode(currentFile.name);

                    log(string.Format("Downloading file ({0}/{1}): ", i+1, filesToDownload.Count) + name + " v" + currentFile.version.ToString());
                    log(" => Node Info: Action Id: " + currentFile.action_id + ", Object Id: " + currentFile.object_id + ", Version Id: " + currentFile.version_id, false);

                    // DownloadModel works from this model object, so the node's object and version
                    // ids are copied into it.
                    GlueModel model = new GlueModel();
                    model.model_id = currentFile.object_id;
                    model.model_version_id = currentFile.version_id;
                    model.model_name = name;
                    model.created_date = currentFile.created_date;

                    string folder = _localPath.TrimEnd(new char[] { '/', '\\' });

                    // With Create Subfolders, a RelativePath of "/Arch/L1" is trimmed to "Arch/L1"
                    // and becomes "<dest>\Arch/L1".
                    if (_createSubFolders && !string.IsNullOrEmpty(filesToDownload[i].RelativePath))
                    {
                        folder = Path.Combine(folder, filesToDownload[i].RelativePath.TrimStart(new char[] { '/', '\\' }));

                        // Stops a relative path containing ".." from resolving outside the
                        // destination; the exception is counted as a failed file.
                        if (!isInsideFolder(_localPath, folder))
                            throw new ApplicationException("The Glue folder '" + filesToDownload[i].RelativePath + "' would be outside the destination path.");

                        if (!Directory.Exists(folder))
                        {
                            log("Creating folder: " + folder);
                            Directory.CreateDirectory(folder);
                        }
                    }

                    string file = Path.Combine(folder, name);

                    // The decoded name could contain separators or "..", so the final path is
                    // checked against its folder too.
                    if (!isInsideFolder(folder, file))
                        throw new ApplicationException("The Glue file name '" + name + "' would be outside the destination path.");

                    // An existing local copy is removed first, so each run leaves the freshly
                    // downloaded file.
                    if (File.Exists(file))
                    {
                        log("File already exists. Deleting..." + file, false);
                        File.Delete(file);
                    }

                    // Connectivity errors are retried until attempt exceeds attempts, which allows
                    // up to three tries in total; any other error fails the file at once.
                    int attempts = 2; int attempt = 0;
                    bool go = true;
                    while (go)
                    {
                        try
                        {
                            string fullFile = client.DownloadModel(model, folder);
                            // Dates up to the year 2000, including DateTime.MinValue, are not
                            // written, so the file keeps its download time.
                            if (model.created_date.Year > 2000)
                            {
                                File.SetLastWriteTimeUtc(fullFile, model.created_date);
                            }
                            // Only successful downloads are recorded as task outputs, which
                            // ShouldUploadFiles may later upload.
                            this._currentTask.OutputFiles.Add(fullFile);
                            _success++;
                            go = false;
                        }
                        catch (GlueConnectivityException ex)
                        {
                            log("Encountered connectivity issue: " + ex.Message, false);
                            attempt++;
                            // "throw;" keeps the original stack trace for the outer catch, which
                            // logs it.
                            if (attempt > attempts)
                                throw;

                            log("Retrying...");
                        }
                        catch (Exception ex)
                        {
                            // Logged and rethrown, so the outer catch counts the failure.
                            log("Encountered Issue with Glue Download: " + ex.GetType().Name + ": " + ex.Message);
                            throw;
                        }

                    }

                }
                catch (Exception ex)
                {
                    // Every per-file exception ends here and is counted, so the loop continues
                    // with the remaining files.
                    _fails++;
                    log(" => Error downloading file: " + ex.GetType().Name + ": " + ex.Message);
                    log(" => " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute and given a trailing separator, and the comparison ignores
        /// case; "C:\Out\..\x.rvt" becomes "C:\x.rvt\", which does not start with "C:\Out\", so the
        /// result is false. The separator also stops "C:\Output" from matching "C:\Out".
        /// </summary>
        private static bool isInsideFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(new char[] { '/', '\\' }) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path).TrimEnd(new char[] { '/', '\\' }) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private IList<GlueModelToDownload> findFiles(GlueClient client, GlueProject project)
        {
            var filesToDownload = new List<GlueModelToDownload>();

            // lookup the starting from folder:
            GlueNode startingGlueFolder = lookupGlueFolder(client, project);
            
            List<GlueNode> nodesToCheck = new List<GlueNode>();

            // With no starting folder, each top-level node of the project tree is scanned; with
            // one, only that folder is scanned.
            if (startingGlueFolder == null)
                nodesToCheck.AddRange(project.folder_tree);
            else
                nodesToCheck.Add(startingGlueFolder);

            foreach(var node in nodesToCheck)
            {
                // An empty starting relative path means the scanned node's own name is not part of
                // RelativePath; its subfolders add "/name" segments.
                addToDownloadList(client, node, _recurse, "", filesToDownload);
            }

            // The full model list is fetched only for logging and does not affect the returned
            // list.
            IList<GlueModel> models = client.GetModelList(project, false, false);
            foreach(var model in models)
            {
                log("Model info: " + model.model_name + " model id: " + model.model_id + " version id: " + model.model_version_id + " parent folder id: " + model.parent_folder_id);            
            }

            return filesToDownload;
        }

        /// <summary>
        /// Depth-first walk that appends matching models with their folder path, for example
        /// "/Arch/L1", built from the folders descended through.
        /// </summary>
        private void addToDownloadList(GlueClient client, GlueNode parent, bool recurse, string relativePath, List<GlueModelToDownload> allToDownload)
        {
            log("Searching for files in folder: " + relativePath + "/" + parent.name);
            
            if (parent.folder_contents != null)
            {
                foreach (var node in parent.folder_contents)
                {
                    // When recurse is false, folders fail this test and fall into the next branch,
                    // where they are logged as ignored.
                    if (node.type.ToUpper() == "FOLDER" & recurse)
                    {
                        addToDownloadList(client, node, recurse, relativePath + "/" + node.name, allToDownload);
                    }
                    else if (node.type.ToUpper() != "MODEL")
                    {
                        log("NOTE: Ignoring node type: " + node.type + ": " + node.name, false);
                        continue;
                    }
                    else if (extensionMatch(node))
                    {
                        if (_dateFilter)
                        {
                            // Costs one extra service call per matching model; with _numberOfDays
                            // 2, a model modified before UtcNow minus 2 days is skipped.
                            GlueModel model = client.GetModelInfo(node.object_id, true, null);
                            if (model.modified_date < DateTime.UtcNow.AddDays(-1 * _numberOfDays))
                            continue;
                        }
                        
                        allToDownload.Add(new GlueModelToDownload { File = node, RelativePath = relativePath});
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if the node name matches any entry in the File Wildcards list; empty
        /// entries are ignored.
        /// </summary>
        private bool extensionMatch(GlueNode node)
        {
            // Only the exact entry "*.*" takes this shortcut; other patterns are checked one by
            // one.
            if (_fileWildcards.Contains("*.*")) return true;
            foreach (string ext in _fileWildcards)
            {
                if (!string.IsNullOrEmpty(ext))
                {
                    // An entry without '*' is a suffix test that ignores case, so ".rvt" matches
                    // "Tower.RVT".
                    if (!ext.Contains("*"))
                    {
                        // legacy test:
                       if (node.name.ToUpper().EndsWith(ext.ToUpper())) return true;
                    }
                    else
                    {
                        // "*.rvt" becomes "^(.+)\.rvt$" ignoring case, with the rest of the text
                        // escaped literally; each '*' needs at least one character, so "*.rvt"
                        // does not match ".rvt".
                        var rx = new Regex("^" + Regex.Escape(ext.Replace("*", "QQQQQQ")).Replace("QQQQQQ", "(.+)") + "$", RegexOptions.IgnoreCase);
                        if (rx.IsMatch(node.name)) return true;
                    }
                }

            }
            return false;
        }

        /// <summary>
        /// Walks the slash-separated Root Download Folder path one segment at a time and returns
        /// the last folder found, or null when no path is set.
        /// </summary>
        private GlueNode lookupGlueFolder(GlueClient client, GlueProject thisProject)
        {
            if (string.IsNullOrEmpty(_fromGlueFolder))
                return null;


            GlueProject project = thisProject;
            // Fetches the project again only when the given project has no folder tree loaded.
            if (project.folder_tree == null)
            {
                project = client.GetProjectInfo(thisProject.project_id);
            }

            // Both separators are accepted and empty segments are dropped, so "/Design//Arch/"
            // gives "Design" and "Arch".
            string[] folderNames = _fromGlueFolder.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

            var folder_tree = project.folder_tree;
            var folders = project.folder_tree.Where(f => f.type == "FOLDER").ToList();

            // The first segment may also be found inside a top-level "Models" folder when it is
            // not at the top level itself.
            GlueNode modelsfolder = project.folder_tree.FirstOrDefault(f => f.type == "FOLDER"  && f.name == "Models");

            GlueNode child = null;
            for (int i = 0; i < folderNames.Length; i++)
            {
                var folderName = folderNames[i];
                child = folder_tree.FirstOrDefault(f => f.type == "FOLDER"  && folderNameMatch(f.name, folderName));
                if (child == null)
                {
                    if (i == 0 && modelsfolder != null)
                    {
                        child = modelsfolder.folder_contents.FirstOrDefault(f => f.type == "FOLDER" && folderNameMatch(f.name, folderName));
                    }

                    if (child == null)
                        throw new ApplicationException("Looking for Glue Folder '" + _fromGlueFolder + "' but could not find it! Existing Folders: " + string.Join(",", folders.Select(f=>f.name)));
                }

                log("  Found SubFolder: " + folderName);
                // Each later segment is searched only inside the folder just found.
                folder_tree = child.folder_contents;
            }

            return child;
        }

        private bool folderNameMatch(string f1, string f2)
        {
            if (f1.ToUpper() == f2.ToUpper())
                return true;

            // Workaround since Glue apparently replaces spaces with + in names, must double that in our comparisons 
            // when looking up the correct folder
            string f1_plus = f1.Replace(' ', '+');
            string f2_plus = f2.Replace(' ', '+');
            // "Phase 1" and "phase+1" both become "PHASE+1" here, so they match.
            if (f1_plus.ToUpper() == f2_plus.ToUpper())
                return true;

            return false;
        }

        private GlueProject lookupProject(GlueClient client)
        {
            log("Retrieving Project...");

            // A null result is treated as no access and stops the run with an
            // ApplicationException.
            GlueProject foundProject = client.GetProjectInfo(_glueProject);

            if (foundProject == null)
            {
                throw new ApplicationException("The specified Glue Project was not accessible?");
            }

            log("Retrieved Project: " + foundProject.project_name);
            return foundProject;
        }
        #endregion

        #region Logging

        private void log(string msg)
        {
            log(msg, true);
        }

        /// <summary>
        /// Messages are dropped when no task is set; visible false keeps detail-level lines apart
        /// from the main log.
        /// </summary>
        private void log(string msg, bool visible)
        {
            if (_currentTask != null)
            {
                _currentTask.AddToLog(msg, visible);
            }
        }

        #endregion


        /// <summary>
        /// Handles only assembly names containing "IMAGINIT.GLUE" or "RESTSHARP", in any letter
        /// case, and returns null otherwise so normal resolution failure continues.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name.ToUpper().Contains("IMAGINIT.GLUE") || args.Name.ToUpper().Contains("RESTSHARP"))
            {
                string thisExeFile = Assembly.GetExecutingAssembly().Location;
                var folder = Path.GetDirectoryName(thisExeFile);

                // The simple name is the text before the first comma; "RestSharp, Version=...,
                // Culture=..." gives "RestSharp.dll" in this assembly's folder.
                string path = args.Name.Substring(0, args.Name.IndexOf(','));
                path = Path.Combine(folder, path + ".dll");

                if (File.Exists(path))
                {
                    return Assembly.LoadFrom(path);
                }
            }
            return null;
        }


    }

    /// <summary>
    /// Pairs a Glue model node with the folder path it was found under, which downloadFiles uses
    /// when Create Subfolders is on.
    /// </summary>
    internal class GlueModelToDownload
    {
        public string RelativePath { get; set; }
        public GlueNode File { get; set; }
    }

    internal class HttpWebUtils
    {
        /// <summary>
        /// Uses reflection to reach an internal System.Net settings object and set its
        /// useUnsafeHeaderParsing field to true; it returns true only when the type, the instance
        /// and the field are all found.
        /// </summary>
        internal static bool SetAllowUnsafeHeaderParsing20()
        {
            //Get the assembly that contains the internal class
            Assembly aNetAssembly = Assembly.GetAssembly(typeof(System.Net.Configuration.SettingsSection));
            if (aNetAssembly != null)
            {
                //Use the assembly in order to get the internal type for the internal class
                Type aSettingsType = aNetAssembly.GetType("System.Net.Configuration.SettingsSectionInternal");
                if (aSettingsType != null)
                {
                    //Use the internal static property to get an instance of the internal settings class.
                    //If the static instance isn't created allready the property will create it for us.
                    object anInstance = aSettingsType.InvokeMember("Section",
                      BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic, null, null, new object[] { });

                    if (anInstance != null)
                    {
                        //Locate the private bool field that tells the framework is unsafe header parsing should be allowed or not
                        FieldInfo aUseUnsafeHeaderParsing = aSettingsType.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (aUseUnsafeHeaderParsing != null)
                        {
                            aUseUnsafeHeaderParsing.SetValue(anInstance, true);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

    }
}
