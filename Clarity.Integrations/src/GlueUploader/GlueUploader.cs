/*
 * Task plug-in that uploads local files to a Glue project, sending only files that Glue lacks by
 * name or that are newer than Glue's modified date. Execute runs the steps in a fixed order.
 * getGlueConfig loads project settings and task parameters into fields, and validateFolders checks
 * and resolves the source folder. getFiles collects matching files, then the client logs in.
 * matchFiles pairs each file with an existing Glue model, and updateFiles uploads whatever is
 * missing or stale. The steps share state through instance fields, so each one relies on the
 * earlier ones having run for the same task. ApplicationException carries messages meant for the
 * user; any other exception is reported as unexpected.
 */
using IMAGINiT.GlueAdapter;
using System;
using System.Collections.Generic;
using System.Linq;
using Telsavia.PluginAPI;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks;
using System.Reflection;
using System.IO;
using Clarity.TaskPlugInUtility;
using System.Security.Principal;
using Task = Telsavia.PluginAPI.Task;

namespace Clarity.GlueUploader
{
    public class GlueUploader : ITaskProcessor, IWindowsPlugIn
    {

        /// <summary>
        /// Set at the start of Execute. log writes nothing while this is null, and
        /// getFilesFromFolder writes to it directly.
        /// </summary>
        private Task _currentTask = null;

        //
        // Properties from Project Settings
        //
        private string _glueUrl = null;
        private string _glueAPIkey = null;
        private string _glueSecretkey = null;
        private string _userId = null;
        private string _password = null;
        private string _companyId = null;
        private string _glueProject = null;

        // Glue Specific stuff
        private IMAGINiT.GlueAdapter.GlueProject _glueProjectObject = null;

        //
        // Properties from the task itself
        //
        private string _targetGlueFolder = null;
        private GlueNode _targetGlueFolderNode = null;
        /// <summary>
        /// _searchFrom keeps the default NotApplicable unless getGlueConfig finds the older 'Search
        /// From Folder' parameter; NotApplicable means Local Folder is used directly as
        /// _fromFolder.
        /// </summary>
        public enum SearchFromEnum { NotApplicable, ProjectArtifacts, ModelArtifacts, ProjectWorkingFolder, Custom }

