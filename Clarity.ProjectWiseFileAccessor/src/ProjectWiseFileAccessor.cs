/*
 * Implements the ProjectWise back end of the file accessor interfaces and is exported through MEF
 * under the project name PROJECTWISE. Initialize reads plugin settings and checks that a
 * ProjectWise bridge object can be built. InitializeProjectData must then set the server,
 * datasource and credentials that later calls use. Each query, upload or download call first
 * rewrites its path into pw:\\server:datasource\ form with checkLogin, gets a logged-in bridge
 * from a per-settings cache through logIn, and resolves the target folder and document. Failures
 * are logged and reported as false, null or an empty result rather than thrown. Log output goes to
 * functions registered per thread, falling back to a default log function.
 */
using System.IO;
using System.Reflection;
using Clarity.DistributedTasks.TaskConfigHelpers;
using Clarity.FileAccessor;

namespace Clarity.ProjectWiseFileAccessor
{
    using ProjectWiseBridge;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Discovered through MEF as an IProjectFileAccessor; a host can pick it by the ProjectName
    /// metadata value PROJECTWISE, the same string DatabaseProjectLookup returns.
    /// </summary>
    [Export(typeof(IProjectFileAccessor))]
    [ExportMetadata("ProjectName", "PROJECTWISE")]
    public class ProjectWiseFileAccessor : IProjectFileAccessor, IProjectFileAccessorCreate, IProjectFileAccessorQuery, IProjectFileAccessorModify
    {
        #region Private Instance Members

        /// <summary>
        /// Copied from the project data in InitializeProjectData and later handed, with
        /// _cacheProject, to getAttributeMappingConfig when uploads write metadata; the value may
        /// be inline XML or a reference that AttributeMappingConfig.Read loads.
        /// </summary>
        private string _cachedConfigXML;

        private string _cacheProject;

        /// <summary>
        /// Static, so it serializes bridge creation in logIn across every instance of this accessor
        /// in the process, not just within one instance.
        /// </summary>
        private static readonly object _lockLogins = new object();

        /// <summary>
        /// Fallback log target, used when the calling thread has no function in _threadToLogin. It
        /// is set through DefaultLogFunction, or by Download when the download data carries a log.
        /// </summary>
        protected Action<string, bool> _logFunction;

        /// <summary>
        /// Maps a managed thread id to the log function registered on that thread, so concurrent
        /// callers sharing this accessor each log to their own target; emptied by ClearCache.
        /// </summary>
        private IDictionary<int, Action<string, bool>> _threadToLogin = new System.Collections.Concurrent.ConcurrentDictionary<int, Action<string, bool>>();

        /// <summary>
        /// Stays MinValue until Initialize stamps it, and while it is MinValue
        /// InitializeProjectData never clears the log map.
        /// </summary>
        private DateTime _lastCleanCache = DateTime.MinValue;

        /// <summary>
        /// Minutes between clears of _threadToLogin; checked only when InitializeProjectData runs.
        /// </summary>
        private readonly double _cleanCacheInterval = 60;

        /// <summary>
        /// Connection settings for the current project, replaced as a whole by
        /// InitializeProjectData. Its Server and DataSource drive both the path rewriting in
        /// checkLogin and the cache key in logIn.
        /// </summary>
        private ProjectWisePluginSettings _settingsForClarityProject = new ProjectWisePluginSettings();

        /// <summary>
        /// Holds bridge instances keyed by ProjectWisePluginSettings.GetHash of the settings; the
        /// finalizer disposes them.
        /// </summary>
        private readonly ProjectWiseLoggedInSessionsCache _loginCache = new ProjectWiseLoggedInSessionsCache();

        private bool _checkOutForExistingFiles; // Default to Syncronize new version for existing files (replaces lastest version with released local file)

        /// <summary>
        /// Configs loaded from references, keyed by the upper-cased reference text; inline XML is
        /// parsed on each use and never stored here.
        /// </summary>
        private readonly Dictionary<string, AttributeMappingConfig> _attributeMappingConfigForProject = new Dictionary<string, AttributeMappingConfig>();

        /// <summary>
        /// When true, downloads go to the caller's target folder and checkouts go to the user temp
        /// folder; when false, an empty or null folder is passed to the bridge instead.
        /// </summary>
        private bool _overrideProjectWiseLocalPath; // Default to use ProjectWise working directory

        /// <summary>
        /// Both values come from settings in getPWSettings and are copied onto every bridge
        /// instance logIn creates; the interval starts at 120 minutes.
        /// </summary>
        public double _reloginIntervalInMinutes = 120;
        public bool _useIMSLogin = false;

        private enum TypeOfModelItems
        {
            Files = 0,
            Folders = 1
        }


        #endregion

        #region Constructor

        /// <summary>
        /// Repeats the field default, so the relogin interval is 120 minutes until Initialize
        /// parses a ReloginIntervalInMinutes setting.
        /// </summary>
        public ProjectWiseFileAccessor()
        {
            _reloginIntervalInMinutes = 120;
        }

        #endregion

        #region Desctructor

        /// <summary>
        /// Finalizer that disposes the cached bridge instances; every exception is swallowed,
        /// because an exception escaping a finalizer would end the process.
        /// </summary>
        ~ProjectWiseFileAccessor()
        {
            try
            {
                _loginCache?.DisposePWInstances();
            }
            catch { }
        }
        #endregion

        #region IProjectFileAccessor Methods

        bool IProjectFileAccessor.HasServerSettings => true;

        /// <summary>
        /// Reads plugin settings, then checks that a ProjectWise bridge object can be constructed.
        /// Any failure is only logged as fatal, so the method returns true whether or not the check
        /// succeeded. pwCheck is local to this method: the IMS flag and relogin interval set on it
        /// do not carry over, and logIn sets them again on each instance it creates.
        /// </summary>
        public bool Initialize(IDictionary<string, string> settings)
        {
            try
            {
                InfoExt(string.Format("ProjectWise file accessor Initialize"));
                // Must run before the probe, because the IMS flag and relogin interval applied to
                // pwCheck below come from these settings.
                getPWSettings(settings);
                // Attempt to find dll on system using basic bridge interface
                ProjectWise pwCheck = null;
                try
                {
                    pwCheck = new ProjectWise();
                }
                catch (Exception e)
                {
                    InfoExt($"Initialize unable to create ProjectWise: {e.GetType()} - {e.Message}. Retry with Bently Path");
                    try
                    {
                        // Fallback after the first construction fails. If the process PATH already
                        // names both install folders checked for, only a preload of dmscli.dll
                        // from the fixed install path is tried and pwCheck stays null. Otherwise
                        // the install bin folder is appended to this process's PATH and
                        // construction is retried once, with a second failure passing to the outer
                        // catch.
                        var path = Environment.GetEnvironmentVariable("PATH");
                        if (path.ToLower().Contains("bentley") && path.ToLower().Contains("projectwise"))
                        {
                            InfoExt("Projectwise Bin is in the environment path");
                            var directPath = @"C:\Program Files\Bentley\ProjectWise\bin\dmscli.dll";
                            if (File.Exists(directPath))
                            {
                                InfoExt("Preload dll: " + directPath);
                                try
                                {
                                    // Loaded only for its effect on the process; the returned
                                    // assembly is not used.
                                    Assembly pwBridge = Assembly.LoadFrom(directPath);
                                }
                                catch (Exception pe)
                                {
                                    InfoExt($"Unable to Preload dll: {directPath} - {pe.GetType()} - {pe.Message}");
                                }
                            }
                        }
                        else
                        {
                            // Set the path to Bentley as well
                            Environment.SetEnvironmentVariable("PATH", path + @";C:\Program Files\Bentley\ProjectWise\bin", EnvironmentVariableTarget.Process);
                            pwCheck = new ProjectWise();
                        }
                    }
                    catch { throw; }
                }
                // Null only on the branch where PATH already named the install folder, since the
                // other branches either set pwCheck or throw.
                if (pwCheck == null)
                {
                    WarnExt("ProjectWise file accessor Initialize: Unable to create Projectwise Bridge instance.");
                }
                // Starts the 60-minute clock that InitializeProjectData uses to decide when to
                // clear the per-thread log map.
                _lastCleanCache = System.DateTime.Now;
                // Store the setting to parten pwCheck
                if (pwCheck != null)
                {
                    pwCheck.SupportsIMSLogin = _useIMSLogin;
                    InfoExt("SupportsIMSLogin: " + pwCheck.SupportsIMSLogin.ToString());
                    pwCheck.ReloginInterval = _reloginIntervalInMinutes;
                }
            }
            catch (Exception e)
            {
                // A DllNotFoundException means a native library could not be found, so the fatal
                // message adds a hint about the ProjectWise install.
                if (e is DllNotFoundException)
                {
                    FatalExt("Unable to initialize ProjectWise file accessor!  Check that the ProjectWise Explorer is installed.", e);
                }
                else
                {
                    FatalExt("Unable to initialize ProjectWise file accessor!", e);
                }
            }
            return true;
        }

