/*
 * Implements a task plugin that downloads files from a BIM360/ACC project to a local folder or a
 * ProjectWise location, and covers the configuration, filtering and path-planning steps of that
 * download. The host first calls Initialize to supply the artifact folder, file accessors and
 * cancellation token, then CanProcessTask to check the destination, after which getTaskConfig
 * reads every task parameter into the private fields. validateTargetFolder checks and prepares the
 * destination, and postFilter and validatedFiles then decide which listed files are kept.
 * getDownloadLocation and getDestinationLocation turn each kept file into the path it is written
 * to first and the path it finally ends at. All of these methods read the fields that
 * getTaskConfig sets, so it must run before them.
 */
using Telsavia.PluginAPI;
using System;
using System.Data.SqlTypes;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Clarity.FileAccessor;
using Clarity.OAuth;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.ProjectWiseUtils;
using Clarity.SkyScraperApiProxy;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Clarity.BIM360Utils;
using Clarity.BIM360Utils.Models;
using Clarity.BIM360Utils.Metadata;

namespace Clarity.Integrations
{
    public partial class A360Download : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Set by CanProcessTask and read by nearly every other method for parameters and logging,
        /// so those methods need CanProcessTask to have run first.
        /// </summary>
        protected Task _currentTask;
        /// <summary>
        /// File accessors keyed by target kind; a ProjectWise destination requires the
        /// "PROJECTWISE" key in this map.
        /// </summary>
        protected IDictionary<string, IProjectFileAccessor> _projectFileAccessor;
        private CancellationToken _cancelToken;
        private ITokenDataAccess _oAuthTokenAccess;
        private ProjectWiseConnection _projectWiseConnection;
        private BIM360Api _bim360Api;
        /// <summary>
        /// Normalised by getTaskConfig to use backslashes and end with one, so the Path.Combine
        /// calls below add names directly under it.
        /// </summary>
        private string _destinationPath = "";
        /// <summary>
        /// Read-only reference that getTaskConfig fills; when it holds the single entry "*.*" or
        /// "*", postFilter applies no name filter.
        /// </summary>
        private readonly IList<string> _fileWildcards = new List<string>();
        /// <summary>
        /// Age limit for the date filter; postFilter uses its absolute value, so -30 and 30 act the
        /// same.
        /// </summary>
        private double _numberOfDays = 30.0;
        private BIM360ProjectDetails _projectDetails;
        private string _titleBlockNames;
        private bool _versionedFile;
        private bool _extractAutoCadMetadata;
        private string _attributeMappingFile;
        private string[] _foldersPath;
        private bool _includeSubfolders;
        private bool _createZip;
        private bool _createSubfolders;
        private BIM360Download.UnzipOptions _unzipDestination;
        private bool _dateFilter;
        /// <summary>
        /// Counts every file skipped as a duplicate in the last validatedFiles call, including
        /// repeats of a name that is logged only once.
        /// </summary>
        private int _numDuplicates;
        private string _artifactPath;
        /// <summary>
        /// Built lazily on the first postFilter call and then reused, so later changes to
        /// _fileWildcards have no effect on it.
        /// </summary>
        private List<Regex> _expressions;
        private bool _createMetadata;

        private const int PARALLEL_DOWNLOAD_THREAD_COUNT = 4;
        /// <summary>
        /// Falls back to "Unknown" when no task has been set yet; otherwise the label comes from
        /// the task's target type and is used in error and log messages.
        /// </summary>
        public string BIM360Type
        {
            get
            {
                if (_currentTask == null)
                    return "Unknown";
                return NamingUtils.BIM360Type(_currentTask.TargetType);
            }
        }
        /// <summary>
        /// When extraData is null the accessor map stays null and the token becomes
        /// CancellationToken.None, which checkTaskKilled then treats as "never cancelled".
        /// </summary>
        void IWindowsPlugIn.Initialize(ExecuteContext context, PluginExtraData extraData)
        {
            _artifactPath = context.ArtifactFolder;
            _projectFileAccessor = extraData?.ProjectFileAccessor;
            _cancelToken = extraData?.CancelToken ?? CancellationToken.None;
        }

