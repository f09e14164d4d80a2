/*
 * Publishes cloud-workshared Revit models to BIM 360/ACC as a task plugin, either for one file or
 * for a whole project. Initialize must supply the open document before Execute runs. Execute then
 * reads task parameters into fields, sets up the project utilities and branches on the task scope.
 * File scope publishes one model and can push sheet metadata to BIM 360 custom attributes and
 * reopen a fresh download. Project scope publishes every model or a wildcard-filtered set, and an
 * assembly resolver is hooked only while Execute runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Collections;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using System.Xml;

using Telsavia.PluginAPI;
using DalviVia;
using Telsavia.RevitPluginAPI;

using Clarity.FileAccessor;
using Clarity.SysUtils;
using Clarity.DistributedTasks;
using Clarity.SkyScraperApiProxy;
using Clarity.BIM360Utils.Metadata;
using Clarity.RevitTaskPlugins.BIM360_Helpers;
using Telsavia.RevitTaskPlugins.BIM360_Helpers;
using Clarity.PluginAPI.TaskErrorCodes;

namespace Telsavia.RevitTaskPlugins

{
    /// <summary>
    /// Per-run state lives in fields: Initialize sets the document, Revit wrapper and file
    /// accessors, while Execute and getOptionsFromParameters fill the task, project details and
    /// model options.
    /// </summary>
    public class C4RPublishLatest : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Keys are the upper-cased short assembly names resolved from the Collaboration for Revit
        /// directory; resolving the same name again replaces the stored assembly.
        /// </summary>
        private readonly Dictionary<string, Assembly> _loadedAssemblies = new Dictionary<string, Assembly>();
        private Document _doc;
        private PluginAPI.Task _currentTask;
        private DalviVia.RevitApplication _revitApp;
        private IDictionary<string, IProjectFileAccessor> _fileAccessors;
        private bool? _a360LoginEnabled;
        private IBIM360ProjectUtils bim360ProjectUtils;
        private Clarity.RevitTaskPlugins.BIM360_Helpers.BIM360ProjectAndFolderDetails _bim360ProjectDetails;


        /// <summary>
        /// Read from the CLARITY.MODELEXTERNALID parameter and passed to PublishModel for
        /// file-scope publishes.
        /// </summary>
        private string _modelURN;
        /// <summary>
        /// Read from CLARITY.BIM360MODELGUID; an empty value also makes a reload after publish
        /// possible (see the up-to-date check in Execute).
        /// </summary>
        private string _modelGuid;
        /// <summary>
        /// True only when "Reopen File after Publish" is exactly "Yes", its default; "yes" or "No"
        /// give false.
        /// </summary>
        private Boolean _reloadAfterPublish;
        /// <summary>
        /// Passed to every PublishModel and PublishAllModels call; it defaults to false when the
        /// parameter is absent.
        /// </summary>
        private bool _waitForCompletion;

        public void GetPlugInOptions(PlugIn plugIn)
        {
            string notes;
            string helpUrl;
            string configData;

            configData = this.GetConfiguration();
            notes = "This task will publish the live model changes to the central BIM 360/ACC storage area (to be visible to others).  Note: this is only available on BIM 360/ACC projects.";
            helpUrl = this.GetHelpURL();

            // Registers the capability "C4RPublish", the embedded configuration XML, the
            // File/Project scopes, the notes and the help page, with the remaining arguments fixed
            // as literals.
            plugIn.Set(this.GetCapabilities(), configData, this.GetSupportedScopes(), notes, helpUrl, false, "", null, "", "Collaboration", "BIM 360/ACC Revit Publish", false, "RVT");
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FC4R_Publish.htm";
        }

        public string[] GetCapabilities()
        {
            return new string[] { "C4RPublish" };
        }

        public string GetSupportedScopes()
        {
            return "File, Project";
        }

        /// <summary>
        /// Returns the embedded config XML, or null on any failure; a missing resource gives a null
        /// stream, and the StreamReader constructor throws on it, which lands in the catch.
        /// </summary>
        public string GetConfiguration()
        {
            try
            {
                Stream strm = Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.C4RPublishLatest-Config.xml");
                String res = null;
                using (StreamReader reader = new StreamReader(strm))
                {
                    res = reader.ReadToEnd();
                }
                return res;
            }
            catch
            {
                return null;
            }
        }

        public bool CanProcess(string taskType)
        {
            // The comparison is case-insensitive through upper-casing, so "c4rPublish" also
            // matches.
            return taskType.ToUpper() == "C4RPUBLISH";
        }

        public bool CanProcessTask(PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }

        /// <summary>
        /// Returns false only when an exception is caught; a publish status of PublishFailure still
        /// returns true and is reported through ErrorMessage and ErrorType.
        /// </summary>
        public bool Execute(PluginAPI.Task t)
        {
            // The resolver stays attached for the whole run so that Collaboration for Revit DLLs
            // can load during publish; the finally block detaches it.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            if (this._doc == null)
            {
                throw new Exception("The plugin has not been initialized with a document!");
            }
            try
            {
                this._currentTask = t;
                // This task produces no local output files, so none are uploaded.
                t.ShouldUploadFiles = false;

                log("Init Autodesk 360 login", false);
                // Must run after _currentTask is set, because it builds _bim360ProjectDetails from
                // _currentTask. It throws a ClarityException for non-BIM 360 targets, which the
                // first catch turns into the task error.
                getOptionsFromParameters(t);

                bim360ProjectUtils = BIM360DocsProjectUtilsNew.GetProjectUtils(_revitApp, t.TaskLogger, true, t.GetParameterBool("EnableVerboseLoggingOfRequestApis", false));

                // A false return becomes an ApplicationException, which the general catch records
                // as a Process error.
                if (!bim360ProjectUtils.Initialize(_bim360ProjectDetails, t.Server, t.GetClarityProjectId(), true)) throw new ApplicationException("No BIM 360 project utils object could be created!");
                _currentTask.AddToLog("Retrieved Collaboration for Revit Project. : " + _bim360ProjectDetails.Name, true);
                
                log("Retrieved BIM360/ACC Project. : " + _bim360ProjectDetails.Name, false);

                bool withLinks = t.GetParameterBool("Publish With Links", true);
                bool forcePublish = t.GetParameterBool("Force Publish", false);

                // Scopes other than File and Project match no case, so nothing is published and
                // the run still returns true.
                ePublishStatus stat = ePublishStatus.PublishErrorUnknown;
                string modelName;
                switch (t.Scope)
                {
                    case PluginAPI.Task.TaskScopeEnum.File:   // File scope
                        modelName = t.Target;

                        log(string.Format("Publishing model {0} {1}", modelName, withLinks ? "with links" : "without links"));

                        // Target is used as the model name; the GUID and URN come from the
                        // parameters read in getOptionsFromParameters.
                        stat = bim360ProjectUtils.PublishModel(modelName, this._modelGuid, this._modelURN, withLinks, this._waitForCompletion, forcePublish);
                        // ErrorMessage is set from the status on every outcome, success included;
                        // the failure branch below may append more detail.
                        t.ErrorMessage = BIM360PublishUtils.GetErrorMessage(stat, t.TaskLogger.Log);

                        log("Publish Status: " + stat.ToString());
                        if (stat == ePublishStatus.PublishSuccess)
                        {
                            // The metadata push reads _doc, so it must happen before the reload
                            // below closes the document.
                            if (t.GetParameterBool("Push Revit Metadata to BIM360", false))
                            {
                                updateMetadata(t);
                            }
                            if (_reloadAfterPublish)
                            {
                                // the guid may be null or empty when this model is a new copy created by Revit "Save to cloud As" or "Save As" RVT;
                                // a model already in the cloud needs no reload after a publish.
                                bool modelIsUpToDate = !string.IsNullOrEmpty(this._bim360ProjectDetails.Guid) && !string.IsNullOrEmpty(this._modelGuid);
                                // No reload happens when both the project GUID and the model GUID
                                // are non-empty, or when Revit reports the document as in the
                                // cloud. For example, an empty model GUID with IsModelInCloud
                                // false gives false, so the model is closed, downloaded and
                                // reopened.
                                modelIsUpToDate = modelIsUpToDate || this._doc.IsModelInCloud;

                                if (modelIsUpToDate)
                                {
                                    _currentTask.AddToLog("Live model is already up-to-date and does not need to be reloaded.", true);
                                }
                                else
                                {
                                    // Each run gets a fresh temp folder named by the current tick
                                    // count, and the download keeps the target's file name, such
                                    // as <temp>\<ticks>\Model.rvt.
                                    string fp = Path.Combine(SysIOExtension.CombineAndCreate(Path.GetTempPath(), DateTime.Now.Ticks.ToString()), Path.GetFileName(t.Target));
                                    
                                    // close-doc
                                    this.CloseDocument(_doc);

                                    // reopen.
                                    // download.
                                    if (_fileAccessors.ContainsKey(t.TargetType.ToUpper()))
                                    {
                                        // File accessors are keyed by upper-cased target type.
                                        // Download progress messages go to the task log through
                                        // the log callback.
                                        Clarity.FileAccessor.DownloadData toDownload = new Clarity.FileAccessor.DownloadData(t.Target, fp, new RevitFileDependencies(), false, false, null, null, log);
                                        // A non-empty result from Download counts as a successful
                                        // download.
                                        if (_fileAccessors[t.TargetType.ToUpper()].Download(toDownload).Count > 0)
                                        {
                                            // GetOpenOptions always returns the defaults.
                                            // DetachModel selects DetachAndPreserveWorksets;
                                            // otherwise the reopened model stays attached to
                                            // central.
                                            UpdateRevitFile.OpenDocument(fp, GetOpenOptions(t).Audit, _revitApp, log, t.TargetType, GetOpenOptions(t).DetachModel ? DetachFromCentralOption.DetachAndPreserveWorksets : DetachFromCentralOption.DoNotDetach);
                                        }
                                        else
                                        {
                                            // A failed reopen is only a warning; the publish
                                            // itself has already succeeded, so the task still
                                            // succeeds.
                                            log("  WARNING: Unable to download the model to reopen it after publish.", true);
                                        }
                                    }
                                    else
                                    {
                                        log("  WARNING: No file accessor available to reopen the model after publish.", true);
                                    }
                                }
                            }
                            log(string.Format("Successful publish for model {0} ", modelName), false);
                        }
                        else if (stat == ePublishStatus.PublishNotNeeded)
                        {
                            // the fact that a publish wasn't needed doesn't mean we don't still want to push metadata.
                            if (t.GetParameterBool("Push Revit Metadata to BIM360", false))
                            {
                                updateMetadata(t);
                            }
                        }
                        else if (stat == ePublishStatus.PublishFailure)
                        {
                            // Appends the utilities' own error text when there is any. ErrorType
                            // Source ties the failure to the target model rather than to the
                            // processing.
                            if (!string.IsNullOrEmpty(bim360ProjectUtils.GetErrorMessage()))
                                t.ErrorMessage += "  Details: " + bim360ProjectUtils.GetErrorMessage();
                            t.ErrorType = PluginAPI.Task.TargetErrorType.Source;
                        }

                        break;
                    case PluginAPI.Task.TaskScopeEnum.Project:   // Project scope
                        // Only the exact token "[ALL]" (ignoring surrounding spaces) takes the
                        // single bulk call. Anything else, including empty, "*" or "*.*", goes
                        // through publishSelected.
                        if (t.GetParameterValue("Filename Wildcards", "").Trim() == "[ALL]")
                        {
                            log(string.Format("Publishing ALL files in  of Project {0} ", _bim360ProjectDetails.Name), false);

                            stat = bim360ProjectUtils.PublishAllModels(withLinks, this._waitForCompletion, forcePublish);
                        }
                        else
                        {
                            stat = publishSelected(t);
                        }

                        // publishSelected can only return PublishSuccess or PublishFailure; the
                        // "[ALL]" path returns whatever status PublishAllModels gives.
                        t.ErrorMessage = BIM360PublishUtils.GetErrorMessage(stat, t.TaskLogger.Log);

                        if (stat == ePublishStatus.PublishSuccess)
                        {
                            log(string.Format("Successful publish of Project {0} ", _bim360ProjectDetails.Name), false);
                        }
                        else if (stat == ePublishStatus.PublishFailure)
                        {
                            if (!string.IsNullOrEmpty(bim360ProjectUtils.GetErrorMessage()))
                                t.ErrorMessage += "  Details: " + bim360ProjectUtils.GetErrorMessage();
                            t.ErrorType = PluginAPI.Task.TargetErrorType.Source;
                        }
                        break;
                }
            }
            catch (ClarityException clarityEx)
            {
                t.ErrorMessage = clarityEx.Message;
                t.ErrorType = clarityEx.ErrorType;
                t.ErrorNumber = (int)clarityEx.ClarityErrorCode;
                return false;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException rAppEx)
            {
                t.ErrorType = PluginAPI.Task.TargetErrorType.Source;
                t.ErrorMessage = rAppEx.Message;
                return false;
            }
            catch (Exception ex)
            {
                t.ErrorType = PluginAPI.Task.TargetErrorType.Process;
                log(ex, "Publish C4R processing");
                t.ErrorMessage = ex.Message;
                return false;
            }
            finally
            {
                // Runs on every exit from the try, so the resolver does not stay attached after
                // the task.
                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            }
            
            // An activity entry is created only on the non-exception path, which includes status
            // failures.
            t.CreateActivity = true;
            t.ActivityMessage = "Publish : " + Path.GetFileName(t.OriginalPath) + " to C4R";
            return true;
        }

        /// <summary>
        /// Builds sheet data from every sheet in _doc and maps it to attribute name/value pairs
        /// through the server's BIM360 mapping. It compares these with the custom attribute values
        /// already on the cloud model and writes the selected values to the model's tip version.
        /// </summary>
        private void updateMetadata(PluginAPI.Task t)
        {
            this.log("Generating Metadata...");

            // Messages from the sheet finder go to the task log as non-visible entries.
            ViewSetFinder finder = new ViewSetFinder(_doc, _doc.Title,
                delegate (string msg) { log(msg, false); });

            // "[ALL SHEETS]" asks the finder for every sheet, so the XML covers the whole
            // document.
            XmlDocument xdoc = AssociateXml.CreateViewSheetXMLDoc(finder.getViewsToPrint("[ALL SHEETS]"), _doc, _doc.Title);

            log("Retrieving Existing Metadata from BIM360: " + t.Target);

            // The external project id serves both for the OAuth token and for every metadata query
            // below.
            string a360ProjectId = t.GetExternalProjectId();

            BIM360Api bim360api = new Clarity.SkyScraperApiProxy.BIM360Api(OAuthFATokenAccess.Get(t.Server, t.AddToLog,
                                          a360ProjectId, "BIM360"))
            {
                DefaultLogFunction = t.AddToLog,
                EnableVerboseLoggingOfRequestApis = false
            };

            BIM360MetadataHelper metaHelp = bim360api.GetMetadataUtil();

            // Attribute definitions are read from the folder named by Clarity.ExternalFolderId;
            // their ids are the keys of toUpdate.
            Bim360MetadataDefinitions bim360MetadatDefinitions = metaHelp.GetCustomAttributeDefinitions(
                                        a360ProjectId, t.GetParameterValue("Clarity.ExternalFolderId"));

            string region = t.GetParameterValue("Clarity.BIM360Region");

            string cloudModelUrn = _doc.GetCloudModelUrn();
            // When Revit gives no cloud URN, one is built from the model's external id and the BIM
            // 360 region parameter.
            if (string.IsNullOrEmpty(cloudModelUrn))
            {
                log("CloudModelURN is empty from Revit? Building it the old-fashioned way?");
                cloudModelUrn = SkyScraperApiModel.FormatUrn(t.GetParameterValue("Clarity.ModelExternalId"), region);
            }

            log("CloudModelURN: " + cloudModelUrn, false);

            BIM360MetadataGetResponse results = metaHelp.GetMetadata(
                                            a360ProjectId, new List<string>() { cloudModelUrn }
                                            );

            //results are based on versions. Need to query out the model versions through an API, so we have the right version reference.
            string finalUrn = cloudModelUrn;
            // A lineage URN names the model as a whole, so it is resolved to the tip version's id
            // plus "?version=N"; for example, tip version 7 gives "<id>?version=7". Any other URN
            // is written to as is.
            if (finalUrn.ToUpper().Contains("LINEAGE"))
            {
              SkyScraperApiModel ssm = bim360api.GetModelUtil().GetModelTipVersion(a360ProjectId, cloudModelUrn, region);
              if (ssm == null)
                  throw new ApplicationException("Unable to find the BIM360/ACC Tip Version for " + cloudModelUrn);

              finalUrn = ssm.Id + "?version=" + ssm.VersionL.ToString();
              log("CloudModel Version: " + finalUrn, false);
            }


            // An empty mapping string gives a null config (see getAttributeMappingConfig), which
            // is passed on to the XML mapper unchanged.
            String atrMappingRes = TaskManager.GetTaskManager(t.Server, msg => log(msg)).GetMetadataMappingMgr().GetMetadataMapping("BIM360");
            AttributeMappingConfig amC = this.getAttributeMappingConfig(atrMappingRes, t.Project);
            Dictionary<string, string> newValues = AttributeXMLMapper.GetEnvironmentDataFromXML(xdoc, amC);

            Dictionary<int, String> toUpdate = new Dictionary<int, string>();

            // isThereMetadataToUpdate fills toUpdate as a side effect. It can return true with
            // nothing queued when the only names it saw had no folder definition, which the next
            // check catches.
            if (this.isThereMetadataToUpdate(newValues, results, bim360MetadatDefinitions, toUpdate))
            {
                if (toUpdate.Count == 0)
                {
                    log("There are no attributes that can be updated?");
                    return;
                }

                log("Updating Metadata.... " + toUpdate.Count.ToString() + " attributes...");

                
                // Iterating a copy lets the loop overwrite values in toUpdate without invalidating
                // the enumeration.
                foreach (KeyValuePair<int, String> pair in toUpdate.ToList())
                {
                    string logLabel = pair.Key.ToString();
                    CustomAttributeResults defn = bim360MetadatDefinitions.results.FirstOrDefault(d => d.id == pair.Key); 
                    string newString = pair.Value;
                    if (defn != null)
                    {
                        // DateTime is a special case...
                        logLabel = defn.name;
                        DateTime targ;
                        // Date attributes that parse are converted to UTC in the form
                        // yyyy-MM-ddTHH:mm:ssZ. The "u" format puts a space between date and time,
                        // and the Replace turns it into "T".
                        if (defn.type == "date" && DateTime.TryParse(newString, out targ))
                        {
                            string newDateTimeValue = targ.ToUniversalTime().ToString("u").Replace(" ", "T");
                            if (newDateTimeValue != pair.Value)
                            {
                                log("In order to try to make the date value for " + logLabel 
                                    + " more ISO8601 compliant, we are replacing '" + pair.Value + "' with '" 
                                    + newDateTimeValue + "'");

                                newString = newDateTimeValue;
                                toUpdate[pair.Key] = newString; // make sure we use this going forward
                            }
                        }
                    }


                    // defn?.id is empty in the log line when no folder definition matched the key.
                    log($" => {logLabel} ({defn?.id}) = {newString}", false);
                }

                // The write uses the project id from the task's project details and the
                // tip-version URN when one was resolved.
                metaHelp.UpdateMetadatForVersion(_bim360ProjectDetails.Id, finalUrn, toUpdate);
                log("Successful...");
            }
            else
            {
                log("No metadata needs updating (because the values are the same, or there is no metadata to update).");
            }


        }


        /// <summary>
        /// Name matching is case-insensitive. A name missing from the file's attributes is queued
        /// when the folder defines it and marks a definite update; with no definition it only marks
        /// uncertainty. A name already on the file is queued whenever defined, but counts as a
        /// change only if the new value is non-null and differs. Example: new {Title=A, Sheet=B},
        /// file has Title=A, folder defines both; both are queued, Sheet makes the result true.
        /// </summary>
        private bool isThereMetadataToUpdate(Dictionary<string, string> newValues, BIM360MetadataGetResponse existing, Bim360MetadataDefinitions defs, Dictionary<int, String> toUpdate)
        {
          bool unsure = false; // lets potentially update it anyway.
          bool sure = false;   // We have potential to update at least one item
          // Null or empty input returns false before anything is added to toUpdate.
          if (newValues == null || newValues.Count == 0)
          {
            log("We have no values to push. So no.");

            return false; // there are no new values to update in your metadata.
          }

          List<BIM360CustomAttribute> existingAtrs = new List<BIM360CustomAttribute>();
          if (existing != null && existing.results != null && existing.results.Count > 0)
          {
            // Only the first result's attributes are compared; a null list is treated as empty.
            existingAtrs = existing.results[0].customAttributes;
            if (existingAtrs == null) existingAtrs = new List<BIM360CustomAttribute>();
          }

          log(" => # of existing custom attribute values on file: " + existingAtrs.Count.ToString());

          foreach (BIM360CustomAttribute atr in existingAtrs)
          {
            log("=> Debug: Custom Attribute Values on File: " + atr.name + "(" + atr.id + ")=" + atr.value);
          }
          
          log(" => # of metadata properties available to push: " + newValues.Count.ToString());

          foreach (KeyValuePair<string, string> kvp in newValues)
          {
            log(" => Debug: Metadata to update with: " + kvp.Key + "=" + kvp.Value);
          }

          // now, lets look at the incoming params versus the existing ones:
          List<CustomAttributeResults> folderDefinitions = new List<CustomAttributeResults>();
          // With no definitions on the folder, no name can be queued, so the result can at most be
          // true through the unsure path, with an empty toUpdate.
          if (defs != null && defs.results != null)
          {
            folderDefinitions = defs.results;
            log(" => # of Custom Attribute Definitions on folder: " + defs.results.Count.ToString());
            foreach (CustomAttributeResults defn in defs.results)
            {
              log(" => Debug: Custom Attribute Definitions on Folder: " + defn.name + "(" + defn.id + ")", true);
              
            }

          }

          foreach (KeyValuePair<string, string> kvp in newValues)
          {     
                BIM360CustomAttribute foundIt = existingAtrs.FirstOrDefault(k => k.name != null && k.name.ToUpper() == kvp.Key.ToUpper());
                if (foundIt == null)
                {
                    CustomAttributeResults atrb = folderDefinitions.FirstOrDefault(d => d.name.ToUpper() == kvp.Key.ToUpper());
                    if (atrb != null)
                    {
                        toUpdate[atrb.id] = kvp.Value;
                        sure = true;
                    }
                    else
                    {
                        unsure = true;
                        log(" NOTE: Custom attributes exist on the folder, but no custom attribute data matched metadata property: " + kvp.Key);
                    }
                }
                else
                {
                    CustomAttributeResults atrb = folderDefinitions.FirstOrDefault(d => d.name.ToUpper() == kvp.Key.ToUpper());
                    if (atrb != null)
                    {
                        // Unchanged values are queued too, so a true result rewrites every defined
                        // attribute, not only the changed ones.
                        toUpdate[atrb.id] = kvp.Value;
                    }


                    if (kvp.Value != null && foundIt.value != kvp.Value)
                    {
                        sure = true;
                    }
                }
            

          }

          if (sure)
          {
            log(" Metadata definitely needs update.");
            return true;
          }
          else if (unsure)
          {
            // Unmatched names still force a true result, so the caller logs and stops if toUpdate
            // ended up empty.
            log(" We are unsure about whether we need a metadata update or not, but we're going to say yes.");
            return true;
          }

          // False can come back with toUpdate non-empty (all values unchanged); the caller ignores
          // toUpdate in that case.
          log(" Don't think we need metadata update? toUpdateCount=" + toUpdate.Count.ToString());
          return false;

        }

        private AttributeMappingConfig getAttributeMappingConfig(string xml, string projectName)
        {
          // A null or empty XML returns a null config rather than throwing; otherwise the XML is
          // parsed for the given project name.
          AttributeMappingConfig amc = null;   // use a null config
          if (String.IsNullOrEmpty(xml))
          {
            this._currentTask.AddToLog("No attribute mapping xml.");
            return amc;
          }

          amc = AttributeMappingConfig.Parse(xml, projectName);
          

          return amc;

        }

        /// <summary>
        /// Returns PublishFailure if any model fails and PublishSuccess otherwise. Every model is
        /// attempted even after a failure, so 2 failures out of 5 still publish the other 3.
        /// NotNeeded or other statuses do not count as failures.
        /// </summary>
        private ePublishStatus publishSelected(PluginAPI.Task t)
        {
            ePublishStatus ePubStat = ePublishStatus.PublishSuccess;

            List<ProjectTaskModelTargetEx> projectFiles;
            IList<ProjectTaskModelTargetEx> pendingList;
            string wilds = t.GetParameterValue("Filename Wildcards", "");
            // Empty, "*" or "*.*" selects every project file whose Guid is not the empty string;
            // any other value is passed to FilterList as wildcards.
            if (string.IsNullOrEmpty(wilds) || wilds.Trim() == "*.*" || wilds.Trim() == "*")
            {
                projectFiles = ProjectTaskModels.getProjectFiles(t);
                var known = projectFiles.Where(f => f.Guid != "").ToList();
                log($"Publishing all {known.Count} models known in the project.", false);
                if (known.Count != projectFiles.Count)
                {
                    log($"WARNING: There were {projectFiles.Count - known.Count} models that could not be published because they do not have a GUID assigned.  They will be skipped.", true);
                }
                pendingList = known;
            }
            else
            {
                projectFiles = ProjectTaskModels.getProjectFiles(t);
                pendingList = ProjectTaskModels.FilterList(projectFiles, wilds);
                log(String.Format("Requesting publish for {0}/{1} targeted models.", pendingList.Count(), projectFiles.Count), true);
            }

            bool withLinks = t.GetParameterBool("Publish With Links", true);
            bool forcePublish = t.GetParameterBool("Force Publish", false);

            if (pendingList.Count == 0)
            {
                // An empty selection throws, and Execute's general catch records it as a Process
                // error.
                throw new ApplicationException("There were no Revit files that matched the specified filenames/wildcards.");
            }

            int errCount = 0;
            foreach (ProjectTaskModelTargetEx item in pendingList)
            {
                log("- Requesting publish for: " + item.Name, true);

                // Only the file name part of the model name is sent, together with the model's own
                // GUID and external id.
                ePublishStatus res = bim360ProjectUtils.PublishModel(Path.GetFileName(item.Name), item.Guid, item.ExternalId, withLinks, this._waitForCompletion, forcePublish);
                log("--- Status: " + res.ToString(), true);
                if (res == ePublishStatus.PublishFailure) errCount++;

            }

            if (errCount > 0)
            {
                log("There were " + errCount.ToString() + " models that failed to publish.", true);
                return ePublishStatus.PublishFailure; // return that we have errors. We don't throw an exception since this doesn't necessitate a full stoppage.
            }

            return ePubStat;
        }

        private void getOptionsFromParameters(PluginAPI.Task t)
        {
            // Targets must be BIM 360 documents or of type "SKYSCRAPER". Anything else fails with
            // FileNotSupported as a Source error.
            if (!t.IsBIM360DocTarget() && t.TargetType != "SKYSCRAPER")
            {
                throw new ClarityException("Only Cloud Workshared BIM360 Revit Documents are supported in the C4R Publish task!", ClarityErrorCode.FileNotSupported, PluginAPI.Task.TargetErrorType.Source);
            }

            // Reads from _currentTask, so Execute must assign the task before calling this method.
            _bim360ProjectDetails = Clarity.RevitTaskPlugins.BIM360_Helpers.BIM360ProjectAndFolderDetails.createFromTaskParameters(this._currentTask, BIM360ProjectDetailsParameterOverrides.Create());

            _modelURN = TaskParameterUtilities.GetTaskParameterValue(t, "CLARITY.MODELEXTERNALID");
            _modelGuid = TaskParameterUtilities.GetTaskParameterValue(t, "CLARITY.BIM360MODELGUID");

            // The match is case-sensitive against the literal "Yes".
            _reloadAfterPublish = TaskParameterUtilities.GetTaskParameterValue(t, "Reopen File after Publish", "Yes") == "Yes";

            _waitForCompletion = t.GetParameterBool("Wait for Completion", false);


        }

        #region IRevitPlugin Members

        /// <summary>
        /// Must be called before Execute, which throws when no document is set. _fileAccessors
        /// stays null when extraData is null.
        /// </summary>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            this._doc = doc;
            this._revitApp = new DalviVia.RevitApplication(doc.Application);
            _fileAccessors = extraData?.ProjectFileAccessor;
        }

        /// <summary>
        /// Ignores the task and always returns the default opening options; the reload path reads
        /// Audit and DetachModel from them.
        /// </summary>
        public OpeningOptions GetOpenOptions(PluginAPI.Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }
        #endregion

        /// <summary>
        /// The short assembly name is taken from the text before the first comma of the requested
        /// name, so "Foo.Bar, Version=…" becomes "Foo.Bar.dll". The Collaboration for Revit
        /// directory is tried first, then this plugin's own folder; null means neither folder has
        /// it.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string[] names = args.Name.Split(',');

            string path;

            //check to see if this is in modules.
            try
            {
                // Any path containing "XMLSERIAL", matched case-insensitively, returns null at
                // once and skips both folders.
                path = Path.Combine(DalviVia.BIM360Utils.GetCollaborationForRevitDirectory(), names[0].Trim() + ".dll");
                if (path.ToUpper().Contains("XMLSERIAL"))
                    return null;



                _currentTask.AddToLog("C4R AssemblyResolve loading: " + path, false);

                if (File.Exists(path))
                {
                    // Only loads from the Collaboration for Revit directory are recorded in
                    // _loadedAssemblies.
                    Assembly assem = Assembly.LoadFrom(path);
                    if (this._loadedAssemblies.ContainsKey(names[0].Trim().ToUpper()))
                        _loadedAssemblies[names[0].Trim().ToUpper()] = assem;
                    else
                        _loadedAssemblies.Add(names[0].Trim().ToUpper(), assem);
                    return assem;
                }
            }
            catch
            {
                // ignore this error.
                _currentTask.AddToLog("ignore load error", false);
            }


            // check for the dll in the task folder...
            path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + names[0].Trim() + ".dll";
            // Reached when the first lookup found no file or threw; exceptions there are logged
            // and ignored.
            if (File.Exists(path))
            {
                this.log("C4R AssemblyResolve returning " + path + args.Name);

                return Assembly.LoadFrom(path);
            }

            return null;
        }

        /// <summary>
        /// Titles ending in "START" or "START.RVT", in any case, are left open. Any other document
        /// is closed without saving, and a failed close is only logged as a warning.
        /// </summary>
        private void CloseDocument(Document newDoc)
        {
            // Don't Close start temp document
            if (newDoc != null && newDoc.Title != null)
            {
                if (newDoc.Title.ToUpper().EndsWith("START") || newDoc.Title.ToUpper().EndsWith("START.RVT"))
                {
                    this.log("The current model is the start model - we won't close it.");
                    return;
                }
            }

            bool blnClosed = newDoc.Close(false);

            if (!blnClosed)
                this.log("  WARNING: Unable to close model?");
        }

        /// <summary>
        /// Writes to the task log once a task is set; before that it writes to the Revit journal
        /// with a CLARITY:PUBLISHC4R: prefix, and the visible flag is ignored.
        /// </summary>
        private void log(string msg, bool visible = true)
        {
            if (_currentTask != null)
              _currentTask.AddToLog(msg, visible);
            else
              this._doc?.Application.WriteJournalComment("CLARITY:PUBLISHC4R:" + msg, false);
        }

        /// <summary>
        /// Writes only to the Revit journal and does nothing without a document. Only the first
        /// line gets a timestamp, followed by the exception type, message and stack trace.
        /// </summary>
        private void log(Exception ex, string msg)
        {
            if (this._doc != null)
            {
                this._doc.Application.WriteJournalComment("CLARITY:PUBLISHC4R:Unexpected Exception: " + msg, true);
                this._doc.Application.WriteJournalComment("CLARITY:PUBLISHC4R:Exception Info: " + ex.GetType().Name + ": " + ex.Message, false);
                this._doc.Application.WriteJournalComment(ex.StackTrace, false);
            }
        }
    }
}