        public bool InitializeProjectData(FileAccessorProjectData d)
        {
            // Binds this accessor to one project: the combined PlatFormProjectId is split into
            // server and datasource, and a new settings object holding them plus the user name and
            // password replaces _settingsForClarityProject. Only null input returns false; a
            // missing project id, server or datasource throws ApplicationException to the caller
            // instead of being logged.
            if (d != null)
            {
                if (string.IsNullOrEmpty(d.ClarityProjectId))
                {
                    throw new ApplicationException("InitializeProjectData(): No Project Id passed in");
                }

                // check memory cache
                if (_lastCleanCache > DateTime.MinValue)
                {
                    if ((DateTime.Now - _lastCleanCache).TotalMinutes >= _cleanCacheInterval)
                    {
                        InfoExt("Clean in memory cache for ProjectWise FileAccessor");
                        ClearCache();
                        _lastCleanCache = DateTime.Now;
                    }
                }

                // Cached before the server and datasource are validated, so these two values
                // change even when the method then throws for a bad PlatFormProjectId.
                _cachedConfigXML = d.ConfigXML;
                _cacheProject = d.Project;
                string server = "";
                string dataSource = "";
                var user = d.UserName;
                var password = d.Password;
                // Fills server and dataSource from the combined id; either one can stay empty,
                // which the next two checks reject.
                ProjectWisePluginSettings.GetServerAndDSFromCombined(d.PlatFormProjectId, ref server, ref dataSource);

                if (string.IsNullOrEmpty(server))
                {
                    throw new ApplicationException("No server found in : " + d.PlatFormProjectId);
                }

                if (string.IsNullOrEmpty(dataSource))
                {
                    throw new ApplicationException("No datasource found in : " + d.PlatFormProjectId);
                }
                var config = new ProjectWisePluginSettings()
                {
                    DataSource = dataSource,
                    Server = server,
                    User = user,
                    Password = password
                };

                // From here on checkLogin and logIn use these values. The password is stored as
                // received and is only passed through CryptoSecurityHelper.DecryptValue at login.
                _settingsForClarityProject = config;
                if (string.IsNullOrEmpty(d.ConfigXML))
                {
                    InfoExt(string.Format("Initialized project data: {0}:{1}", server, _cacheProject));
                }
                else 
                {
                    InfoExt(string.Format("Initialized project data: {0}:{1}-{2}", server, _cacheProject, _cachedConfigXML));
                }
                return true;
            }
            ErrorExt("InitializeProjectData not valid!");
            return false;
        }

        #endregion

        #region Clean Cache

        /// <summary>
        /// Clear in memory cache
        /// </summary>
        public void ClearCache()
        {
            // Clears only the thread-to-log-function map; bridge sessions, the folder-visit set
            // and cached mapping configs stay. Afterwards every thread logs through _logFunction
            // until it registers again.
            _threadToLogin.Clear();
        }

        /// <summary>
        /// Save log LogFunction for later use
        /// </summary>
        public void AddSavedFunction(System.Action<string, bool> logFunc)
        {
            // The first function registered for a thread wins: a later call on the same thread
            // with another function is ignored, even though Download and DefaultLogFunction also
            // replace _logFunction.
            if (_threadToLogin == null)
            {
                return;
            }
            if (_threadToLogin.ContainsKey(System.Threading.Thread.CurrentThread.ManagedThreadId))
            {
                return;
            }
            _threadToLogin.Add(System.Threading.Thread.CurrentThread.ManagedThreadId, logFunc);
        }

        /// <summary>
        /// Write to log for debug and trace
        /// </summary>
        public void DebugExt(string message)
        {
            System.Action<string, bool> savedFunc = null;
            // Debug lines always get the [FA-thread id] prefix and a false flag. Nothing is
            // written when neither a thread function nor _logFunction is set.
            if (_threadToLogin.TryGetValue(System.Threading.Thread.CurrentThread.ManagedThreadId, out savedFunc))
            {
                savedFunc($"[FA-{System.Threading.Thread.CurrentThread.ManagedThreadId}] =>{message}", false);
            }
            else if (_logFunction != null)
            {
                _logFunction($"[FA-{System.Threading.Thread.CurrentThread.ManagedThreadId}] =>{message}", false);
            }
        }

        /// <summary>
        /// Write to log for debug and trace
        /// </summary>
        public void InfoExt(string message, bool toTaskLog = false)
        {
            // With toTaskLog true the message is sent without a prefix and the flag is forwarded.
            // With false on thread 7, InfoExt of x emits [FA-7] => x with a false flag.
            System.Action<string, bool> savedFunc = null;
            if (_threadToLogin.TryGetValue(System.Threading.Thread.CurrentThread.ManagedThreadId, out savedFunc))
            {
                if (toTaskLog)
                {
                    savedFunc(message, toTaskLog);
                }
                else
                {
                    savedFunc($"[FA-{System.Threading.Thread.CurrentThread.ManagedThreadId}] => {message}", toTaskLog);
                }
            }
            else if (_logFunction != null)
            {
                if (toTaskLog)
                {
                    _logFunction(message, toTaskLog);
                }
                else
                {
                    _logFunction($"[FA-{System.Threading.Thread.CurrentThread.ManagedThreadId}] => {message}", toTaskLog);
                }
            }
        }

        /// <summary>
        /// Write to log for warn
        /// </summary>
        public void WarnExt(string message, System.Exception ex = null)
        {
            // Stores the message in LastErrorMessage before logging, so LastErrorMsg shows the
            // latest warning, error or fatal text. The exception's Message, if any, is appended
            // after a period and space.
            LastErrorMessage = message;
            System.Action<string, bool> savedFunc = null;

            if (_threadToLogin.TryGetValue(System.Threading.Thread.CurrentThread.ManagedThreadId, out savedFunc))
            {
                var sendMsg = message + ". " + (ex != null ? ex.Message : "");
                savedFunc($"[FA-{System.Threading.Thread.CurrentThread.ManagedThreadId}] => {sendMsg}", false);
            }
            else if (_logFunction != null)
            {
                var sendMsg = message + ". " + (ex != null ? ex.Message : "");
                _logFunction($"[FA-{System.Threading.Thread.CurrentThread.ManagedThreadId}] => {sendMsg}", false);
            }
        }

       

        /// <summary>
        /// Write to log for error
        /// </summary>
        public void ErrorExt(string message, System.Exception ex = null)
        {
            // Unlike WarnExt, both branches write through _logFunction. The flag is false when the
            // current thread has a registered function and true when it has none.
            LastErrorMessage = message;
            System.Action<string, bool> savedFunc = null;

            if (_threadToLogin.TryGetValue(System.Threading.Thread.CurrentThread.ManagedThreadId, out savedFunc))
            {
                var sendMsg = message + ". " + (ex != null ? ex.Message : "");
                _logFunction($"[FA-{System.Threading.Thread.CurrentThread.ManagedThreadId}] => {sendMsg}", false);
            }
            else if (_logFunction != null)
            {
                var sendMsg = message + ". " + (ex != null ? ex.Message : "");
                _logFunction($"[FA-{System.Threading.Thread.CurrentThread.ManagedThreadId}] => {sendMsg}", true);
            }
        }

        /// <summary>
        /// Write to log for fatal
        /// </summary>
        public void FatalExt(string message, System.Exception ex = null)
        {
            // Routes and chooses the flag exactly as ErrorExt does.
            LastErrorMessage = message;
            System.Action<string, bool> savedFunc = null;

            if (_threadToLogin.TryGetValue(System.Threading.Thread.CurrentThread.ManagedThreadId, out savedFunc))
            {
                var sendMsg = message + ". " + (ex != null ? ex.Message : "");
                _logFunction($"[FA-{System.Threading.Thread.CurrentThread.ManagedThreadId}] => {sendMsg}", false);
            }
            else if (_logFunction != null)
            {
                var sendMsg = message + ". " + (ex != null ? ex.Message : "");
                _logFunction($"[FA-{System.Threading.Thread.CurrentThread.ManagedThreadId}] => {sendMsg}", true);
            }
        }
        internal string LastErrorMessage { get; set; }
        #endregion

        #region Implementation of IProjectFileAccessor

        /// <summary>
        /// Exposes the text last stored by WarnExt, ErrorExt or FatalExt, or set directly by the
        /// download paths.
        /// </summary>
        public string LastErrorMsg => LastErrorMessage;

        public string DatabaseProjectLookup
        {
            get { return "PROJECTWISE"; }
        }

        public string ProductName
        {
            get { return "ProjectWise"; }
        }

        public string Name
        {
            get { return "ProjectWise"; }
        }

        public Action<string, bool> DefaultLogFunction
        {
            get { return _logFunction; }
            // Setting the default also registers it for the current thread, unless that thread
            // already has a function.
            set { _logFunction = value; AddSavedFunction(_logFunction); }
        }
        #endregion



        #region IProjectFileAccessorQuery implementation

        /// <summary>
        /// Was TryConnectAndQueryModelByName
        /// </summary>
        public bool GetModelDataByName(IFileAccessorModelDataLookup fileLookup, List<FileAccessorModelData> modelData)
        {
            // Finds documents with the file name part of fileLookup.FileName in its folder,
            // keeping only the highest version of each. An empty file name part matches every
            // document in the folder. Results are appended to modelData, and the method returns
            // true whenever modelData is non-empty afterwards, including items that were in it
            // before the call.
            if (string.IsNullOrEmpty(fileLookup.FileName))
            {
                return false;
            }

            var pathOnly = ProjectWiseSystemIO.removeFilename(fileLookup.FileName);
            // checkLogin rewrites pathOnly in place into the pw:\\server:datasource\ form expected
            // by getFolderByPath.
            checkLogin(ref pathOnly);
            var session = logIn();
            try
            {
                // logIn returns null instead of throwing, so both a missing session and one whose
                // IsLoggedIn is false land here; the throw is caught below and turned into a
                // logged false.
                if (session == null || !session.IsLoggedIn)
                {
                    throw new ApplicationException("Projectwise file access is not ready.");
                }

                ProjectWiseProject folderFound = ProjectWiseSystemIO.getFolderByPath(session, pathOnly);

                if (folderFound == null)
                {
                    return false;
                }

                var pwFilesInFolder = getMaximumDocumentOnly(session.GetDocuments(folderFound));


                var justfilename = ProjectWiseSystemIO.getFileName(fileLookup.FileName);
                if (pwFilesInFolder != null && pwFilesInFolder.Count > 0)
                {
                    foreach (ProjectWiseDocument pwDocument in pwFilesInFolder)
                    {
                        // The name comparison ignores case, so Plan.TXT matches plan.txt.
                        if (string.IsNullOrEmpty(justfilename) || (pwDocument.FileName.ToLower() == justfilename.ToLower()))
                        {
                            var dt = DateTime.Now;
                            // An unparsable Update_Time is logged and replaced by the current
                            // time, so ModificationDate never keeps the default value TryParse
                            // leaves.
                            if (!DateTime.TryParse(pwDocument.Update_Time, out dt))
                            {
                                _logFunction?.Invoke("Unable to parse update time '" + pwDocument.Update_Time + "' on document " + pwDocument.Name, true);
                                dt = DateTime.Now;
                            }
                            var modelDataItem = new FileAccessorModelData(
                             pwDocument.ProjectID.ToString(),
                             pwDocument.DocumentID.ToString(),
                             pwDocument.Name,
                             pwDocument.ProjectPath,
                             pwDocument.DocGuid.ToString(),
                             pwDocument.ProjGuid.ToString(),
                             pwDocument.FilePath)
                            {
                                Size = pwDocument.Size,
                                Version = pwDocument.VersionNo,
                                ModificationDate = dt
                            };
                            modelData.Add(modelDataItem);
                        }
                    }
                }
                return modelData.Count > 0;
            }
            catch (Exception e)
            {
                ErrorExt("Failed in GetModelDataByName operation! Last error: " + session?.LastErrorMessage, e);
                return false;
            }
        }