        /// <summary>
        /// Compares the upper-cased task type, so any casing of "A360Download" is accepted.
        /// </summary>
        public bool CanProcess(string taskType)
        {
            return taskType.ToUpper() == "A360DOWNLOAD";
        }
        /// <summary>
        /// Accepts the task unless the destination is a ProjectWise path and this server has no
        /// ProjectWise accessor. Any exception while checking also counts as acceptance, and
        /// _currentTask is stored as a side effect even when false is returned.
        /// </summary>
        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            try
            {
                _currentTask = t;
                var destination = t.GetParameterValue("Destination Path", "");

                //checks if destination empty string
                if (string.IsNullOrEmpty(destination))
                    return true;

                //checks for default clarity behavior of temporary storage
                if (destination.ToUpper() == "%TEMP%")
                    return true;

                // Normalised the same way getTaskConfig does it, so that both see the same path
                // form when they detect ProjectWise.
                destination = destination.Replace('/', '\\');
                
                if (!destination.EndsWith("\\"))
                    destination += "\\";

                // The check runs only when extra data was supplied; with null extra data a
                // ProjectWise destination is still accepted here and is checked again later in
                // validateTargetFolder.
                if (ProjectWiseServerUtils.IsProjectWiseTarget(destination) 
                    && pluginExtraData != null && !pluginExtraData.ProjectFileAccessor.ContainsKey("PROJECTWISE")) 
                {
                     t.AddOneTimeClaimMessageToLog(Environment.MachineName, "Processor replied that it cannot output to ProjectWise on this task server: " 
                                          + Environment.MachineName + ".. skipping!", true);
                    return false;
                }
            }
            catch
            {
                return true;
            }
            return true;
        }
        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(GetCapabilities(),
                GetConfiguration(),
                GetSupportedScopes(),
                "Downloads any files from BIM360/ACC to a local folder. NOTE: This can only be used in an ACC/BIM360 type Project.",
                GetHelpURL(),
                true,
                "",
                null,
                PlugIn.defaultWindowsPlatform,
                "Synchronization",
                "BIM360/ACC Download",
                true,
                "");
        }

        /// <summary>
        /// The single capability name matches the type string that CanProcess accepts.
        /// </summary>
        public string[] GetCapabilities()
        {
            return new[] { "A360Download" };
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FA360_Download.htm";
        }

        /// <summary>
        /// Reads the task's parameter definition XML from a resource embedded in this assembly. Any
        /// failure, such as a missing resource, returns null instead of throwing.
        /// </summary>
        public string GetConfiguration()
        {
            try
            {
                string returnString;
                using (StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.Integrations.A360DownloadConfig.xml")))
                {
                    returnString = sr.ReadToEnd();
                }
                return returnString;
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

        /// <summary>
        /// Reports that downloads are not run in parallel, while still handing back the thread
        /// count of 4 held in PARALLEL_DOWNLOAD_THREAD_COUNT.
        /// </summary>
        private bool getInParallel(out int parallelThreadCount)
        {
            parallelThreadCount = PARALLEL_DOWNLOAD_THREAD_COUNT;
            return false;
        }

        /// <summary>
        /// Returns true when a file should be downloaded. The file must match at least one wildcard
        /// pattern, must be newer than the age limit when the date filter is on, and must not be a
        /// path that ValidatePaths.IsPlans flags.
        /// </summary>
        private bool postFilter(SkyScraperApiModel file)
        {
            if(_expressions == null)
            {
                _expressions = new List<Regex>();

                // A single "*.*" or "*" wildcard leaves the expression list empty, and the name
                // check is then skipped entirely.
                if (!((_fileWildcards.Count == 1) && ((_fileWildcards[0].Trim() == "*.*") || (_fileWildcards[0].Trim() == "*"))))
                {
                    _fileWildcards.ToList().ForEach(f => _expressions.Add(FindFilesByRegex.FindFilesPatternToRegex.Convert(f)));
                }
            }

            // Cut-off time in UTC: with _numberOfDays = 30, any file last updated more than 30
            // days before now is filtered out.
            var daysOld = DateTime.UtcNow.AddDays(-1.0 * System.Math.Abs(_numberOfDays));

            if (_expressions.Count > 0)
            {
                bool isMatch = false;
                // Matching stops at no particular pattern; the file passes if any one of the
                // patterns matches its name.
                _expressions.ForEach(e => {if (e.IsMatch(file.Name)) {isMatch = true; } });
                
                if (!isMatch) {
                    _currentTask.AddToLog(@"Filtering " + file.Name + " by name (does not match filters).", false);
                    return false;
                }
            }

            if (_dateFilter)
            {
                try
                {
                    if (file.LastUpdated < daysOld)
                    {
                        _currentTask.AddToLog(String.Format("Filtering {0} (v{1}) by current date {2} < {3}(more than {4} days)",
                                                            file.Name, file.Version, file.LastUpdated.ToShortDateString(), daysOld.ToShortDateString(), _numberOfDays), false);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // An exception while comparing dates excludes the file rather than letting it
                    // through.
                    _currentTask.TaskLogger.LogException("postFilter() Unable to parse modelLastUpdated to long", ex);
                    return false;
                }
            }

            return Clarity.BIM360Utils.Validator.ValidatePaths.IsPlans(file.FullName) == false;
        }

        /// <summary>
        /// Final path of a file. Subfolders are kept only for an unzipped ProjectWise target with
        /// Create Subfolders on; for example "pw:\Out\", folder "A\B" and name "x.rvt" give
        /// "pw:\Out\A\B\x.rvt", and every other case gives "pw:\Out\x.rvt".
        /// </summary>
        private string getDestinationLocation(SkyScraperApiModel model)
        {
            var destinationPath = _destinationPath;

            if (_createZip == false && ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath) && _createSubfolders)
                destinationPath = Path.Combine(_destinationPath, model.FolderPath);

            return Path.Combine(destinationPath, model.Name);
        }

        /// <summary>
        /// Path a file is first downloaded to. Zipped output and ProjectWise targets land in the
        /// task's temporary folder, with the folder path added when Create Subfolders is on, while
        /// a local unzipped target receives the file directly under _destinationPath.
        /// </summary>
        private string getDownloadLocation(SkyScraperApiModel model, string tmpFolder)
        {
            string destination;
            if (_createZip)
            {
                if (_createSubfolders)
                {
                    if (string.IsNullOrEmpty(model.FolderPath))
                    {
                        _currentTask.AddToLog("No folder path found to create for model: " + model.Name + " using temp directory created for task.", true);
                        destination = tmpFolder;
                    }
                    else
                    {
                        try
                        {
                            //This zip destination drives alot of performance and is critical that it downloads to a local folder.
                            destination = tmpFolder.CombineAndCreate(model.FolderPath);
                        }
                        catch (Exception ex)
                        {
                            // When the task runs under a Windows user account, the error is
                            // rewrapped with a hint about that user's access to the path;
                            // otherwise the original exception is rethrown.
                            if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                            {
                                throw new ApplicationException("Error creating download location: " + ex.GetType().Name + " : " + ex.Message +
                                                               ". The task is running in a user security context. Verify the user has access to the path.");
                            }
                            else throw;

                        }
                    }
                }
                else
                {
                    destination = tmpFolder;
                }
            }
            else if (ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath))
            {
                destination = _createSubfolders ? Path.Combine(tmpFolder, model.FolderPath) : tmpFolder;
            }
            else
            {
                destination = _createSubfolders ? Path.Combine(_destinationPath, model.FolderPath) : _destinationPath;
            }

            return Path.Combine(destination, model.Name);
        }
        /// <summary>
        /// Drops files with an empty name and files whose download path was already taken by an
        /// earlier file, so the first file listed wins. For example, with Create Subfolders off,
        /// "A\x.rvt" and "B\x.rvt" both map to "&lt;dest&gt;\x.rvt", the second is skipped, and
        /// _numDuplicates becomes 1.
        /// </summary>
        private List<SkyScraperApiModel> validatedFiles(IList<SkyScraperApiModel> documents, string region, string tmpFolder)
        {
            List<string> existingFiles = new List<string>();
            _numDuplicates = 0;

            List<SkyScraperApiModel> validDocuments = new List<SkyScraperApiModel>();

            IList<string> duplicatedFileNames = new List<string>();


            foreach (var document in documents)
            {
                if (string.IsNullOrEmpty(document.Name))
                {
                    _currentTask.AddToLog("ERROR - " + BIM360Type + " file api returned empty name!  Skipping!", true);
                    continue;
                }

                var downloadLocation = getDownloadLocation(document, tmpFolder);
                // The duplicate check uses exact string comparison on the path, so paths differing
                // only in letter case count as different.
                if (existingFiles.Contains(downloadLocation))
                {
                    if (!duplicatedFileNames.Contains(document.Name))
                    {
                        _currentTask.AddToLog("Found duplicated " + downloadLocation + ", " + document.Name + ", " + document.FullName, true );
                        duplicatedFileNames.Add(document.Name);
                    }
                    _numDuplicates++;
                    continue;
                }

                // Each region check below only logs when the URN lacks that region's marker text;
                // it never removes the file.
                if (region == "US" && !document.Urn.Contains("wipprod"))
                {
                    _currentTask.AddToLog("Found wrong region on URN for model " + document.Name + ", " + document.FullName + ", " + document.Urn + " (" + region + ")", false);
                }

                if (region == "EMEA" && !document.Urn.Contains("wipemea"))
                {
                    _currentTask.AddToLog("Found wrong region on URN for model " + document.Name + ", " + document.FullName + ", " + document.Urn + " (" + region + ")", false);
                }

                if (region == "APAC" && !document.Urn.Contains("wipprodanz"))
                {
                    _currentTask.AddToLog("Found wrong region on URN for model " + document.Name + ", " + document.FullName + ", " + document.Urn + " (" + region + ")", false);
                }

                if (region == "JPN" && !document.Urn.Contains("wips2nfl"))
                {
                    _currentTask.AddToLog("Found wrong region on URN for model " + document.Name + ", " + document.FullName + ", " + document.Urn + " (" + region + ")", false);
                }

                if (region == "DEU" && !document.Urn.Contains("wips5jku"))
                {
                    _currentTask.AddToLog("Found wrong region on URN for model " + document.Name + ", " + document.FullName + ", " + document.Urn + " (" + region + ")", false);
                }

                if (region == "IND" && !document.Urn.Contains("wips9vkd"))
                {
                    _currentTask.AddToLog("Found wrong region on URN for model " + document.Name + ", " + document.FullName + ", " + document.Urn + " (" + region + ")", false);
                }

                if (region == "GBR" && !document.Urn.Contains("wipsa3f7"))
                {
                    _currentTask.AddToLog("Found wrong region on URN for model " + document.Name + ", " + document.FullName + ", " + document.Urn + " (" + region + ")", false);
                }

                if (region == "CAN" && !document.Urn.Contains("wips7bwc"))
                {
                    _currentTask.AddToLog("Found wrong region on URN for model " + document.Name + ", " + document.FullName + ", " + document.Urn + " (" + region + ")", false);
                }

                existingFiles.Add(downloadLocation);
                validDocuments.Add(document);
            }
            // The summary reports the total number of skipped copies, which can be larger than the
            // number of distinct names listed.
            if (duplicatedFileNames.Count > 0)
            {
                _currentTask.AddToLog(string.Format("Warning: {0} duplicate files were found and will be skipped on download. Files: {1}. Creating the subfolders in the task should prevent overwrite.", _numDuplicates, string.Join(",", duplicatedFileNames)), false);
            }

            return validDocuments;
        }
        /// <summary>
        /// A task without a real token can never be cancelled. Otherwise an
        /// OperationCanceledException is thrown once cancellation has been requested.
        /// </summary>
        private void checkTaskKilled()
        {
            if (_cancelToken == default(CancellationToken)) return;
            _cancelToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Rejects an empty or protected destination before any download starts. ProjectWise
        /// targets need a matching accessor, and local targets must be rooted paths that exist or
        /// can be created and that can be written to.
        /// </summary>
        private void validateTargetFolder()
        {
            if (string.IsNullOrEmpty(_destinationPath))
                throw new ApplicationException("The Target Folder must be configured as the location to deliver the " +
                                               "Revit Files.");

            // Any path starting with %TEMP% is replaced by the whole system temp path, so text
            // after the token is dropped.
            if (_destinationPath.ToUpper().StartsWith("%TEMP%"))
                _destinationPath = Path.GetTempPath();

            if (ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath))
            {
                if (SecDefinition.IsBlockedDir(_destinationPath, (m) =>
                {
                    _currentTask.AddToLog(m, false);
                }))
                {
                    throw new ApplicationException(
                        "The destination folder: " + _destinationPath + " is protected. Tasks cannot run against protected folder locations.");
                }

                // The discard only tests that the key is present; the accessor itself is not used
                // here.
                if (_projectFileAccessor == null || !_projectFileAccessor.TryGetValue("PROJECTWISE", out _))
                    throw new ApplicationException("No ProjectWise file accessor dll found.");
            }
            else
            {
                // A relative local path is rejected with PARAMETER_INVALID instead of being
                // resolved against the working directory.
                if (!Path.IsPathRooted(_destinationPath))
                    throw new ClarityException("The Target Folder must be configured as a full file path: " + _destinationPath, ClarityErrorCode.PARAMETER_INVALID);

                if (SecDefinition.IsBlockedDir(_destinationPath, (m) =>
                {
                    _currentTask.AddToLog(m, false);
                }))
                {
                    throw new ApplicationException(
                        "The destination folder: " + _destinationPath + " is protected. Tasks cannot run against protected folder locations.");
                }

                //Lets be proactive and make sure we can access the folder and write to it before we move on.
                _destinationPath.ExistsOrCreateFolderThrow();
                _destinationPath.TestWritable();
            }
        }

        /// <summary>
        /// Reads every task parameter into the fields and throws ApplicationException when the
        /// project name, project id, destination path or named mapping file is missing.
        /// </summary>
        private void getTaskConfig()
        {
            var a360FolderPathFilter = _currentTask.GetParameterValue("A360 Root Download Folder (optional)", "");
            var bim360FolderPathFilter = _currentTask.GetParameterValue("BIM360 Root Download Folder (optional)", "");

            // Splits on either slash and drops empty parts, so "/Project Files//Design/" becomes
            // ["Project Files", "Design"]. A BIM360 folder value, when set, replaces the A360 one.
            _foldersPath = !string.IsNullOrEmpty(a360FolderPathFilter) ? a360FolderPathFilter.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries) : null;
            if (!string.IsNullOrEmpty(bim360FolderPathFilter)) _foldersPath = bim360FolderPathFilter.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

            _projectDetails = new BIM360ProjectDetails()
            {
                HubName = _currentTask.GetParameterValue("Clarity.HubName", ""),
                HubId = _currentTask.GetParameterValue("Clarity.HubId", ""),
                HubType = _currentTask.GetParameterValue("Clarity.HubType", "")
            };
            // The region parameter defaults to "US" when it is not set.
            var lookup = BIM360ProjectLookup.Get(_currentTask.ExternalProjectId, _currentTask.GetParameterValue("CLARITY.BIM360REGION", "US"));
            _projectDetails.ProjLookupInfo = lookup;
            _projectDetails.Name = _currentTask.GetParameterValue("Clarity.SkyscraperProjectName", "");
            if (string.IsNullOrEmpty(_projectDetails.Name))
            {
                throw new ApplicationException("No " + BIM360Type + " project name attached to this project!");
            }
            if (string.IsNullOrEmpty(_projectDetails.ProjLookupInfo.Id))
            {
                throw new ApplicationException("No " + BIM360Type + " project id attached to this project!");
            }
            _includeSubfolders = _currentTask.GetParameterBool("Include Subfolders", true);
            // Creating subfolders is forced off whenever subfolders are not included.
            _createSubfolders = _includeSubfolders ? _currentTask.GetParameterBool("Create Subfolders", true) : false;
            var unzipParam = _currentTask.GetParameterValue("Unzip Destination Files", "No");
            switch (unzipParam)
            {
                case "No":
                // Any value other than "Yes" or "Only Main Document", including an unexpected
                // string, means no unzipping.
                default:
                    _unzipDestination = BIM360Download.UnzipOptions.NoUnzip;
                    break;
                case "Yes":
                    _unzipDestination = BIM360Download.UnzipOptions.UnzipAllFiles;
                    break;
                case "Only Main Document":
                    _unzipDestination = BIM360Download.UnzipOptions.UnzipOnlyMainDocument;
                    break;
            }

            IList<string> fileWildcards = _currentTask.GetParamStringList("File Wildcards");

            bool isDeprecatedParameter = false;
            // A null "File Wildcards" list falls back to the "File Extensions" parameter, whose
            // entries are bare extensions.
            if (fileWildcards == null)
            {
                fileWildcards = _currentTask.GetParamStringList("File Extensions");
                isDeprecatedParameter = true;
            }

            // An empty list, "[ALL]" or "*.*" all collapse to the single "*.*" wildcard, which
            // postFilter treats as no filter.
            if (fileWildcards.Count == 0 || fileWildcards.Contains("[ALL]") || fileWildcards.Contains("*.*"))
            {
                _fileWildcards.Add("*.*");
            }
            else if (isDeprecatedParameter)
            {
                _currentTask.AddToLog("Upgrading from older version of clarity bim360 download " + string.Join(",", fileWildcards), false);

                foreach (var extension in fileWildcards)
                {
                    // Each bare extension becomes a wildcard, for example "rvt" becomes "*.rvt".
                    _fileWildcards.Add(string.Format("*.{0}", extension));
                }
            }
            else
            {
                foreach (var extension in fileWildcards)
                {
                    _fileWildcards.Add(extension);
                }
            }

            _numberOfDays = _currentTask.GetParameterInt("Number of Days", 30);

            var dateFilterOption = _currentTask.GetParameterValue("Date Filter", "All Files");
            // The date filter turns on only for this exact option text; any other value downloads
            // files of every age.
            _dateFilter = dateFilterOption == "Modified In the Last Number of Days";

            _destinationPath = _currentTask.GetParameterValue("Destination Path", "");

            if (string.IsNullOrEmpty(_destinationPath))
            {
                throw new ApplicationException("You must specify a destination path!");
            }

            _destinationPath = _destinationPath.Replace('/', '\\');
            // Bracketed tokens in the path are resolved by TaskUtilities.ParseFolder against the
            // task and the artifact folder before the trailing backslash is added.
            if (_destinationPath.Contains("["))
                _destinationPath = TaskUtilities.ParseFolder(_destinationPath, _currentTask, _artifactPath);
            if (!_destinationPath.EndsWith("\\"))
                _destinationPath += "\\";

            _versionedFile = _currentTask.GetParameterBool("Versioned File", false);
            _attributeMappingFile = _currentTask.GetParameterValue("Attribute Mapping XML File", "");


            // The mapping file is optional, but when it is given it has to exist at configuration
            // time.
            if (!string.IsNullOrEmpty(_attributeMappingFile) && !File.Exists(_attributeMappingFile))
            {
                throw new ApplicationException("Unable to find attribute mapping xml file: " + _attributeMappingFile + "!");
            }

            _createZip = _currentTask.GetParameterBool("Zip File(s)", false);
            _createMetadata = _currentTask.GetParameterBool("Include BIM360 Metadata file", false);
            _extractAutoCadMetadata = _currentTask.GetParameterBool("Extract AutoCAD Metadata", false);

            if (_extractAutoCadMetadata)
            {
                // Clarity 2025 dropped autocad (crendows) plugin support
                // Until windows app can be publisher, set to false.
                _extractAutoCadMetadata = false;
                // The setting is forced back to false and the user is told so in a visible log
                // entry.
                _currentTask.AddToLog("Extracting AutoCAD Metadata is no longer supported in Clarity 2025", true);
                return;
            }
        }

        /// <summary>
        /// Does nothing when no task has been set, so it is safe to call before CanProcessTask.
        /// </summary>
        private void log(string msg, bool visible = true)
        {
            _currentTask?.AddToLog(msg, visible);
        }
    }
}
