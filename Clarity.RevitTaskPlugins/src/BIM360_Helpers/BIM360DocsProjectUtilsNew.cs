/*
 * Connects a Revit task to a BIM 360 Docs project so it can copy, upload, delete and publish
 * models, and watch publish jobs until they finish. Initialize stores the project details, server
 * and project id, and every later call reads them, so it must run first. The API client and then
 * the folder cache, which is built on top of it, are created on first use and reused for the life
 * of the instance. Folder names are resolved to ids through that cache. The same file also holds a
 * set of parameter-name overrides with defaults and an ignore list, plus a small hub record.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Telsavia.RevitTaskPlugins.BIM360_Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Clarity.BIM360Utils;
    using Clarity.BIM360Utils.Cache;
    using Clarity.BIM360Utils.Creators;
    using Clarity.BIM360Utils.Models;
    using Clarity.PluginAPI.TaskErrorCodes;
    using Clarity.RevitTaskPlugins.BIM360_Helpers;
    using Clarity.SkyScraperApiProxy;
    using Clarity.SysUtils;
    using Telsavia.PluginAPI;

    ///  Project/Folder is defined as:    <Hub Name>://<ProjectName>/Project Files/BIM360://<Project>/<folder_path>/file
    class BIM360DocsProjectUtilsNew : IBIM360ProjectUtils
    {
        /// <summary>
        /// Optional host application; when it is null, LogF falls back to a no-op and Initialize's
        /// login check would dereference it.
        /// </summary>
        protected DalviVia.RevitApplication _revitApp = null;
        private Telsavia.PluginAPI.ITaskLogger _logger;

        /// <summary>
        /// Created lazily by getApi; CopyModel reads this field directly and relies on an earlier
        /// getApi call having filled it.
        /// </summary>
        private Clarity.SkyScraperApiProxy.BIM360Api _bim360Api = null;
        BIM360ProjectAndFolderDetails _projectAndFolderDetails = null;
        string _server = null;
        string _clarityProjectId = null;
        private BIM360CreateFolderCache _folderCache = null;
        /// <summary>
        /// Readonly and not assigned in the constructor, so it stays null and the login check in
        /// Initialize treats it as disabled.
        /// </summary>
        private readonly bool? _a360LoginEnabled = null;

        private readonly bool _needsBIM360Logged;
        private readonly bool _enableVerboseLoggingOfRequestApis;

        public string PRODUCT_KEYWORD { get { return "BIM360DOCS"; } }

        /// <summary>
        /// Factory that hides the internal constructor; it does no setup of its own, so callers
        /// still have to call Initialize before anything else.
        /// </summary>
        public static IBIM360ProjectUtils GetProjectUtils(DalviVia.RevitApplication revApp, ITaskLogger logger, bool needsBIM360Logged, bool enableVerboseLogging)
        {
            IBIM360ProjectUtils utils = new BIM360DocsProjectUtilsNew(revApp, logger, needsBIM360Logged, enableVerboseLogging);;
            return utils;
        }
        internal BIM360DocsProjectUtilsNew(DalviVia.RevitApplication revitApp, ITaskLogger logger, bool needsBIM360Logged, bool enableVerboseLogging)
        {
            this._revitApp = revitApp;
            this._logger = logger;
            _needsBIM360Logged = needsBIM360Logged;
            _enableVerboseLoggingOfRequestApis = enableVerboseLogging;
        }
        /// <summary>
        /// Never returns null, so the ?.Invoke calls always run. With a host app, the message goes
        /// to the Revit journal and the bool argument is ignored; without one, messages are
        /// dropped.
        /// </summary>
        internal Action<string,bool> LogF { 
            get {
                if (_revitApp != null)
                {
                    return (string m, bool b) => { _revitApp.GetApp().WriteJournalComment(m, false); };
                }
                else
                {
                    return (string m, bool b) => { };
                }
            } 
        }
        
        /// <summary>
        /// Builds the client once, from an OAuth token fetched for the stored server and project id
        /// under the "BIM360" scope, which is why Initialize must set those fields first. Later
        /// calls return the same instance.
        /// </summary>
        private Clarity.SkyScraperApiProxy.BIM360Api getApi()
        {
            if (_bim360Api == null)
            {
                var oauthToken = OAuthFATokenAccess.Get(_server, _logger.Log, _clarityProjectId, "BIM360");
                _bim360Api = new BIM360Api(oauthToken)
                {
                    DefaultLogFunction = _logger.Log,
                    EnableVerboseLoggingOfRequestApis = _enableVerboseLoggingOfRequestApis
                };
            }

            return _bim360Api;
        }

        /// <summary>
        /// Needs _projectAndFolderDetails from Initialize and calls getApi, so the first folder
        /// lookup also creates the API client. The cache logs every message as important (true).
        /// </summary>
        private BIM360CreateFolderCache getFolderCache()
        {
            if (_folderCache == null)
            {
                _folderCache = new BIM360CreateFolderCache(getApi(), _projectAndFolderDetails.createBIM360ProjectNoRoot(), (m, b) => { _logger.Log(m, true); });
            }
            return _folderCache;
        }

        /// <summary>
        /// Always returns true; the only failure path is the exception below.
        /// </summary>
        public bool Initialize(BIM360ProjectAndFolderDetails bim360ProjectAndFolderDetails, string server, string clarityProjectId, bool revitModelsOnly= true)
        {
            this._projectAndFolderDetails = bim360ProjectAndFolderDetails;
            this._server = server;
            this._clarityProjectId = clarityProjectId;

            // With _a360LoginEnabled always null, an empty LoginUserId always throws when BIM 360
            // login is required.
            if (_needsBIM360Logged)
            {
                if (string.IsNullOrEmpty(_revitApp.LoginUserId))
                {
                    if (!_a360LoginEnabled.HasValue || !_a360LoginEnabled.Value)
                        throw new ApplicationException("Task Server " + Environment.MachineName + " does not have a logged in Autodesk 360 User, and so can not use Revit BIM360.");
                }
            }

            return true;
        }

        /// <summary>
        /// The model URN is validated against the project looked up by id and region before any
        /// copy is made.
        /// </summary>
        public bool CopyModel(string modelURN, string targetFolder, string unusedFolderId)
        {
            string modelIdValid = new IdtoUrnValidator(BIM360ProjectLookup.Get(_projectAndFolderDetails.Id, _projectAndFolderDetails.Region)).ValidateModelUrn(modelURN, true);
            // Runs before the copy and passes an empty id, so the name must resolve through the
            // folder cache. That lookup calls getApi, which is what leaves _bim360Api non-null for
            // the next line.
            var targetFolderId = getFolderId(targetFolder, "");
            _logger.Log("Copying file to folder.", true);
            if (!_bim360Api.GetUploadUtil().CopyFile(_projectAndFolderDetails.Id, modelIdValid, targetFolderId ))
            {
                _logger.Log("File " + modelIdValid + "  did not upload correctly! ", true);
                return false;
            }
            return true;
        }

        public bool UploadModel(string fileToUpload, string folderName, string folderId)
        {
            // Scopes are read once and reused for each attempt.
            var scopes = getApi().GetProjectScopes(_projectAndFolderDetails.Id, _projectAndFolderDetails.HubId);

            bool uploaded;
            // At most two attempts, with a one-second pause after each failure. The folder id is
            // resolved again on every attempt, and an unknown folder throws instead of being
            // retried.
            var loops = 0;
            do
            {
                var targetFolderId = getFolderId(folderName, folderId);
                _logger.Log("Uploading file to folder", false);
                uploaded = getApi().GetUploadUtil().UploadFile(_projectAndFolderDetails.Id, targetFolderId,
                    UploadingDocumentDetails.GetDocumentWithUnknownStatus(fileToUpload, scopes)) != null;
                loops++;
                if (!uploaded)
                {
                    LogF?.Invoke($" => Retry upload after waiting ({loops})", true);
                    Thread.Sleep(1000);
                }
            } while (!uploaded && loops < 2);
            if (!uploaded)
            {
                _logger.Log("File " + Path.GetFileName(fileToUpload) + " did not upload correctly! ", true);
            }
            return uploaded;
        }
        /// <summary>
        /// Looks the document up by id and name first. A missing document throws, while a failed
        /// delete of a found document returns false, so callers must handle both.
        /// </summary>
        protected internal bool DeleteBIM360Document(string modelId, string modelName)
        {
            var model = new BIM360ApiModelCreator(getApi(), BIM360ProjectLookup.Get(_projectAndFolderDetails.Id, _projectAndFolderDetails.Region), 
                new BIM360ModelDetails(modelId, modelName), 
                (ms, b) => _logger.Log(ms,b)
                ).Get();
            if (model != null)
            {
                var result = getApi().DeleteItem(model);
                if (!result)
                {
                    return false;
                }
            } else {
                throw new System.ApplicationException("No model found with id " + modelId + " to delete!");
            }
            return true;
        }

        /// <summary>
        /// Both flags are ignored; the method only writes a log line.
        /// </summary>
        protected internal void RefreshBIM360FileAccessorCache(bool models, bool projects)
        {
            _logger.Log("Refreshing BIM360 File Accessor Cache", false);
        }

        /// <summary>
        /// Publishes every cloud model in the project, or only the ones that need it unless force
        /// is set. It then polls the started publishes until they finish or a deadline passes.
        /// waitForCompletion is not read here: this method always watches the publishes it started.
        /// </summary>
        public ePublishStatus PublishAllModels(bool withLinks, bool waitForCompletion, bool force)
        {
            var timeStart = DateTime.Now;
            IList<SkyScraperApiModel> models = new List<SkyScraperApiModel>();
            // A failed listing and an empty project both return PublishFailure before any
            // publishing starts.
            if (!getApi().GetModelsInProjects(models, new List<SkyScraperApiProject>() { _projectAndFolderDetails.createBIM360ProjectNoRoot() }) || models.Count == 0)
            {
                _logger.Log("No models found to publish in project '" + _projectAndFolderDetails.Name + "'", true);
                return ePublishStatus.PublishFailure;
            }

            // Non-cloud models are dropped here and never published; the log line below reports
            // the count only as a subtraction expression.
            var cloudModels = models.Where(m => m.IsCloudModel).ToList();

            _logger.Log($"Removed {models.Count} - {cloudModels.Count} uploaded models in project {_projectAndFolderDetails.Name} from Publishing", false);

            var publishUtil = getApi().GetPublishUtil();

            _logger.Log($"Publishing {cloudModels.Count} models in project {_projectAndFolderDetails.Name}", false);

            var publishedModels = new List<SkyScraperApiModel>();
            var errorModels = new List<SkyScraperApiModel>();
            var timedOutModels = new List<SkyScraperApiModel>();
            var done = 0;
            foreach (var model in cloudModels)
            {
                // Exceptions are caught per model, so one failing model is recorded in errorModels
                // and the loop goes on with the next.
                try
                {
                    bool needsPublish = force || publishUtil.ModelNeedsPublish(model);

                    if (needsPublish)
                    {
                        if (!publishUtil.PublishModel(model, withLinks))
                        {
                            errorModels.Add(model);
                         } else {
                            publishedModels.Add(model);
                        }
                    } else {
                        _logger.Log("Publish not needed for: " + model.FullName, true);
                    }
                 }
                 catch (Exception ex) {
                     _logger.Log("Model " + model.FullName + " failed to publish. Details: " + ex.Message, true);
                    errorModels.Add(model);
                }
            }
            if (publishedModels.Count > 0)
            {
                _logger.Log("Watching " + publishedModels.Count.ToString() + " published files until finished", true);
               
                bool allFinished = false;
                // timedOutModels begins as a copy of the published list; models are removed as
                // they finish, so whatever remains at the deadline counts as timed out.
                timedOutModels.AddRange(publishedModels);
                // The deadline allows half an hour per published model, e.g. 3 published models
                // give DateTime.Now plus 1.5 hours.
                DateTime endBy = DateTime.Now.AddHours(publishedModels.Count / 2.0);
                while (!allFinished && DateTime.Now < endBy)
                {
                    // A snapshot via ToList is iterated so models can be removed from
                    // timedOutModels inside the loop.
                    foreach (var publishedModel in timedOutModels.ToList())
                    {
                        if (publishUtil.IsPublishFinished(publishedModel, withLinks))
                        {
                            done++;
                            timedOutModels.Remove(publishedModel);
                            allFinished = timedOutModels.Count == 0;
                        }
                        
                    }
                }
            }
            // Any error, timeout or finished-count mismatch turns the result into a partial or
            // full failure.
            if (timedOutModels.Count > 0 || done != publishedModels.Count || errorModels.Count > 0)
            {
                _logger.Log("Some files in " + _projectAndFolderDetails.Name + " did not publish correctly!", true);
                if (errorModels.Count > 0)
                {
                    _logger.Log("Failed Models:  " + errorModels.Count.ToString() + "  models. : " + string.Join(", ", errorModels), true);
                }
                if (timedOutModels.Count > 0)
                {
                    _logger.Log("TimedOut Models:  " + timedOutModels.Count.ToString() + "  models. : " + string.Join(", ", timedOutModels), true);
                }
                _logger.Log(done.ToString() + " models finished successfully. ", true);
                // Partial failure if at least one model finished, otherwise full failure; e.g. 2
                // errors and 1 finished gives PublishStatusSomeFailureInMultipleModelPublish.
                return done > 0 ? ePublishStatus.PublishStatusSomeFailureInMultipleModelPublish : ePublishStatus.PublishFailure;
            }
            var t = DateTime.Now - timeStart;
            _logger.Log("Publish all models completed" + Clarity.SysUtils.TimeSpanForHumans.ShowTimespan(t), true);
            return ePublishStatus.PublishSuccess;
        }

        /// <summary>
        /// Starts the publish through publishModel. Only on PublishSuccess with waitForCompletion
        /// set does it poll until the publish finishes or 35 minutes pass; all other statuses are
        /// passed straight back.
        /// </summary>
        public ePublishStatus PublishModel(string modelName, string modelGuid, string modelUrn, bool withLinks, bool waitForCompletion, bool force)
        {
            string versionBeforePublish = "";
            ePublishStatus publishStatus = this.publishModel(modelName, modelGuid, modelUrn, withLinks, waitForCompletion, force, out versionBeforePublish);
            if (publishStatus == ePublishStatus.PublishSuccess)
            {
                if (!waitForCompletion)
                {
                    LogF?.Invoke("Not waiting for completion, return.", false);
                    return ePublishStatus.PublishSuccess;
                }

                // versionBeforePublish is filled only when waitForCompletion is true, which is the
                // only case that reaches here.
                LogF?.Invoke("Before Publish Model = " + modelName + " V" + versionBeforePublish, false);

                var creator = new BIM360ApiModelCreator(getApi(), BIM360ProjectLookup.Get(_projectAndFolderDetails.Id, _projectAndFolderDetails.Region),
                     new Clarity.BIM360Utils.Models.BIM360ModelDetails(modelUrn, modelName),
                     (string ms, bool b) => _logger.Log(ms, b)
                     );
                // The model is fetched at the version recorded before the publish, and that
                // versioned model is what IsPublishFinished polls below.
                creator.SetVersion(versionBeforePublish);
                var modelTip = creator.Get();

                bool done = false;
                var minutesCount = 35;
                DateTime endBy = DateTime.Now.AddMinutes(minutesCount);
                DateTime started = DateTime.Now;
                int totalSeconds = 0;
                var totalSleep = 3000;
                int tryCount = 0;
                // The loop only ends with done true or through the timeout return, so
                // PublishTimedOut is how an unfinished publish is reported.
                while (!done)
                {
                    if (DateTime.Now > endBy)
                    {
                        LogF($"Timed out while watching for {minutesCount} minutes publish to finish for file. Publish success unknown.", true);
                        return ePublishStatus.PublishTimedOut;
                    }
                    tryCount++;
                    // Runs before the delay is recomputed, so it reports the previous round's
                    // delay; the first round shows the initial 3s.
                    LogF?.Invoke($"{tryCount} try waiting for publish to finish. Retry again in (" + (totalSleep / 1000).ToString() + "s)", false);
                    // Every fifth try is also logged as important.
                    if (tryCount % 5 == 0)
                    {
                        LogF($"Waiting for publish to finish. Retry again in (" + (totalSleep / 1000).ToString() + "s)", true);
                    }

                    // The delay grows 10s, 20s, 30s, 40s for tries 1 to 4, then stays at 60s. That
                    // gives roughly 100s across the first four tries before the one-minute cadence
                    // begins within the 35-minute limit.
                    if (tryCount < 5)  // after 5 times, sleep for 1 mins between tries
                        totalSleep = 10000 * tryCount;
                    else
                        totalSleep = 60000;
 
                    totalSeconds += totalSleep;
                    Thread.Sleep(totalSleep);

                    // A new publish util is fetched from the cached client on each poll.
                    done = getApi().GetPublishUtil().IsPublishFinished(modelTip, withLinks);
                    if (done)
                    {
                        var ts = DateTime.Now - started;
                        // ts.Minutes is only the minutes part of the span, and it is shown only
                        // when it is above 1.
                        LogF($"Publish processing completed" + (ts.Minutes > 1 ? $" in {ts.Minutes} minutes" : ""), true);
                    }
                }
                if (!done)
                {
                    return ePublishStatus.PublishFailure;
                }
            }

            return publishStatus;
        }

        
        /// <summary>
        /// The out version is assigned on every path. It holds the tip version only when a publish
        /// is needed, waitForCompletion is set and the tip version lookup returns a model;
        /// otherwise it is empty.
        /// </summary>
        private ePublishStatus publishModel(string modelName, string modelGuid, string modelUrn, bool withLinks, bool waitForCompletion, bool force, out string versionBeforePublish)
        {
            var model = new BIM360ApiModelCreator(getApi(), BIM360ProjectLookup.Get(_projectAndFolderDetails.Id, _projectAndFolderDetails.Region), 
                new Clarity.BIM360Utils.Models.BIM360ModelDetails(modelUrn, modelName),
                (string ms, bool b) => _logger.Log(ms, b)
                ).Get();

            if (model == null)
            {
                _logger.Log("No model found with id " + modelUrn + " to publish!", true);
                versionBeforePublish = "";
                return ePublishStatus.PublishFailure;
            }
            // Non-cloud models are not treated as failures; they report PublishNotNeeded.
            if (!model.IsCloudModel)
            {
                versionBeforePublish = "";
                return ePublishStatus.PublishNotNeeded;
            }
            try {
                // force skips the needs-publish check entirely.
                bool needsPublish =  force || getApi().GetPublishUtil().ModelNeedsPublish(model);
                if (needsPublish)
                {
                    if (waitForCompletion)
                    {
                        // The tip version is read before the publish starts, so PublishModel can
                        // later compare against the version as it was before publishing.
                        var versionModel = getApi().GetModelUtil().GetModelTipVersion(_projectAndFolderDetails.Id, modelUrn,
                            _projectAndFolderDetails.Region);
                        if (versionModel != null)
                        {
                            versionBeforePublish = versionModel.Version;
                        } else
                        {
                            versionBeforePublish = "";
                        }
                    }else
                    {
                        versionBeforePublish = "";
                    }
                    if (!getApi().GetPublishUtil().PublishModel(model, withLinks))
                    {
                        _logger.Log("File " + Path.GetFileName(modelName) + " did not publish correctly! ", true);
                        return ePublishStatus.PublishFailure;
                    }
                } else {
                    versionBeforePublish = "";
                    return ePublishStatus.PublishNotNeeded;
                }

            } catch (Exception ex)
            {
                _logger.Log("Model " + model.FullName + " failed to publish. Details: " + ex.Message, true);
                versionBeforePublish = "";
                return ePublishStatus.PublishErrorUnknown;
            }
            return ePublishStatus.PublishSuccess;
        }

        /// <summary>
        /// Returns a constant; no error state is tracked.
        /// </summary>
        public string GetErrorMessage()
        {
            return "UNKNOWN!";
        }

        /// <summary>
        /// An explicit folder id wins without validation. Otherwise the folder name is looked up in
        /// the cache, passing false as the second argument. An empty name, or a name the cache
        /// cannot resolve, throws ClarityException with the folder-doesn't-exist code.
        /// </summary>
        private string getFolderId(string folderName, string folderId)
        {
            if (!string.IsNullOrEmpty(folderId))
            {
                return folderId;
            }
            else if (!String.IsNullOrEmpty(folderName)) // query cache for folder id
            {
                var testFolderId = getFolderCache().GetFolderId(folderName, false);

                if (!String.IsNullOrEmpty(testFolderId)) {
                    return testFolderId;
                }
            }
            throw new ClarityException("Foldername " + folderName + " doesn't exist!", ClarityErrorCode.HubSettings_FolderHandler_DoesntExist);
        }

        protected internal string GetFolderSubPathFromFilename(string filename, string projectName)
        {
            if (String.IsNullOrEmpty(filename))
            {
                return "";
            }

            string sFileName = filename.Replace("\\", "/");

            string pattern = "";
            string folderType = "";
            // "project files" is tested before "plans", so a path containing both is treated as
            // Project Files.
            if (filename.ToLower().Contains("project files"))
            {
                folderType = "Project Files";
                pattern = string.Format(@"BIM360://(.+)/(Project Files/.+)/{0}", Regex.Escape(Path.GetFileName(filename)));
            }
            else if (filename.ToLower().Contains("plans"))
            {
                folderType = "Plans";
                pattern = string.Format(@"BIM360://(.+)/(Plans/.+)/{0}", Regex.Escape(Path.GetFileName(filename)));
            }
            else
            {
                if (string.IsNullOrEmpty(projectName))
                {
                    return "";
                }
                pattern = string.Format(@"BIM360://{0}/(.+)/{1}", Regex.Escape(projectName), Regex.Escape(Path.GetFileName(filename)));
            }

            if (string.IsNullOrEmpty(pattern))
            {
                return "";
            }

            Regex regex = new Regex(pattern);
            Match match = regex.Match(sFileName);
            // With no match, the bare folder type is returned, e.g. "Project Files", or "" in the
            // project-name branch.
            if (!match.Success)
            {
                return folderType;
            }

            if (match.Groups.Count < 2)
            {
                return folderType;
            }

            // The last group is taken because the Project Files and Plans patterns have two
            // groups, while the project-name pattern has one.
            return match.Groups[match.Groups.Count - 1].Value;
        }

    }

    /// <summary>
    /// Holds the parameter names used to read BIM 360 hub and project details, starting from
    /// Create's defaults. Names can be overridden through the fluent setters and marked as ignored.
    /// </summary>
    public class BIM360ProjectDetailsParameterOverrides
    {
        /// <summary>
        /// ProjectDerivedGuidParameter has no matching property in this class.
        /// </summary>
        internal enum BIM360ProjectDetailsParameterOverridesEnum
        {
            HubNameParameter,
            HubIdParameter,
            HubTypeParameter,
            ProjectNameParameter,
            RegionParameter,
            ProjectIdParameter,
            ProjectGuidParameter,
            ProjectDerivedGuidParameter
        }

        internal string HubNameParameter { get; private set; }
        internal string HubIdParameter { get; private set; }
        internal string HubTypeParameter { get; private set; }
        internal string ProjectNameParameter { get; private set; }
        internal string RegionParameter { get; private set; }
        internal string ProjectIdParameter { get; private set; }
        internal string ProjectGuidParameter { get; private set; }

        /// <summary>
        /// Deduplicated by AddIgnore, so each kind appears at most once.
        /// </summary>
        List<BIM360ProjectDetailsParameterOverridesEnum> ignoredParameters = new List<BIM360ProjectDetailsParameterOverridesEnum>();

        public static BIM360ProjectDetailsParameterOverrides Create()
        {
            // ProjectIdParameter is left null here, and RegionParameter and ProjectGuidParameter
            // get defaults that SetParameterOverride cannot change.
            return new BIM360ProjectDetailsParameterOverrides
            {
                HubNameParameter = "CLARITY.HUBNAME",
                HubIdParameter = "CLARITY.HUBID",
                HubTypeParameter = "CLARITY.HUBTYPE",
                ProjectNameParameter = "CLARITY.SKYSCRAPERPROJECTNAME",
                RegionParameter = "CLARITY.BIM360REGION",
                ProjectGuidParameter = "CLARITY.BIM360PROJECTGUID"
            };
        }

        /// <summary>
        /// Only hub name, hub id, hub type and project name have a known default. Every other kind
        /// returns false, which IsProjectNameNotDefault-style callers would read as overridden.
        /// </summary>
        internal bool IsDefault(BIM360ProjectDetailsParameterOverridesEnum parameterType)
        {
            switch (parameterType)
            {
                case BIM360ProjectDetailsParameterOverridesEnum.HubNameParameter:
                    return this.HubNameParameter == "CLARITY.HUBNAME";

                case BIM360ProjectDetailsParameterOverridesEnum.HubIdParameter:
                    return this.HubIdParameter == "CLARITY.HUBID";

                case BIM360ProjectDetailsParameterOverridesEnum.HubTypeParameter:
                    return this.HubTypeParameter == "CLARITY.HUBTYPE";

                case BIM360ProjectDetailsParameterOverridesEnum.ProjectNameParameter:
                    return this.ProjectNameParameter == "CLARITY.SKYSCRAPERPROJECTNAME";
 
                default:
                    return false;
             }
       }

        /// <summary>
        /// Returns false for the region, project GUID and derived GUID kinds, leaving those values
        /// untouched.
        /// </summary>
        internal bool SetParameterOverride(BIM360ProjectDetailsParameterOverridesEnum parameterType, string parameterValue)
        {
            switch (parameterType)
            {
                case BIM360ProjectDetailsParameterOverridesEnum.HubNameParameter:
                    this.HubNameParameter = parameterValue;
                    return true;

                case BIM360ProjectDetailsParameterOverridesEnum.HubIdParameter:
                    this.HubIdParameter = parameterValue;
                    return true;

                case BIM360ProjectDetailsParameterOverridesEnum.HubTypeParameter:
                    this.HubTypeParameter = parameterValue;
                    return true;

                case BIM360ProjectDetailsParameterOverridesEnum.ProjectNameParameter:
                    this.ProjectNameParameter = parameterValue;
                    return true;

                case BIM360ProjectDetailsParameterOverridesEnum.ProjectIdParameter:
                    // ProjectIdParameter has no default in Create, so this is the only way it gets
                    // a value.
                    this.ProjectIdParameter = parameterValue;
                    return true;

                default:
                    return false;
            }
        }

        internal void AddIgnore(BIM360ProjectDetailsParameterOverridesEnum parameterType)
        {
            if (!ignoredParameters.Contains(parameterType))
            {
                ignoredParameters.Add(parameterType);
            }
        }

        internal bool IsIgnored(BIM360ProjectDetailsParameterOverridesEnum parameterType)
        {
            if (this.ignoredParameters.Contains(parameterType))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// The fluent setters drop SetParameterOverride's result and return this for chaining, e.g.
        /// Create().SetHubNameParameter("X").SetProjectIdParameter("Y").
        /// </summary>
        public BIM360ProjectDetailsParameterOverrides SetHubNameParameter(string hubName) {
            this.SetParameterOverride(BIM360ProjectDetailsParameterOverridesEnum.HubNameParameter, hubName);
            return this;
        }

        public BIM360ProjectDetailsParameterOverrides SetHubIdParameter(string id)
        {
            this.SetParameterOverride(BIM360ProjectDetailsParameterOverridesEnum.HubIdParameter, id);
            return this;
        }

        public BIM360ProjectDetailsParameterOverrides SetProjectNameParameter(string name)
        {
            this.SetParameterOverride(BIM360ProjectDetailsParameterOverridesEnum.ProjectNameParameter, name);
            return this;
        }

        public BIM360ProjectDetailsParameterOverrides SetProjectIdParameter(string id)
        {
            this.SetParameterOverride(BIM360ProjectDetailsParameterOverridesEnum.ProjectIdParameter, id);
            return this;
        }


        /// <summary>
        /// True whenever the project name parameter no longer equals its Create default, including
        /// when it was set to null.
        /// </summary>
        internal bool IsProjectNameNotDefault()
        {
            return !this.IsDefault(BIM360ProjectDetailsParameterOverridesEnum.ProjectNameParameter); 
        }

        internal bool IsHubNameNotDefault()
        {
            return !this.IsDefault(BIM360ProjectDetailsParameterOverridesEnum.HubNameParameter);
        }
    }
    /// <summary>
    /// Plain mutable holder for a hub's name, id and region; nothing in this file fills or reads
    /// it.
    /// </summary>
    class HubInfo
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Region { get; set; }
        public HubInfo() { }

    }
}