        /// <summary>
        /// Check if a file accessor getModel Function is ready
        /// </summary>
        /// <returns></returns>
        public bool TestReady()
        {
            // isInitialized returns true with no checks, so this reports ready even before
            // InitializeProjectData has run.
            return isInitialized();
        }

        /// <summary>
        /// Implementation of parts of CheckInAttributeMappingTask which searches the Vault for folders
        /// </summary>
        public bool GetFolders(string directoryRoot, bool searchSubFolders, List<FileAccessorModelData> folderData)
        {
            // Lists the root folder, and every folder below it when searchSubFolders is set, into
            // folderData. Documents met along the way go into a scratch list that is only counted
            // in the log. Returns true when folderData ends up non-empty.
            var pathOnly = directoryRoot;
            checkLogin(ref pathOnly);
            var session = logIn();
            try
            {
                // Checked inside the try, so a null list is logged through the catch and reported
                // as false instead of escaping.
                if (folderData == null)
                {
                    throw new ArgumentNullException(nameof(folderData), @"Model data cannot be null");
                }
                InfoExt("Getting folders in directory: " + directoryRoot);
                if (session == null || !session.IsLoggedIn)
                {
                    ErrorExt("Projectwise file access is not ready.");
                    return false;
                }

                ProjectWiseProject folderFound = ProjectWiseSystemIO.getFolderByPath(session, pathOnly);

                if (folderFound == null)
                {
                    ErrorExt("ProjectWise folder " + pathOnly + " was not found!");
                    return false;
                }

                if (searchSubFolders)
                {
                    InfoExt("Getting ProjectWise folders in folder " + pathOnly + " and sub folders");
                }
                else
                {
                    InfoExt("Getting ProjectWise folders in folder " + pathOnly);
                }
                // The visited set is an instance field shared by GetFolders and GetFiles. Clearing
                // it starts each walk fresh, since a path left over from an earlier walk would
                // stop recursion at that folder.
                _pwiseProjectVisited.Clear();
                var modelDataItem = new List<FileAccessorModelData>();
                // Passing the root's FullPath as parentPath makes every RelativePath relative to
                // this root.
                getFolderChildren(session, folderFound, searchSubFolders, modelDataItem, folderData, folderFound.FullPath);
                InfoExt($"Returning model data with {modelDataItem.Count} items.");
                InfoExt($"Returning folder data with {folderData.Count} items.");
                return (folderData.Count > 0);
            }
            catch (Exception e)
            {
                ErrorExt("Failed in Get Folders operation! Last error: " + session?.LastErrorMessage, e);
                return false;
            }
        }

        /// <summary>
        /// Implementation of parts of CheckInAttributeMappingTask which searches the Vault for files
        /// </summary>
        public bool GetFiles(string directoryRoot, bool searchSubFolders, List<FileAccessorModelData> modelData) // was _TryGetModels
        {
            // Same walk as GetFolders with the roles swapped: documents go into modelData, which
            // decides the result, and folders go into a scratch list.
            var pathOnly = directoryRoot;
            checkLogin(ref pathOnly);
            var session = logIn();
            try
            {
                if (modelData == null)
                {
                    throw new ArgumentNullException(nameof(modelData), @"Model data cannot be null");
                }
                if (session == null || !session.IsLoggedIn)
                {
                    throw new ApplicationException("Projectwise file access is not ready.");
                }
                InfoExt("Getting files in directory: " + directoryRoot);

                ProjectWiseProject folderFound = ProjectWiseSystemIO.getFolderByPath(session, pathOnly);

                if (folderFound == null)
                {
                    ErrorExt("ProjectWise folder " + pathOnly + " was not found!");
                    return false;
                }
                if (searchSubFolders)
                {
                    InfoExt("Getting ProjectWise files in folder " + pathOnly + " and sub folders");
                }
                else
                {
                    InfoExt("Getting ProjectWise files in folder " + pathOnly);
                }
                _pwiseProjectVisited.Clear();
                var folderDataItem = new List<FileAccessorModelData>();
                getFolderChildren(session, folderFound, searchSubFolders, modelData, folderDataItem, folderFound.FullPath);
                InfoExt($"Returning model data with {modelData.Count} items.");
                InfoExt($"Returning folder data with {folderDataItem.Count} items.");
                return (modelData.Count > 0);

            }
            catch (Exception e)
            {
                ErrorExt("Failed in Get Files operation! Last error: " + session?.LastErrorMessage, e);
                return false;
            }
        }