        /// <summary>
        /// Filled from the server setting 'Project Artifact Path' on every run, including new-style
        /// tasks, where it is passed to token parsing.
        /// </summary>
        private string _serverArtifactPath = null;
        /// <summary>
        /// Set only by validateFolders, and only in the ProjectArtifacts and ModelArtifacts modes;
        /// getConfiguredFolder reads it in those same modes.
        /// </summary>
        private string _projectArtifactPath = null;
        private SearchFromEnum _searchFrom;
        private string _fileSearch = null;
        private string _fromFolder = null;
        private bool _lookAtFileArtifacts = false;
        private bool _lookAtProjectArtifacts = false;
        private string _localSubFolder = null;

        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(),
                "Upload Local Files to Classic BIM360 Glue (only upload files that are more recent than existing files)",
                GetHelpURL(), true, "", null, PlugIn.defaultWindowsPlatformBeforeOAuthsImplemented, "Synchronization", "Glue Upload");
        }

        public string[] GetCapabilities()
        {
            return new string[] {"GlueUploader"};
        }

        public string GetHelpURL()
        {
            return @"index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FSynchronization%2FGlue_Upload.htm";
        }

        public string GetConfiguration()
        {
            try
            {
                // If the resource name is not found, the stream is null and the StreamReader
                // constructor throws, so the catch returns null instead of configuration text.
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.Integrations.GlueUploaderConfig.xml");
                string resultText = null;
                using (StreamReader reader = new StreamReader(stream))
                {
                    resultText = reader.ReadToEnd();
                }
                return resultText;
            }
            catch
            {
                return null;
            }
        }

        public string GetSupportedScopes()
        {
            return "Project";
        }

        public bool CanProcess(string taskType)
        {
            // Comparison goes through ToUpper, so 'GlueUploader' and 'glueuploader' both qualify.
            return taskType.ToUpper() == "GLUEUPLOADER";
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

                // Removing the handler before adding it keeps exactly one subscription when
                // Execute runs more than once in the same application domain.
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

                // Must run first, because validateFolders and getFiles read _searchFrom,
                // _localSubFolder, _fromFolder and _serverArtifactPath, which this call fills.
                getGlueConfig(t);

                validateFolders(t);

                // Get the list of files that we want to look at
                IList<FileToUpload> uploadFiles = getFiles(t);

                GlueClient client = new GlueClient(_glueUrl, "", _glueAPIkey, _glueSecretkey, _companyId);

                log("Signing in to Glue Project");
                client.Login(_userId, _password);
                log("Sign in successful. Matching Files.");

                // Must precede updateFiles: it sets each file's Model and also fills
                // _glueProjectObject and _targetGlueFolderNode, which the uploads use.
                matchFiles(client, uploadFiles);

                updateFiles(client, uploadFiles);

                return true;
            }
            catch (ApplicationException ae)
            {
                // ApplicationException messages are written for users, so they go to ErrorMessage
                // unchanged; other exceptions get their type name and a pointer to the logs.
                t.ErrorMessage = ae.Message;
                log("Error: " + t.ErrorMessage);
                return false;
            }
            catch (Exception e)
            {
                t.ErrorMessage = "Unexpected error: " + e.GetType().Name + ": " + e.Message + " -> there may be more information in the log or Revit Journal.";
                log(t.ErrorMessage);
                return false;
            }
        }


        public void Initialize(ExecuteContext context, PluginExtraData extraData)
        {

        }

        #region Private Methods

        /// <summary>
        /// Chooses _fromFolder according to the search mode and throws ApplicationException when
        /// the folder is missing or unreadable. The older modes are checked on the raw paths,
        /// before token parsing.
        /// </summary>
        private void validateFolders(Task t)
        {

            // Look at Server Artifacts - basically go from P360 Artifacts folder to the project artifacts folder
            if (_searchFrom == SearchFromEnum.ProjectArtifacts || _searchFrom == SearchFromEnum.ModelArtifacts)
            {
                if (!Directory.Exists(_serverArtifactPath))
                {
                    throw new ApplicationException("The server artifact path: '" + _serverArtifactPath + "' does not exist or is not accessible by task user: " + WindowsIdentity.GetCurrent().Name + " on server " + Environment.MachineName);
                }

                // For example, an artifact path \\srv\Art and project P1 give
                // \\srv\Art\Projects\P1.
                _projectArtifactPath = Path.Combine(_serverArtifactPath, "Projects", t.Project);

                if (!Directory.Exists(_projectArtifactPath))
                {
                    throw new ApplicationException("The project artifact path: '" + _projectArtifactPath + "' does not exist or is not accessible by task user: " + WindowsIdentity.GetCurrent().Name + " on server " + Environment.MachineName);
                }

                // the 'from folder' is our project artifact path
                _fromFolder = _projectArtifactPath;
            }

            // Look at the project's working folder
            if (_searchFrom == SearchFromEnum.ProjectWorkingFolder)
            {
                // The working folder comes from the task's AbsoluteTarget, so only projects with a
                // file-system target pass this check.
                if (!Directory.Exists(t.AbsoluteTarget))
                {
                    throw new ApplicationException("The project working folder: " + t.AbsoluteTarget + " does not exist or is not accessible by task user: " + WindowsIdentity.GetCurrent().Name + " (NOTE: Only file-based projects support this option)");
                }

                // The from folder is the project working folder
                _fromFolder = t.AbsoluteTarget;
            }

            if (_searchFrom == SearchFromEnum.Custom)
            {
                if (!Directory.Exists(_localSubFolder))
                {
                    throw new ApplicationException("The specified CUSTOM folder: " + _localSubFolder + " does not exist or is not accessible by task user: " + WindowsIdentity.GetCurrent().Name);
                }
                _fromFolder = _localSubFolder;
            }

            // Now, parse tokens
            _fromFolder = TaskUtilities.ParseFolder(_fromFolder, t, _serverArtifactPath);

            // We might have a 'new-style' setup for the task: WE ARE ASSUMING VERY CAREFULLY THAT THIS PATH IS A VALID PATH UNDER THE JOB FOLDER!!!!!!!!
            if (_searchFrom == SearchFromEnum.NotApplicable && !Directory.Exists(_fromFolder))
            {
                // Only the new-style setup is checked after ParseFolder has expanded tokens in the
                // Local Folder value.
                throw new ApplicationException("The specified FROM FOLDER: " + _fromFolder + " does not exist or is not accessible by task user: " + WindowsIdentity.GetCurrent().Name);
            }
        }

        /// <summary>
        /// First sorts the matched files. A file is uploaded when it has no Glue model, or when its
        /// UTC date is later than the model's modified_date; equal dates count as up to date.
        /// Uploads then run one at a time, and an exception from UploadModel stops the rest and
        /// reaches Execute's catch.
        /// </summary>
        private void updateFiles(GlueClient client, IList<FileToUpload> files)
        {
            List<FileToUpload> uploads = new List<FileToUpload>();

            // Look at all filse and determine what we need to upload
            foreach (FileToUpload file in files)
            {
                if (file.Model == null)
                {
                    log("  " + file.Name + " does not exist in Glue. Will be uploaded.");
                    uploads.Add(file);
                    continue;
                }

                // NOTE: we need to look at the modified date since that results in new versions; created is always
                // the file that was uploaded and any new revsions that were uploaded do not change the create date
                if (file.UTCFileDate > file.Model.modified_date)
                {
                    // Example: a local file at 10:05 UTC against a Glue modified_date of 10:00 is
                    // uploaded, while a file at 10:00 is skipped.
                    log("  " + file.Name + " is more recent than the Glue file. Will be uploaded.");
                    uploads.Add(file);
                    continue;
                }

                log("  " + file.Name + " is up-to-date in Glue. (File: " + file.UTCFileDate.ToString() + " / Glue: " + file.Model.modified_date.ToString() + " - NOTE: Created: " + file.Model.created_date.ToString() + ")");
            }

            log("There are " + uploads.Count.ToString() + " file(s) to upload.");

            // Now actually perform uploads
            int c = 0;

            foreach (FileToUpload file in uploads)
            {
                c++;

                log("  Uploading: " + file.Name);
                // Targets _targetGlueFolderNode, which is null when no Glue subfolder was
                // configured.
                client.UploadModel(_glueProjectObject, _targetGlueFolderNode, file.FullPath);
            }

            if (uploads.Count > 0)
            {
                log("Uploads Completed.");
            }
        }

        /// <summary>
        /// Loads the Glue project and its model list and resolves the target folder. Each file then
        /// gets the first model with the same name, ignoring case. When a target folder is set, a
        /// model only counts if its parent_folder_id equals that folder's object_id. Files left
        /// with a null Model are treated as new by updateFiles.
        /// </summary>
        private void matchFiles(GlueClient client, IList<FileToUpload> files)
        {

            // Get Glue info
            log("Retrieving Glue Project.");
            _glueProjectObject = client.GetProjectInfo(_glueProject);


            // Get Glue files
            log("Retrieving Glue Project Files.");
            IList<GlueModel> glueFiles = client.GetModelList(_glueProjectObject, false, false);
            log("There are " + glueFiles.Count.ToString() + " existing files in Glue.");


            // Now, if the user specified a folder, then lets make sure it exists
            _targetGlueFolderNode = lookupTargetGlueFolder(client, _glueProjectObject);

            // Look for matches
            foreach (FileToUpload file in files)
            {
                if (_targetGlueFolderNode != null)
                {
                    file.Model = glueFiles.FirstOrDefault(m => m.parent_folder_id == _targetGlueFolderNode.object_id && m.model_name.ToUpper() == file.Name.ToUpper());
                } else
                {
                    file.Model = glueFiles.FirstOrDefault(m => m.model_name.ToUpper() == file.Name.ToUpper());
                }
            }
        }

        /// <summary>
        /// Walks the configured path one segment at a time, splitting on either slash and dropping
        /// empty pieces, so '/Design\Arch/' gives Design then Arch. Each segment is matched by
        /// name, ignoring case, among FOLDER nodes at the current level. Only the first segment may
        /// also be found inside a top-level folder named exactly 'Models'. The method returns the
        /// last matched node, or null when the path is empty or made only of slashes.
        /// </summary>
        private GlueNode lookupTargetGlueFolder(GlueClient client, GlueProject thisProject)
        {
            if (String.IsNullOrEmpty(_targetGlueFolder))
            {
                return null;
            }

            // Reload project info
            GlueProject theProject = client.GetProjectInfo(thisProject.project_id);

            string[] folders = _targetGlueFolder.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            List<GlueNode> currNodes = theProject.folder_tree;

            // Only top-level folders are listed, and only for the error message when a segment is
            // not found.
            List<GlueNode> existingFolders = theProject.folder_tree.Where(f => f.type == "FOLDER" ).ToList();

            GlueNode rootFolder = theProject.folder_tree.FirstOrDefault(f => f.type == "FOLDER" && f.name == "Models");
            GlueNode folder = null;

            for (int i = 0; i < folders.Length; i++)
            {
                string folderName = folders[i];

                // Look for the folder
                folder = currNodes.FirstOrDefault(f => f.type == "FOLDER" && f.name.ToUpper() == folderName.ToUpper());

                if (folder == null)
                {
                    // First folder maybe under our 'Models' folder
                    if (i == 0 && rootFolder != null)
                    {
                        folder = rootFolder.folder_contents.FirstOrDefault(f => f.type == "FOLDER" && f.name.ToUpper() == folderName.ToUpper());
                    }

                    if (folder == null)
                    {
                        // Any missing segment stops the whole run; the message names the full
                        // configured path, not just the segment that failed.
                        throw new ApplicationException("Looking for Glue Folder '" + _targetGlueFolder + "' but could not find it! Existing Folders: " + string.Join(",", existingFolders.Select(f => f.name)));
                    }
                }

                log("  Found SubFolder: " + folderName);

                currNodes = folder.folder_contents;
            }

            return folder;

        }

        /// <summary>
        /// Rebuilds the search folder from the raw settings for the older modes. Only NotApplicable
        /// uses the token-parsed _fromFolder. For example, ProjectArtifacts with subfolder Exports
        /// gives \\srv\Art\Projects\P1\_ProjectArtifacts\Exports.
        /// </summary>
        private string getConfiguredFolder(Task t)
        {
            string folder = null;

            switch (_searchFrom)
            {
                case SearchFromEnum.ProjectArtifacts:
                    folder = Path.Combine(_projectArtifactPath, "_ProjectArtifacts");
                    if (!String.IsNullOrEmpty(_localSubFolder))
                    {
                        folder = Path.Combine(folder, _localSubFolder);
                    }
                    break;
                case SearchFromEnum.ModelArtifacts:
                    folder = _projectArtifactPath;
                    if (!String.IsNullOrEmpty(_localSubFolder))
                    {
                        folder = Path.Combine(folder, _localSubFolder);
                    }
                    break;
                case SearchFromEnum.ProjectWorkingFolder:
                    folder = t.AbsoluteTarget;
                    if (!String.IsNullOrEmpty(_localSubFolder))
                    {
                        folder = Path.Combine(folder, _localSubFolder);
                    }
                    break;
                case SearchFromEnum.Custom:
                    // In Custom mode the local subfolder is the whole path, not a path relative to
                    // some base.
                    folder = _localSubFolder;
                    break;
                default:
                    folder = _fromFolder;
                    break;
            }

            return folder;
        }

        private IList<FileToUpload> getFiles(Task t)
        {
            List<FileToUpload> all = new List<FileToUpload>();

            string folder = getConfiguredFolder(t);

            log("Looking in: " + folder);

            getFilesFromFolder(folder, all);

            return all;
        }
        /// <summary>
        /// A missing folder is logged and yields no files rather than an error. The search pattern
        /// is split on ';' or ',' and each piece is searched in all subdirectories. A path matched
        /// by several patterns is kept once, comparing paths while ignoring case, so '*.nwd;*.NWD'
        /// lists each file once.
        /// </summary>
        private void getFilesFromFolder(string folder, IList<FileToUpload> found)
        {
            if (!Directory.Exists(folder))
            {
                log("  ==>The specified folder does not exist.");
                return;
            }

            string[] filespecs = _fileSearch.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);

            int count = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string fs in filespecs)
            {
                foreach (string f in Directory.GetFiles(folder, fs, SearchOption.AllDirectories))
                {

                    // Exclude BIMproject360 Artifacts from searches (unless that's where they are looking)
                    if (!folder.ToUpper().Contains("_PROJECTARTIFACT") && f.ToUpper().Contains("_PROJECTARTIFACT"))
                    {
                        continue;
                    }

                    if (!seen.Add(f))
                    {
                        continue;
                    }

                    // GetFiles returns paths that begin with the search folder, so cutting that
                    // prefix and trimming separators turns C:\Work plus C:\Work\Sub\a.nwd into
                    // Sub\a.nwd.
                    string relativePath = f.Substring(folder.Length).Trim('\\', '/');
                    _currentTask.AddToLog("Found File: " + relativePath, true);
                    found.Add(new FileToUpload(f) { RelativePath = relativePath });
                    count++;

                }
            }

            log("  Found " + count.ToString() + " file(s)");

        }

        /// <summary>
        /// Reads the Glue settings for the project named by the Clarity.ProjectExternalId
        /// parameter, then reads the task options. The array indexes below follow the order of
        /// settingsToLookup, so reordering that list shifts every index. Any missing required value
        /// throws ApplicationException.
        /// </summary>
        private void getGlueConfig(Task t)
        {

            ITaskManager taskManager = DistributedTasksFactory.GetTaskManager(t.Server, TaskManagerConsts.TaskServerProcessingTypes.ClientBackgroundServer.ToString(), log, null);

            string[] settingsToLookup = { "UseGlue", "Server", "ViewerURL", "APIKey*", "SecretKey*", "UserID", "Password*", "CompanyID", "ProjectID" };
            string[] glueSettings = taskManager.GetSettingsMgr().LookupProjectSettings(t.GetParameterValue("Clarity.ProjectExternalId"), "Glue", settingsToLookup);

            // Always get Project Artifact Folder (useful for migration of old tasks to new tasks)
            _serverArtifactPath = taskManager.GetSettingsMgr().LookupServerSetting("Project Artifact Path");

            // Validate Glue settings
            string useGLue = glueSettings[0];

            // An empty value or 'false' in any case stops the run; any other value, such as 'True'
            // or '1', lets it continue.
            if (String.IsNullOrEmpty(useGLue) || useGLue.ToUpper() == "FALSE")
            {
                throw new ApplicationException("The project is not configured to use Glue!");
            }

            _glueUrl = glueSettings[1];
            _glueAPIkey = glueSettings[3];
            _glueSecretkey = glueSettings[4];
            _userId = glueSettings[5];
            _password = glueSettings[6];
            _companyId = glueSettings[7];
            _glueProject = glueSettings[8];

            if (String.IsNullOrEmpty(_glueUrl))
            {
                throw new ApplicationException("The Glue URL must be configured!");
            }

            if (String.IsNullOrEmpty(_companyId))
            {
                throw new ApplicationException("The Glue Company Id must be configured");
            }

            if (String.IsNullOrEmpty(_glueAPIkey))
            {
                throw new ApplicationException("The Glue API Key must be configured");
            }

            if (String.IsNullOrEmpty(_glueSecretkey))
            {
                throw new ApplicationException("The Glue Secret Key must be configured");
            }

            if (String.IsNullOrEmpty(_userId))
            {
                throw new ApplicationException("The Glue UserId must be configured!");
            }

            if (String.IsNullOrEmpty(_password))
            {
                throw new ApplicationException("The Glue Password must be configured!");
            }

            if (String.IsNullOrEmpty(_glueProject))
            {
                throw new ApplicationException("The Glue Project must be configured!");
            }


            // Validate Url
            try
            {
                // The Uri constructor throws on relative or malformed text. Rethrowing as
                // ApplicationException lets Execute report the message as it stands.
                new Uri(_glueUrl);
            } catch 
            {
                throw new ApplicationException("The Glue URL: " + _glueUrl + " was not in a valid format?");
            }

            // Collect other task options

            _fileSearch = t.GetParameterValue("File Search Pattern", "");
            if (String.IsNullOrEmpty(_fileSearch))
            {
                throw new ApplicationException("You must specify a file search pattern!");
            }

            // Determine if we are using the OLD VERSION of the TASK
            if (!String.IsNullOrEmpty(t.GetParameterValue("Search From Folder", "")))
            {
                // A non-empty 'Search From Folder' marks the older task style, which sets
                // _searchFrom and the local and Glue subfolders. Otherwise _searchFrom stays
                // NotApplicable and 'Local Folder' goes straight into _fromFolder.
                log("We have an OLD-style GlueUpload!!!");

                // The value is read as SearchFromEnum, with ProjectArtifacts passed as the
                // default.
                _searchFrom = t.GetParameterEnum<SearchFromEnum>("Search From Folder", SearchFromEnum.ProjectArtifacts);

                _lookAtFileArtifacts = (_searchFrom == SearchFromEnum.ModelArtifacts);
                _lookAtProjectArtifacts = (_searchFrom == SearchFromEnum.ProjectArtifacts);

                _localSubFolder = t.GetParameterValue("Local Folder/SubFolder");
                _targetGlueFolder = t.GetParameterValue("Glue SubFolder");

                // Custom mode uses _localSubFolder as the entire source path, so it cannot be
                // empty.
                if (_searchFrom == SearchFromEnum.Custom && String.IsNullOrEmpty(_localSubFolder))
                {
                    throw new ApplicationException("If you specify a CUSTOM folder, you must specify that folder in the 'Local Folder/SubFolder' field");
                }

            } else
            { 
                // Use the new folder option
                _fromFolder = t.GetParameterValue("Local Folder");
            }

        }

        private void log(string msg)
        {
            if (_currentTask != null)
            {
                _currentTask.AddToLog(msg, true);
            }
        }


        /// <summary>
        /// Acts only on failed loads whose name contains IMAGINIT.GLUE or RESTSHARP, in any case.
        /// It takes the simple name before the first comma, so 'RestSharp, Version=...,
        /// Culture=neutral' becomes RestSharp.dll in this plug-in's own directory. It loads that
        /// file if it exists and otherwise returns null, leaving the load to fail as usual.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name.ToUpper().Contains("IMAGINIT.GLUE") || args.Name.ToUpper().Contains("RESTSHARP"))
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string name = args.Name.Substring(0, args.Name.IndexOf(','));
                
                name = Path.Combine(path, name + ".dll");

                if (File.Exists(name))
                {
                    return Assembly.LoadFrom(name);
                }
            }

            return null;
        }

        #endregion
    }
}