        /// <summary>
        /// Full paths of folders already expanded during the current walk; it stops the recursion
        /// from expanding the same folder twice.
        /// </summary>
        private readonly Dictionary<string, ProjectWiseProject> _pwiseProjectVisited = new Dictionary<string, ProjectWiseProject>();
        /// <summary>
        /// Does not return all children of children, 
        /// It will identify children automatically, and call this method recursively to find all children.
        /// </summary>
        private void getFolderChildren(ProjectWise pw, ProjectWiseProject pwFolder, bool searchSubFolders, List<FileAccessorModelData> modelData, List<FileAccessorModelData> folderData, string parentPath)
        {
            // Adds pwFolder itself to folderData, recurses into its children when searchSubFolders
            // is set, then adds the highest version of each of its documents to modelData. Each
            // stage has its own catch, so a failure on one folder, child or document is logged and
            // the walk goes on. Entries are deduplicated by RelativePath, made by cutting
            // parentPath's length off the front: if a child's FullPath is the root's followed by
            // \Sub, its RelativePath is \Sub and the root's is empty.
            var relPath = "";
            SortedList<Guid, ProjectWiseProject> children = new SortedList<Guid, ProjectWiseProject>();
            try
            {
                if (pwFolder == null)
                {
                    return;
                }
                // Handle model data passed in as Folder 
                pwFolder.GetChildren(-1, ref children);

                try
                {
                    DateTime dt = DateTime.Now;
                    // Unlike the document timestamps, a failed parse here is only logged; dt then
                    // keeps the DateTime.MinValue that TryParse sets on failure.
                    if (!DateTime.TryParse(pwFolder.UpdateTime, out dt))
                    {
                        _logFunction?.Invoke("Unable to parse update time '" + pwFolder.UpdateTime + "' on folder " + pwFolder.Name, true);
                    }

                    relPath = pwFolder.FullPath.Remove(0, parentPath.Length);
                    var folder = new FileAccessorModelData(
                     pwFolder.ParentID.ToString(),
                     pwFolder.ProjectID.ToString(),
                     pwFolder.Name,
                     pwFolder.FullPath,
                     pwFolder.ProjectGuid.ToString(),
                     pwFolder.ParentProjectGuid.ToString(),
                     pwFolder.FullPath)
                    {
                        Version = pwFolder.VersionNo,
                        ModificationDate = dt,
                        RelativePath = new FileSyncRelativeFilePath(relPath),
                        ChildCount = children.Count
                    };

                    if (folder != null)
                    {
                        // A folder whose relative path is already listed is not added again, so
                        // each relative path appears once.
                        if (!folderData.Any(f => f.RelativePath.Path == relPath))
                        {
                            folderData.Add(folder);
                        }
                    }
                }
                catch (Exception e3)
                {
                    ErrorExt("GetFolders: Unable to get model data for ProjectWise folder: " + pwFolder.Name + ". Details: " + e3.Message);
                }

                if (searchSubFolders)
                {
                    try
                    {
                        // The visited check comes after the folder entry is added. A folder
                        // reached a second time therefore returns before its children and
                        // documents are processed again.
                        string FolderProject = string.Format("{0}", pwFolder.FullPath);
                        if (_pwiseProjectVisited.ContainsKey(FolderProject))
                        {
                            return;
                        }
                        _pwiseProjectVisited.Add(FolderProject, pwFolder);
                        if (children == null)
                        {
                            throw new Exception("GetFiles: Null Children returned!");
                        }

                        // Calls this function again to obtain full model data list within searchSubFolders
                        foreach (KeyValuePair<Guid, ProjectWiseProject> childGuidPair in children)
                        {
                            try
                            {
                                if (childGuidPair.Value == null)
                                {
                                    InfoExt("GetFiles: Invalid folder information!  Skipping!");
                                    continue;
                                }
                                // parentPath is passed down unchanged, which keeps relative paths
                                // anchored at the walk's root rather than at the immediate parent.
                                getFolderChildren(pw, childGuidPair.Value, searchSubFolders, modelData, folderData, parentPath);
                            }
                            catch (Exception e1)
                            {
                                ErrorExt("GetFiles: Unable to search sub folders to get ProjectWise files in " + pwFolder.Name + ". Details: " + e1.Message);
                            }
                        }
                    }
                    catch (Exception e2)
                    {
                        ErrorExt("GetFiles: Unable to acquire children sub folders in " + pwFolder.Name + ". Details: " + e2.Message);
                    }
                }

                // Get data for all models
                IList<ProjectWiseDocument> docsInProject = getMaximumDocumentOnly(pw.GetDocuments(pwFolder));

                // Add the document data
                if (docsInProject != null && docsInProject.Count > 0)
                {
                    foreach (var doc in docsInProject)
                    {
                        try
                        {
                            // Takes the later of the document's two timestamps.
                            DateTime dt = getMaxOfUpdateTimes(doc);

                            string fileRelPath = doc.FilePath.Remove(0, parentPath.Length);

                            var modelDataItem = new FileAccessorModelData(
                                 doc.ProjectID.ToString(),
                                 doc.DocumentID.ToString(),
                                 doc.FileName,
                                 doc.ProjectPath,
                                 doc.DocGuid.ToString(),
                                 doc.ProjGuid.ToString(),
                                 doc.FilePath)
                            {
                                Size = doc.Size,
                                Version = doc.VersionNo,
                                ModificationDate = dt,
                                RelativePath = new FileSyncRelativeFilePath(fileRelPath)
                            };

                            // Documents are deduplicated by relative path, the same way folders
                            // are above.
                            if (!modelData.Any(m => m.RelativePath.Path == fileRelPath))
                            {
                                modelData.Add(modelDataItem);
                            }
                        }
                        catch (Exception e3)
                        {
                            ErrorExt("GetFiles: Unable to get model data for ProjectWise document: " + doc.Name + ". Details: " + e3.Message);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                ErrorExt("GetFiles: Unable to get models in folder: " + pwFolder.Name + ". Details: " + e.Message);
            }
        }

        /// <summary>
        /// Parses FileUpdateTime and Update_Time and returns the later of the two. A value that
        /// fails to parse stays at DateTime.MinValue, so if only one parses it wins the comparison.
        /// If neither parses, the current time is returned. Each failure is logged through
        /// _logFunction with the task-log flag set.
        /// </summary>
        private DateTime getMaxOfUpdateTimes(ProjectWiseDocument d)
        {

            DateTime dtFileUpdateTime = DateTime.MinValue;
            DateTime dtUpdateTime = DateTime.MinValue;
            if (!DateTime.TryParse(d.FileUpdateTime, out dtFileUpdateTime))
            {
                _logFunction?.Invoke("Unable to parse file update time '" + d.FileUpdateTime + "' on document " + d.Name, true);
            }
            if (!DateTime.TryParse(d.Update_Time, out dtUpdateTime))
            {
                _logFunction?.Invoke("Unable to parse update time '" + d.Update_Time + "' on document " + d.Name, true);
            }
            if ((dtFileUpdateTime == DateTime.MinValue) && (dtUpdateTime == DateTime.MinValue))
            {
                _logFunction?.Invoke("Both update times are invalid on document " + d.Name, true);
            }

            var dt = (dtFileUpdateTime > dtUpdateTime) ? dtFileUpdateTime : dtUpdateTime;
            if (dt == DateTime.MinValue)
            {
                dt = DateTime.Now;
            }

            return dt;
        }

        /// <summary>
        /// Delete the latest version of a file from ProjectWise.  This is more forceful than DeleteFileFromVault.
        /// </summary>
        public bool DeleteFile(string fileName)
        {
            // Deletes the document found by file name in the folder of the rewritten path. A
            // missing folder returns false, and otherwise DeleteDocument's result is returned.
            // Lookup messages from FindDocument2 go through ErrorExt, so they also update
            // LastErrorMessage.
            checkLogin(ref fileName);
            ProjectWise session = logIn();

            try
            {
                if (session == null || !session.IsLoggedIn)
                {
                    throw new ApplicationException("Projectwise file access is not ready.");
                }

                string pathOnly = ProjectWiseSystemIO.removeFilename(fileName, false);
                var folderFound = ProjectWiseSystemIO.getFolderByPath(session, pathOnly);

                if (folderFound == null)
                {
                    return false;
                }

                ProjectWiseDocument toDelete = session.FindDocument2(folderFound, Path.GetFileName(fileName), (string e) => ErrorExt(e));
                return session.DeleteDocument(toDelete);
            }
            catch (Exception e)
            {
                ErrorExt("Failed in file exists operation! Last error: " + session?.LastErrorMessage, e);
                return false;
            }
        }

        public bool FileExists(string file)
        {
            // The folder is found from the path without its file name, and existence is then
            // checked by file name inside that folder. A missing folder counts as the file not
            // existing.
            checkLogin(ref file);

            string pathOnly = ProjectWiseSystemIO.removeFilename(file, false);
            var session = logIn();
            try
            {
                if (session == null || !session.IsLoggedIn)
                {
                    throw new ApplicationException("Projectwise file access is not ready.");
                }

                ProjectWiseProject folderFound = ProjectWiseSystemIO.getFolderByPath(session, pathOnly);

                if (folderFound == null)
                {
                    return false;
                }

                return session.DocumentExists(folderFound, Path.GetFileName(file));
            }
            catch (Exception e)
            {
                ErrorExt("Failed in file exists operation! Last error: " + session?.LastErrorMessage, e);
                return false;
            }
        }

        public bool FolderExists(string folder)
        {
            // True exactly when the rewritten path resolves to a folder; login or lookup failures
            // are logged and also give false.
            string path = folder;
            checkLogin(ref path);
            var session = logIn();
            try
            {
                if (session == null || !session.IsLoggedIn)
                {
                    throw new ApplicationException("Projectwise file access is not ready.");
                }

                ProjectWiseProject folderFound = ProjectWiseSystemIO.getFolderByPath(session, path);

                return (folderFound != null);
            }
            catch (Exception e)
            {
                ErrorExt("Failed in folder exists operation!  Last error: " + session?.LastErrorMessage, e);
                return false;
            }
        }

        /// <summary>
        /// Get Metatdata form existing file in ProjectWise
        /// </summary>
        public string GetFileMetadata(FileAccessorModelData modelData)
        {
            // Returns the document's metadata text from the bridge, or an empty string when the
            // folder is missing or any step throws. The bridge's progress messages go straight to
            // _logFunction and skip the per-thread routing.
            string fileInVault = modelData.FullPath;
            checkLogin(ref fileInVault);
            var session = logIn();
            try
            {
                if (session == null || !session.IsLoggedIn)
                {
                    throw new ApplicationException("Projectwise file access is not ready.");
                }

                string pathOnly = ProjectWiseSystemIO.removeFilename(fileInVault, false);
                ProjectWiseProject folderFound = ProjectWiseSystemIO.getFolderByPath(session, pathOnly);

                if (folderFound == null)
                {
                    return "";
                }
                ProjectWiseDocument document = session.FindDocument2(folderFound, Path.GetFileName(fileInVault), (string e) => ErrorExt(e));

                return session.GetMetadata(document, (string msg) => { _logFunction?.Invoke(msg, false); });
            }
            catch (Exception e)
            {
                ErrorExt("Failed in file exists operation! Last error: " + session?.LastErrorMessage, e);
                return "";
            }
        }

        #endregion

        #region IProjectFileAccessorCreat implementation
        /// <summary>
        /// Creates the missing folders of a path below the deepest existing folder
        /// </summary>
        public bool CreateFolderPath(string folder)
        {
            // Returns true at once if the folder exists. Otherwise it walks up the path to the
            // nearest existing ancestor, collecting missing segment names, then creates those
            // segments top-down.
            ProjectWise session = logIn();
            checkLogin(ref folder);

            try
            {
                if (session == null || !session.IsLoggedIn)
                {
                    throw new ApplicationException("Projectwise file access is not ready.");
                }

                var folderFound = ProjectWiseSystemIO.getFolderByPath(session, folder);
                if (folderFound != null)
                {
                    return true;
                }

                // Trimming a trailing backslash keeps the last segment from being an empty name.
                folder = folder.TrimEnd('\\');

                List<string> memFolders = new List<string>();
                bool foundParentFolder = false;

                // Worked case: for X\Documents\A\B\C where only X\Documents\A exists, the first
                // pass records C and fails to find X\Documents\A\B, so the path shortens to that.
                // The second pass records B, finds X\Documents\A and stops. memFolders is then [C,
                // B], which is created in reverse: B under A, then C under B.
                do
                {
                    int ichar = folder.LastIndexOf('\\');
                    if (ichar == -1)
                        break;

                    string folderToCreate = folder.Substring(ichar + 1); // +1 to skip the slash
                    memFolders.Add(folderToCreate); // add the lowest order child

                    // Search to see if this is a valid project
                    var folderActual = ProjectWiseSystemIO.getFolderByPath(session, folder.Remove(ichar, folderToCreate.Length + 1));

                    if (folderActual != null)
                    {
                        foundParentFolder = true;
                        folderFound = folderActual;
                    }
                    else
                    {
                        // A segment named DOCUMENTS in any case is taken as the root; if even its
                        // parent is missing, the walk gives up and reports false instead of
                        // climbing further.
                        if (folderToCreate.ToUpper() == "DOCUMENTS")
                        {
                            // This is the root folder, end looking cause it won't be found!
                            InfoExt("CreateFolderPath() iterated to parent DOCUMENTS project, unable to complete!");
                            return false;
                        }
                        folder = folder.Remove(ichar, folderToCreate.Length + 1);
                    }
                }
                while (!foundParentFolder);

                // Empty only when the path had no backslash at all, so no segment could be split
                // off.
                if (memFolders.Count == 0)
                {
                    return false;
                }

                // Iterate through memFolders backwards!
                for (int i = memFolders.Count - 1; i >= 0; i--)
                {
                    InfoExt(string.Format("Creating new ProjectWise folder {0} in parent {1} ", memFolders[i], folderFound.FullPath));
                    try
                    {
                        // Each created folder becomes the parent of the next, so the chain builds
                        // downward.
                        folderFound = session.CreateProjectEnv(folderFound, memFolders[i], (string e) => InfoExt(e));
                    }
                    catch (Exception ex)
                    {
                        // A not unique error from the bridge means the folder already exists, so
                        // the existing folder is looked up and used. Any other failure is rethrown
                        // to the outer catch and reported as false.
                        if (session.LastErrorMessage.ToLower().Contains("is not unique")) // The folder is unique unless using UploadNew that has been called twice!
                        {
                            // Using exists
                            InfoExt($"Folder was already created! Details: {session.LastErrorMessage} Code: {session.LastErrorId}.  Using existing folder.");
                            string folderPath = Path.Combine(folderFound.FullPath, memFolders[i]);
                            folderFound = ProjectWiseSystemIO.getFolderByPath(session, folderPath);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    if (folderFound == null)
                    {
                        ErrorExt("Unable to create directory : " + memFolders[i] + "!");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                ErrorExt("Failed in create folder path!  Last error: " + session?.LastErrorMessage, e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// For new files, folderToIn is relative to the root on the PW server. 
        /// For the foldeToIn, we expect to have a root path in DOCUMENTS
        /// For the fileInVault, we expect to have a root path in DOCUMENTS
        /// </summary>
        public CreatedVersion UploadNew(string nextRevisionFile, string fileInVault, string metaDataFile)
        {
            // Creates a document that must not yet exist in the target folder. It then reads the
            // document back to build the returned CreatedVersion and, if a metadata file is given,
            // writes its mapped attributes. Every failure is logged and returns null.
            InfoExt("Upload New: " + Path.GetFileName(nextRevisionFile) + " to folder " + fileInVault);
            checkLogin(ref fileInVault);

            string folderInPW = ProjectWiseSystemIO.removeFilename(fileInVault, false);
            var session = logIn();
            try
            {
                if (session == null || !session.IsLoggedIn)
                {
                    throw new ApplicationException("Projectwise file access is not ready.");
                }

                ProjectWiseProject folderFound = ProjectWiseSystemIO.getFolderByPath(session, folderInPW);

                if (folderFound == null)
                {
                    ErrorExt("Projectwise folder " + folderInPW + " was not found.");
                    return null;
                }
                InfoExt("Upload New: Looking for file in ProjectWise folder " + folderFound.FullPath);
                // An existing document with the same name stops the upload here; changing an
                // existing document goes through UploadExisting.
                if (session.FindDocument2(folderFound, Path.GetFileName(nextRevisionFile), (string f) => InfoExt(f)) != null)
                {
                    ErrorExt("Upload New: Projectwise file " + Path.GetFileName(nextRevisionFile) + " already exists and cannot be created as a new document!");
                    return null;
                }

                // Resolved before creation, because a non-null config together with a non-empty
                // metaDataFile sets the flag passed to CreateDocument.
                var configUsed = getAttributeMappingConfig(_cachedConfigXML, _cacheProject);
                InfoExt("Upload New: Creating file in ProjectWise: " + Path.GetFileName(nextRevisionFile));
                bool success = session.CreateDocument(folderFound, nextRevisionFile, (configUsed != null) && !(string.IsNullOrEmpty(metaDataFile))) != null;
                if (!success)
                {
                    ErrorExt($"Unable to create new ProjectWise file: {Path.GetFileName(nextRevisionFile)}." + $" - (Error Code: {session.LastErrorId}, Description: {session.LastErrorMessage})");
                    return null;
                }

                // The document is found again by name, and the returned version data comes from
                // this lookup, not from CreateDocument's return value.
                ProjectWiseDocument createdDoc = session.FindDocument2(folderFound, Path.GetFileName(nextRevisionFile), (string f) => InfoExt(f));
                if (createdDoc == null)
                {
                    InfoExt("Upload New: Projectwise file " + Path.GetFileName(nextRevisionFile) + " does not exist!");
                    return null;
                }
                
                DateTime dt = DateTime.Now;
                if (!DateTime.TryParse(createdDoc.Update_Time, out dt))
                {
                    _logFunction?.Invoke("Unable to parse update time '" + createdDoc.Update_Time + "' on document " + createdDoc.Name, true);
                    dt = DateTime.Now;
                }

                // Built from the document as read back, before any metadata is written.
                var returnData = new FileAccessor.CreatedVersion(createdDoc.Name, createdDoc.Version, createdDoc.DocumentID.ToString(), createdDoc.VersionNo, createdDoc.Size, dt);

                // Update metadata
                if (!string.IsNullOrEmpty(metaDataFile))
                {
                    if (configUsed != null)
                    {
                        // The metadata XML file is mapped through the project's attribute config
                        // into environment data, stored against the folder's project id and the
                        // new document's id.
                        session.UpdateProjectWiseEnvironmentData(metaDataFile, AttributeXMLMapper.GetEnvironmentDataFromXMLFile(metaDataFile, configUsed, Path.GetFileName(nextRevisionFile)), folderFound.ProjectID, createdDoc.DocumentID);
                    }
                    else
                    {
                        InfoExt("Metadata config is missing!");
                    }
                }

                return returnData;
            }
            catch (Exception e)
            {
                ErrorExt($"Failed to upload new ProjectWise document:  {Path.GetFileName(nextRevisionFile)} to folder {folderInPW}. {e.Message}" + $" - (Error Code: {session?.LastErrorId}, Description: {session?.LastErrorMessage})");
                return null;
            }
        }
        #endregion

        #region IProjectFileAccessorModify implmentation

        /// <summary>
        /// Only called when a file already exists in ProjectWise from the interface.
        /// </summary>        
        public CreatedVersion UploadExisting(string nextRevisionFile, string fileInVault, bool updateVersion, string metaDataFile)
        {
            // Replaces the content of an existing document in one of three ways, chosen in order.
            // updateVersion creates a new version and swaps its file. Otherwise, with
            // CheckOutForExistingFiles off, the active version's file is swapped in place.
            // Otherwise the document is checked out, the new file is copied over the checked-out
            // copy, and it is checked in. Locked documents are refused; a failed write-access
            // check is only logged at debug level and the upload is still tried.
            InfoExt("Upload Existing: " + Path.GetFileName(nextRevisionFile) + " to folder " + fileInVault);
            checkLogin(ref fileInVault);
            string pathOnly = ProjectWiseSystemIO.removeFilename(fileInVault, false);
            var session = logIn();
            try
            {
                if (session == null || !session.IsLoggedIn)
                {
                    throw new ApplicationException("Projectwise file access is not ready.");
                }

                ProjectWiseProject folderFound = ProjectWiseSystemIO.getFolderByPath(session, pathOnly);

                if (folderFound == null)
                {
                    ErrorExt("Upload Existing: Projectwise folder " + pathOnly + " was not found.");
                    return null;
                }

                InfoExt("Upload Existing: Finding file in ProjectWise: " + Path.GetFileName(fileInVault));
                ProjectWiseDocument doc = session.FindDocument2(folderFound, Path.GetFileName(fileInVault), (string f) => InfoExt(f));
                if (doc == null)
                {
                    ErrorExt("Upload Existing: Projectwise file " + Path.GetFileName(fileInVault) + " does not exist and cannot be checked out!");
                    return null;
                }

                if (session.DocumentLocked(doc))
                {
                    ErrorExt("Locked file " + Path.GetFileName(fileInVault) + ".  Unable to check out.");
                    return null;
                }

                if (!session.HasAccess(doc, 2))
                {
                    DebugExt("Upload Existing: Unable to checkout file " + Path.GetFileName(fileInVault) + ".  User does not have write access!");
                }

                // ProjectWise does not support writeback to working directory, so workaround 1 introduced by checking out to /Users/UserName/AppData/Local/Temp folder and copying .
                var tempfolderpath = Path.GetTempPath();

                if (updateVersion)
                {
                    InfoExt("Upload Existing: Creating new version");
                    // Create a new version if this opcode is expected to create a new version.
                    InfoExt($"Creating new default version (Previous={doc.VersionNo})");

                    // The file swap that follows is applied to doc after the new version has been
                    // created.
                    session.CreateNewVersion(doc, "");

                    InfoExt("Replacing the file in the new version " + doc.VersionNo);

                    session.ChangeDocumentFile(doc, nextRevisionFile);

                }
                else if (!_checkOutForExistingFiles)
                {
                    InfoExt("Upload Existing: Replacing active version with new file.");
                    session.ChangeDocumentFile(doc, nextRevisionFile);
                }
                else
                {
                    InfoExt("Upload Existing: Checking out file to : " + (_overrideProjectWiseLocalPath ? tempfolderpath : "ProjectWise Working Directory"));
                    try
                    {
                        // Checkout again, since the file was changed.
                        string checkedoutfile = session.CheckOutDocument(doc, _overrideProjectWiseLocalPath ? tempfolderpath : null, false);
                        if (string.IsNullOrEmpty(checkedoutfile))
                        {
                            ErrorExt($"Upload Existing: Unable to checkout file {Path.GetFileName(fileInVault)}.  User does not have write access! Last error: {session.LastErrorMessage}");
                            return null;
                        }
                        if (!File.Exists(checkedoutfile))
                        {
                            ErrorExt("Upload Existing: Projectwise file " + Path.GetFileName(checkedoutfile) + " does not exist and cannot be checked in!");
                            throw new ApplicationException("Upload Existing: Projectwise file " + Path.GetFileName(checkedoutfile) + " does not exist and cannot be checked in!");
                        }

                        try
                        {
                            InfoExt("Upload Existing: File Copy");
                            // Overwrite is allowed because the checked-out copy already exists at
                            // that path.
                            File.Copy(nextRevisionFile, checkedoutfile, true);
                        }
                        catch (Exception ex)
                        {
                            InfoExt("Upload Existing: Unable to copy new file for checkin! " + ex.Message);
                            throw;
                        }
                    }
                    catch // Free the file if there is an error after check out so that it's not stuck checked out!
                    {
                        // A failure after checkout frees the document, then rethrows so the outer
                        // catch logs it and the method returns null. An error while freeing is
                        // ignored, so the original exception is the one reported.
                        try
                        {
                            doc.Free();
                            InfoExt("Error in check in " + Path.GetFileName(fileInVault) + ".  File will be freed!");
                        }
                        catch
                        {
                        }
                        throw;
                    }

                    // CheckIn the file again, it will no longer be checked out.
                    InfoExt("Upload Existing: Checking in file: " + Path.GetFileName(fileInVault));

                    //checkin the file doing Incremental + default comments
                    session.CheckInDocument(doc);
                }

                // The returned timestamp falls back to the current time when Update_Time does not
                // parse; unlike UploadNew, that failure is not logged.
                DateTime dt = DateTime.Now;
                if (!DateTime.TryParse(doc.Update_Time, out dt))
                {
                    dt = DateTime.Now;
                }

                var returnData = new CreatedVersion(doc.Name, doc.Version, doc.DocumentID.ToString(), doc.VersionNo, doc.Size, dt);

                // Update metadata
                if (!string.IsNullOrEmpty(metaDataFile))
                {
                    // The config is only resolved when a metadata file is given, so uploads
                    // without metadata never read it.
                    var config = getAttributeMappingConfig(_cachedConfigXML, _cacheProject);
                    if (config != null)
                    {
                        session.UpdateProjectWiseEnvironmentData(metaDataFile, AttributeXMLMapper.GetEnvironmentDataFromXMLFile(metaDataFile, config, doc.Name), folderFound.ProjectID, doc.DocumentID);
                    }
                    else
                    {
                        InfoExt("Metadata config is missing!");
                    }
                }

                return returnData;
            }
            catch (Exception e)
            {
                ErrorExt($"Failed to upload new ProjectWise document:  {Path.GetFileName(nextRevisionFile)}. {e.Message}" + $" - (Error Code: {session?.LastErrorId}, Description: {session?.LastErrorMessage})");
            }
            return null;


        }

        /// <summary>
        /// Only called when a file already exists in ProjectWise from the interface.
        /// </summary>        
        public bool UpdateMetadata(string fileInVault, string metaDataFile, AttributeMappingConfig config)
        {
            // Writes mapped attributes from metaDataFile onto an existing document, using the
            // config the caller passes instead of the cached one. Returns true only when the write
            // call ran; a null config, a missing folder or document, or any exception gives false.
            InfoExt("Setting Metadata: " + ProjectWiseSystemIO.getFileName(fileInVault) + " to folder " + fileInVault);
            checkLogin(ref fileInVault);
            string pathOnly = ProjectWiseSystemIO.removeFilename(fileInVault, false);
            var session = logIn();
            try
            {
                if (session == null || !session.IsLoggedIn)
                {
                    throw new ApplicationException("Projectwise file access is not ready.");
                }

                ProjectWiseProject folderFound = ProjectWiseSystemIO.getFolderByPath(session, pathOnly);

                if (folderFound == null)
                {
                    ErrorExt("Upload Existing: Projectwise folder " + pathOnly + " was not found.");
                    return false;
                }

                ProjectWiseDocument doc = session.FindDocument2(folderFound, Path.GetFileName(fileInVault), (string f) => InfoExt(f));
                if (doc == null)
                {
                    ErrorExt("Upload Existing: Projectwise file " + Path.GetFileName(fileInVault) + " does not exist and cannot be checked out!");
                    return false;
                }

                if (config != null)
                {
                    session.UpdateProjectWiseEnvironmentData(metaDataFile, AttributeXMLMapper.GetEnvironmentDataFromXMLFile(metaDataFile, config, doc.Name), folderFound.ProjectID, doc.DocumentID);
                    return true;
                }
                else
                {
                    InfoExt("Metadata config is missing!");
                }
            }
            catch (Exception e)
            {
                ErrorExt($"Failed to write metadata for ProjectWise document:  {ProjectWiseSystemIO.getFileName(fileInVault)} to folder {pathOnly}. {e.Message}" + $" - (Error Code: {session?.LastErrorId}, Description: {session?.LastErrorMessage})");
            }
            return false;
        }
        #endregion

        #region IProjectFileAccessorDownload implementation

        /// <summary>
        /// Handle download and extract settings now in passed eventargs (IncludeMeatadata and IncludeLinks)
        /// For downloading with no file extension, set the forcedFileFromHasNoExtension flag to true with a listing.
        /// </summary>
        public FilesDownloaded Download(DownloadData dData)
        {
            // A log function carried by the download replaces _logFunction for this and later
            // calls, and is registered for the current thread if it has none yet.
            if (dData.Log != null)
            {
                _logFunction = dData.Log;
                AddSavedFunction(_logFunction);
            }

            InfoExt(string.Format("Starting ProjectWise download for {0} ({1})", Path.GetFileName(dData.FileFrom), dData.IncludeMetadata ? "With Metadata" : "Without Metadata"));

            var returnData = new FilesDownloaded();
            // The caller's folder is only used when the override setting is on; otherwise
            // _download gets an empty folder and takes the working-directory path.
            string folderOut = Path.GetDirectoryName(dData.FileTo);

            string fileInVault = dData.FileFrom;

            checkLogin(ref fileInVault);
            var session = logIn();
            try
            {
                if (session == null || !session.IsLoggedIn)
                {
                    throw new ApplicationException("Projectwise file access is not ready.");
                }

                if (!_download(session, fileInVault, ref returnData, dData.IncludeMetadata, dData.IncludeLinks, _overrideProjectWiseLocalPath ? (folderOut) : "", dData.ForcedFileFromHasNoExtension))
                {
                    throw new ApplicationException("Projectwise file : " + Path.GetFileName(fileInVault) + " download failed!");
                }
            }
            catch (Exception e)
            {
                // Failure still returns the FilesDownloaded object, which may already hold entries
                // added before the error. LastErrorMsg then reports the failure, and after WarnExt
                // it holds the warning text.
                LastErrorMessage = $"Failed to download: {e.Message} - ProjectWise Error: {session?.LastErrorMessage}({session?.LastErrorId}))";
                InfoExt($"Failed to download:  {Path.GetFileName(dData.FileFrom)} to folder {folderOut}. - (Error Stack: {e.StackTrace}, Description: {e.Message})");
                WarnExt($"Failed to download ProjectWise document:  {Path.GetFileName(dData.FileFrom)} to folder {folderOut}." + $"{e.Message}" + $" - (Error Code: {session?.LastErrorId}, Description: {session?.LastErrorMessage})");
                
                return returnData;
            }

            return returnData;
        }

        #endregion

        #region Public settings members

        public bool CanUploadNew()
        {
            // isInitialized returns true with no checks, so both of these methods report true.
            return isInitialized();
        }

        public bool CanUploadExisting()
        {
            return isInitialized();
        }

        #endregion

        #region Private methods
        private void checkLogin(ref string folderInVault)
        {
            // Normalizes a vault path to pw:\\server:datasource\rest using the current project
            // settings. Slashes become backslashes and leading backslashes are dropped. A path
            // without the pw:\ prefix, or without a server and datasource, is treated as relative:
            // /Documents/A/f.txt with server srv and datasource ds becomes
            // pw:\\srv:ds\Documents\A\f.txt. An absolute path whose server or datasource differs
            // is moved onto the project's own server and datasource.
            folderInVault = folderInVault.Replace(@"/", @"\").TrimStart('\\');

            // pw:\\server:datasource\\ -> server:datasource
            string server = "";
            string dataSource = "";
            ProjectWiseSystemIO.ExtractProjectWiseServer(folderInVault, ref server, ref dataSource);
            if ((!folderInVault.StartsWith(@"pw:\")) || (string.IsNullOrEmpty(server)) || (string.IsNullOrEmpty(dataSource)))
            {
                folderInVault = $@"pw:\\{_settingsForClarityProject.Server}:{_settingsForClarityProject.DataSource}\{folderInVault}";
                InfoExt("Relative Path New Destination " + folderInVault + " ");
            }
            else
            {
                string pathOnly = ProjectWiseSystemIO.removeFilename(folderInVault, false);
                if (_settingsForClarityProject == null)
                {
                    throw new ApplicationException("No current application settings!");
                }
                // Servers are compared only up to the first dot and ignoring case, so
                // srv.example.net and SRV count as the same host; datasources must match in full,
                // ignoring case.
                if ((_settingsForClarityProject.Server.Split('.')[0].ToLower() != server.Split('.')[0].ToLower()) || (_settingsForClarityProject.DataSource.ToLower() != dataSource.ToLower()))
                {
                    InfoExt($"Expected destination location {pathOnly} does not match settings {_settingsForClarityProject.Server}:{_settingsForClarityProject.DataSource}!", false);
                    string folderAndFile = folderInVault;
                    if (folderAndFile.StartsWith(@"pw:\"))
                    {
                        // Searching from index 5 skips the pw:\\ prefix, so the first backslash
                        // found ends the server:datasource part. pw:\\other:ds2\A\f.txt keeps
                        // A\f.txt, which is then placed under the project's server and datasource.
                        int ifs = folderAndFile.IndexOf('\\', 5);
                        folderAndFile = folderAndFile.Substring(ifs, folderAndFile.Length - ifs).TrimStart('\\');
                    }
                    folderInVault = $@"pw:\\{_settingsForClarityProject.Server}:{_settingsForClarityProject.DataSource}\{folderAndFile}";
                    InfoExt("Created new destination " + folderInVault + " because input server:datasource value did not match project", false);
                }
            }
        }

        private List<ProjectWiseDocument> getMaximumDocumentOnly(List<ProjectWiseDocument> docsInProject)
        {
            // Keeps one document per name and project id: the first entry with the highest
            // VersionNo. Keys made of name, project, guid and version mark every member of a group
            // that has more than one entry, so later members of that group are skipped. Inputs A
            // v1, A v2 and B v1 in one project give A v2 then B v1, and the log reports 3 filtered
            // to 2. An empty input gives an empty list.
            var outDocs = new List<ProjectWiseDocument>();
            var foldersUsed = new List<string>();

            foreach (var doc in docsInProject)
            {
                var thisDocKey = $"{doc.Name}__{doc.ProjectID}__{doc.DocGuid}__{doc.VersionNo}";
                if (foldersUsed.Contains(thisDocKey))
                {
                    DebugExt("Skipping check for " + thisDocKey);
                    continue;
                }

                // Groups by name and project id only, so entries with different DocGuid values but
                // the same name count as versions of one document.
                var docVersions = docsInProject.Where(x => x.Name == doc.Name && x.ProjectID == doc.ProjectID).ToList();
                int maxVersionNew = docVersions.Max(x => x.VersionNo);

                var newDoc = docVersions.FirstOrDefault(x => x.VersionNo == maxVersionNew);

                // Mark that the folder is used
                if (docVersions.Count > 1)
                {
                    foreach (var docToMark in docVersions)
                    {
                        thisDocKey = $"{docToMark.Name}__{docToMark.ProjectID}__{docToMark.DocGuid}__{docToMark.VersionNo}";
                        if (!foldersUsed.Contains(thisDocKey))
                        {
                            foldersUsed.Add(thisDocKey);
                        }
                    }
                }

                outDocs.Add(newDoc);
            }
            if (docsInProject.Count != outDocs.Count)
            {
                InfoExt($"Filtered duplicate versions of documents from {docsInProject.Count} to {outDocs.Count}");
            }
            return outDocs;
        }

        private AttributeMappingConfig getAttributeMappingConfig(string xml, string projectName)
        {
            // Returns null for empty input. Text whose first non-blank character is < is parsed as
            // inline XML on every call. Anything else goes to AttributeMappingConfig.Read and is
            // cached under its upper-cased form, so references that differ only in case share one
            // entry. The cache key leaves out projectName, so a cached config is returned for the
            // same reference whatever project is passed. A null result from Read is not cached and
            // is tried again on the next call.
            if (string.IsNullOrEmpty(xml))
            {
                InfoExt("No attribute mapping xml.");
                return null;
            }
            if (!string.IsNullOrEmpty(xml) && xml.TrimStart().StartsWith("<"))
            {
                return AttributeMappingConfig.Parse(xml, projectName);
            }
            //if above fails, try a file to initialize the xml
            AttributeMappingConfig config = null;
            if (_attributeMappingConfigForProject.TryGetValue(xml.ToUpper(), out config))
            {
                if (config != null)
                {
                    return config;
                }
            }
            config = AttributeMappingConfig.Read(xml, projectName);
            if (config != null)
            {
                _attributeMappingConfigForProject.Add(xml.ToUpper(), config);
            }
            return config;
        }
        private ProjectWise logIn()
        {
            // Returns a logged-in bridge for the current settings, or null; it never throws, and
            // every failure goes through ErrorExt. Bridge instances are shared through _loginCache
            // under the settings hash. Creation is checked again under the static lock, so threads
            // racing on an empty cache end up with one instance.
            try
            {
                if (_settingsForClarityProject == null)
                {
                    throw new ApplicationException("No settings for project " + _cacheProject + "!");
                }
                if (string.IsNullOrEmpty(_settingsForClarityProject.Server) || string.IsNullOrEmpty(_settingsForClarityProject.DataSource) || string.IsNullOrEmpty(_settingsForClarityProject.User))
                {
                    throw new ApplicationException("LogIn(): ProjectWise settings have not been initialized!");
                }
                var settingsInUse = _loginCache.Get(ProjectWisePluginSettings.GetHash(_settingsForClarityProject));
                if (settingsInUse != null && _loginCache.ShouldLog(settingsInUse))
                {
                    InfoExt($"Last ProjectWise login was on {settingsInUse.LastTimeLoggedIn}. ProjectWise will expire in {settingsInUse.MinutesUntilNextForcedLogin} minutes");
                }
                // Lock here in case that different threads are trying to login at the same time
                // If the second thread gets here, it should be able to use an existing login.
                if (settingsInUse == null)
                {
                    var lockTaken = false;
                    try
                    {
                        // Wait for 5 seconds to get a lock before throwing timeout exception
                        System.Threading.Monitor.TryEnter(_lockLogins, 5000, ref lockTaken); // Will call ReleaseLock in the finally because of the TRY
                        if (!lockTaken)
                        {
                            throw new ApplicationException("Unable to create ProjectWiseBridge for datasource " + ProjectWiseSettingsConsts.FormatDSName(_settingsForClarityProject.Server, _settingsForClarityProject.DataSource) + " (locked)!");
                        }
                        // Second lookup inside the lock: another thread may have added the
                        // instance between the unlocked Get above and getting the lock.
                        if (_loginCache.Get(ProjectWisePluginSettings.GetHash(_settingsForClarityProject)) == null)
                        {
                            settingsInUse = new ProjectWiseBridge.ProjectWise
                            {
                                ReloginInterval = _reloginIntervalInMinutes,
                                SupportsIMSLogin = _useIMSLogin
                            };
                            _loginCache.AddOrSet(ProjectWisePluginSettings.GetHash(_settingsForClarityProject), settingsInUse);
                        }
                        else
                        {
                            DebugExt($"Found existing ProjectWiseBridge ({System.Threading.Thread.CurrentThread.ManagedThreadId})");
                            settingsInUse = _loginCache.Get(ProjectWisePluginSettings.GetHash(_settingsForClarityProject));
                        }
                    }
                    finally
                    {
                        if (lockTaken) System.Threading.Monitor.Exit(_lockLogins);
                    }
                }
                // Login runs on every call, with the password passed through
                // CryptoSecurityHelper.DecryptValue and the datasource name built by FormatDSName.
                // The bridge's log messages, including task-log ones, come back through InfoExt.
                if (settingsInUse == null)
                {
                    throw new ApplicationException("Unable to find a ProjectWiseBridge for datasource " + ProjectWiseSettingsConsts.FormatDSName(_settingsForClarityProject.Server, _settingsForClarityProject.DataSource) + "!");
                }

                // Login 
                if (settingsInUse.Login(_settingsForClarityProject.User, CryptoSecurityHelper.DecryptValue(_settingsForClarityProject.Password), ProjectWiseSettingsConsts.FormatDSName(_settingsForClarityProject.Server, _settingsForClarityProject.DataSource), (m, b) => InfoExt(m, b)))
                {
                    return settingsInUse;
                }
                else
                {
                    ErrorExt($"Login(): Unable to log in to datasource {ProjectWiseSettingsConsts.FormatDSName(_settingsForClarityProject.Server, _settingsForClarityProject.DataSource)} with user {_settingsForClarityProject.User}. Error {settingsInUse.LastErrorId} : {settingsInUse.LastErrorMessage}");
                }
            }
            catch (Exception ex)
            {
                ErrorExt("LogIn(): An error occured logging into ProjectWise", ex);
            }
          
            return null;
        }

        private bool isInitialized()
        {
           return true;
        }

        // Helper Functions

        private void downloadChildren(ProjectWise pw, ProjectWiseDocument pwDoc, FilesDownloaded downloadedFiles, bool includeMetadata, string folderToIn = "")
        {
            // Recursively downloads the documents linked as children of pwDoc. Children whose
            // Buffer is IntPtr.Zero are skipped, as are those whose upper-cased file name is
            // already a key in downloadedFiles. A success is recorded as true and that child's own
            // children are fetched next; a failure is recorded as false.
            var workingDir = folderToIn;
            if (pwDoc != null && pwDoc.Children != null)
            {
                var totalToDownload = pwDoc.Children.Count();
                var current = 0;
                InfoExt("Downloading " + totalToDownload.ToString() + " files for " + pwDoc.FileName);
                // With 5 children of which 2 have a zero Buffer, the log reports 2/5 unavailable
                // and the other 3 are downloaded; with 5 of 5, the method logs and returns before
                // downloading anything.
                int childrenNullBuffer = pwDoc.Children.Count(x => x.Buffer == IntPtr.Zero);
                if (childrenNullBuffer == pwDoc.Children.Count)
                {
                    InfoExt("All children are not available for downloading for " + pwDoc.FileName + ". Make sure they are accessible to the Clarity ProjectWise user");
                    return;
                }
                if (childrenNullBuffer > 0)
                {
                    InfoExt($"{childrenNullBuffer}/{pwDoc.Children.Count} children are not available for downloading for {pwDoc.FileName}. Make sure they are accessible to the Clarity ProjectWise user. All availble will be downloaded.");
                }
                foreach (var childDoc in pwDoc.Children)
                {
                    if (childDoc.Buffer == IntPtr.Zero)
                    {
                        continue;
                    }
                    // Build a file path
                    var fileName = childDoc.FileName;
                    // In working-directory mode workingDir is empty, so this resolves against the
                    // process's current directory; only the file name part is used for the
                    // duplicate check.
                    string fileToOut = Path.GetFullPath(Path.Combine(workingDir, fileName));
                    if (downloadedFiles.ContainsKey(Path.GetFileName(fileToOut).ToUpper()))
                    {
                        // Already downloaded
                        continue;
                    }
                    // current counts only the children actually tried, so the last number logged
                    // can stay below totalToDownload when some are skipped.
                    InfoExt($"Downloading dependent file {++current}/{totalToDownload} - {Path.GetFileName(fileToOut)} ({(includeMetadata ? "With Metadata" : "Without Metadata")})");

                    var didDownload = new Tuple<bool, string>(false, "");
                    if (_overrideProjectWiseLocalPath) // ProjectWiseWorkingFolder
                    {
                        didDownload = _downloadPWDocumentToDir(pw, childDoc, workingDir, includeMetadata);

                        if (didDownload.Item1)
                        {
                            // Grandchildren get the same workingDir, so the whole linked tree
                            // lands flat in one folder.
                            downloadedFiles.Add(didDownload.Item2, true);

                            // Download all children
                            downloadChildren(pw, childDoc, downloadedFiles, includeMetadata, workingDir);
                        }
                        else
                        {
                            downloadedFiles.Add(didDownload.Item2, false);
                        }
                    }
                    else
                    {
                        // Dependent files are expeted to on the path structure on the PW Server
                        didDownload = _downloadPWDocumentWorkingDir(pw, childDoc, includeMetadata);
                        if (didDownload.Item1)
                        {
                            downloadedFiles.Add(didDownload.Item2, true);

                            // Download all children
                            downloadChildren(pw, childDoc, downloadedFiles, includeMetadata, "");
                        }
                        else
                        {
                            downloadedFiles.Add(didDownload.Item2, false);
                        }
                    }
                }
            }
        }

        private bool _download(ProjectWise pw, string fileFrom, ref FilesDownloaded downloadedFiles, bool includeMetadata, bool includeLinks, string folderTo="", bool forcedAcceptNoExtension=false)
        {
            // Downloads one document and, when includeLinks is set, its child documents. It uses
            // folderTo when the override setting is on and the working-directory path otherwise.
            // Returns whether the main document downloaded. A missing folder or document is logged
            // and returns false.
            try
            {
                // forcedAcceptNoExtension is only forwarded to removeRoot, which yields the folder
                // path used for the lookup.
                string pathOnly = ProjectWiseSystemIO.removeRoot(fileFrom, forcedAcceptNoExtension);
                InfoExt("Downloading ProjectWise file: " + fileFrom + " to location " + folderTo);

                ProjectWiseProject folderFound = ProjectWiseSystemIO.getFolderByPath(pw, pathOnly);

                if (folderFound == null)
                {
                    ErrorExt("Projectwise folder " + pathOnly + " was not found.");
                    return false;
                }

                var filename = Path.GetFileName(fileFrom);
                ProjectWiseDocument pwDoc = pw.FindDocument2(folderFound, filename, (string f) => InfoExt(f));

                if (pwDoc == null)
                {
                    ErrorExt("Projectwise file " + filename + " was not found.");
                    return false;
                }

                var didDownload = new Tuple<bool, string>(false, "");
                if (_overrideProjectWiseLocalPath) // ProjectWiseWorkingFolder
                {
                    didDownload = _downloadPWDocumentToDir(pw, pwDoc, folderTo, includeMetadata);

                    if (didDownload.Item1)
                    {
                        downloadedFiles.Add(didDownload.Item2, true);

                        // Download all children
                        if (includeLinks)
                        {
                            downloadChildren(pw, pwDoc, downloadedFiles, includeMetadata, folderTo);
                        }
                    }
                }
                else
                {
                    didDownload = _downloadPWDocumentWorkingDir(pw, pwDoc, includeMetadata);
                    if (didDownload.Item1)
                    {
                        downloadedFiles.Add(didDownload.Item2, true);
                        if (includeLinks)
                        {
                            // Child failures are caught here only in working-directory mode. In
                            // the override branch they reach this method's outer catch and make
                            // the result false even after the main document downloaded.
                            try
                            {
                                // Download all children
                                downloadChildren(pw, pwDoc, downloadedFiles, includeMetadata);
                            }
                            catch (Exception e)
                            {
                                WarnExt($"Downloading children issue (Error Code: {pw.LastErrorId}, Description: {pw.LastErrorMessage}) : {e.ToString()}");
                            }
                        }
                    }
                }
                return didDownload.Item1;
            }
            catch (Exception ex)
            {
                LastErrorMessage = $"Unable to download document: {fileFrom}. {ex.Message} - (Error Code: {pw.LastErrorId}, Description: {pw.LastErrorMessage})";
                WarnExt($"Unable to download document: {fileFrom}. {ex.Message} - (Error Code: {pw.LastErrorId}, Description: {pw.LastErrorMessage})");
                return false;
            }
        }

        /// <summary>
        /// Downloads through the bridge with a null target folder and returns true with the path
        /// the bridge reports. Any exception is logged and gives false with an empty path.
        /// </summary>
        private Tuple<bool, string> _downloadPWDocumentWorkingDir(ProjectWise pw, ProjectWiseDocument pwDoc, bool includeMetadata)
        {
            try
            {
                // Download subsequent documents to the ProjectWise working directory
                if (_loginCache.ShouldLog(pw))
                {
                    InfoExt($"Downloading existing document to ProjectWiseWorkingFolder");
                }
                string filepath = pw.DownloadDocument(pwDoc, null, includeMetadata, (string msg) => InfoExt(msg));
                return new Tuple<bool, string>(true, filepath);
            }
            catch (Exception ex)
            {
                LastErrorMessage = $"Unable to download document: {pwDoc.Name}. {ex.Message} - (Error Code: {pw.LastErrorId}, Description: {pw.LastErrorMessage})";
                WarnExt($"Unable to download document: {pwDoc}. {ex.Message} - (Error Code: {pw.LastErrorId}, Description: {pw.LastErrorMessage})");
            }
            return new Tuple<bool, string>(false, "");
        }

        /// <summary>
        /// Removes a stale local copy and creates the target folder, then downloads into folderTo.
        /// It returns the path built from folderTo and the document's file name, not a path
        /// reported by the bridge.
        /// </summary>
        private Tuple<bool, string> _downloadPWDocumentToDir(ProjectWise pw, ProjectWiseDocument pwDoc, string folderTo, bool includeMetadata)
        {
            try
            {
                var newFileLocation = Path.Combine(folderTo, pwDoc.FileName);

                // Remove existing, prepare folder
                makeWriteableBeforeDownload(newFileLocation);

                InfoExt($"Downloading existing document to {folderTo}");

                // Download to the folder
                pw.DownloadDocument(pwDoc, folderTo, includeMetadata, (string msg) => InfoExt(msg));
                setWriteableAfterDownload(newFileLocation);
                return new Tuple<bool, string>(true, newFileLocation);
            }
            catch (Exception ex)
            {
                LastErrorMessage = $"Unable to download document: {pwDoc.Name}. {ex.Message} - (Error Code: {pw.LastErrorId}, Description: {pw.LastErrorMessage})";
                WarnExt($"Unable to download document: {pwDoc}. {ex.Message} - (Error Code: {pw.LastErrorId}, Description: {pw.LastErrorMessage})");
            }
            return new Tuple<bool, string>(false, "");
        }

        private void makeWriteableBeforeDownload(string newLocation)
        {
            // Acts only in override mode, the only mode in which this download path is used; a
            // failed delete is logged and the download still goes ahead.
            if (!_overrideProjectWiseLocalPath)
            {
                return;
            }
            if (File.Exists(newLocation))
            {
                try
                {
                    removeReadOnly(newLocation);
                    File.Delete(newLocation);
                }
                catch (Exception ex)
                {
                    InfoExt("Unable to delete the existing file local copy: " + newLocation + " : " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            var pathOnly = Path.GetDirectoryName(newLocation);
            if (!Directory.Exists(pathOnly))
            {
                Directory.CreateDirectory(pathOnly);
            }
        }

        private void setWriteableAfterDownload(string newLocation)
        {
            if (_overrideProjectWiseLocalPath)
            {
                return;
            }

            try
            {
                removeReadOnly(newLocation);
            }
            catch (Exception ex)
            {
                InfoExt("Unable to set file attributes to normal for downloaded file: " + newLocation + " : " + ex.GetType().Name + ": " + ex.Message);
            }

        }

        /// <summary>
        /// Remove the readonly flag from an existing file.  Useful for allowing ProjectWise to modify it.
        /// </summary>
        /// <param name="filename">File to fix</param>
        /// <returns></returns>
        private bool removeReadOnly(string filename)
        {
            // Sets the file's attributes to Normal alone, which clears read-only along with every
            // other flag, and returns true. A file whose attributes already include Normal is left
            // as it is. Returns false when the file is missing or the change throws.
            if (File.Exists(filename))
            {
                try
                {
                    var attrs = File.GetAttributes(filename);
                    if (attrs.HasFlag(FileAttributes.Normal))
                    {
                        return true;
                    }
                    File.SetAttributes(filename, FileAttributes.Normal);
                    return true;
                }
                catch (Exception ex)
                {
                    InfoExt("Unable to set File Attributes to 'Normal' " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Read setting from passed setting dictionary
        /// </summary>
        private void getPWSettings(IDictionary<string, string> settings)
        {
            // Keys must match exactly, and boolean values are compared to true ignoring case, so
            // values such as yes or 1 set false. A missing key keeps the field's current value,
            // and an unparsable relogin interval such as abc keeps the current interval, for
            // example 120.
            if (settings.Keys.Contains("Override ProjectWise Local Path"))
            {
                _overrideProjectWiseLocalPath = (settings.First(x => x.Key == "Override ProjectWise Local Path").Value.ToLower() == "true") ? true : false;
            }
            InfoExt("ProjectWise Override Local Path: " + _overrideProjectWiseLocalPath.ToString());

            if (settings.Keys.Contains("CheckOutForExistingFiles"))
            {
                _checkOutForExistingFiles = (settings.First(x => x.Key == "CheckOutForExistingFiles").Value.ToLower() == "true") ? true : false;
            }

            if (_checkOutForExistingFiles)
            {
                // This choice is written to the task log with the true flag, so the mode used for
                // existing files shows there.
                InfoExt("ProjectWise Setting: Checking Out Existing files.", true);
            }
            else
            {
                InfoExt("ProjectWise Setting: Replacing Active File Version For Existing files.", true);
            }

            if (settings.Keys.Contains("ReloginIntervalInMinutes"))
            {
                string interval = settings.First(x => x.Key == "ReloginIntervalInMinutes").Value;
                double d = 120;
                if(double.TryParse(interval, out d))
                {
                    _reloginIntervalInMinutes = d;
                }
            }

            if (settings.Keys.Contains("UseIMSLogin"))
            {
                _useIMSLogin = (settings.First(x => x.Key == "UseIMSLogin").Value.ToLower() == "true") ? true : false;
            }
        }
        #endregion
    }
}
