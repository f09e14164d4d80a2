using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

using Autodesk.Revit;
using Autodesk.Revit.DB;

using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;
using Telsavia.RevitPluginAPI;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Proxies;
using Clarity.DistributedTasks.Interfaces;

namespace Telsavia.RevitTaskPlugins
{
    class UpdateRevitWithModelChangeRequests : ITaskProcessor, Telsavia.RevitPluginAPI.IRevitPlugin, ICentralLockedCallback
    {
        private DateTime _startTime = DateTime.Now;
        private Document _doc = null;
        private ChangeRequestManager _manager = null;

        private double _maxWaitMin = 0.0;   // NOTE: By default, will wait indefinitely until we can sync to central...
        Task _currentTask = null;

        public bool CanProcess(string taskType)
        {
            return taskType.ToUpper() == "UPDATEREVITWITHMODELCHANGEREQUESTS";
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            return this.CanProcess(t.TypeName);
        }

        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            try
            {
                this._currentTask = t;

                string revitServer;
                string modelId = GetModelId(this._doc, out revitServer);
                log("ModelId: " + modelId + " RS: " + revitServer, false);

                this._manager = ChangeRequestManager.GetChangeRequestManager(t.Server,
                    t.ExternalProjectId);
                log("Checking for Change Requests on server: " + this._manager.Server, true);

                // Retrieve a list of change requests that apply to this model...
                IList<ChangeRequestAdapter> pendingChanges = this._manager.GetChangeRequests(modelId);
                pendingChanges = pendingChanges.Where(c => !c.IsManual).ToList();
                if (pendingChanges.Count == 0)
                {
                    log("There are no changes to perform on this model?", true);
                    return true;   // This is NOT necessarily a failure...
                }

                // NOTE: This is only for testing/troubleshooting purposes....
                bool saveChanges = this._currentTask.GetParameterValue("Action to Perform", "Accept Requested Changes") == "Accept Requested Changes";


                // FIRST: Log a list of the requested changes...
                this.logChanges(pendingChanges);

                // Apply requested changes to the model...
                int changesMade = this.acceptOrRejectChanges(pendingChanges);
                if (changesMade == 0)
                {
                    log("No actual changes were made?", false);
                    this._currentTask.ErrorType = Task.TargetErrorType.Fatal;
                    this._currentTask.ErrorMessage = $"Attempted to make {pendingChanges.Count} updates based on requested changes, but no changes were made?";
                    return false;
                }

                // Finally, save the model (to mark the changes...)
                if (saveChanges)
                {
                    this.saveOrSync();

                    // Mark the Change Requests as Committed in the Clarity database...
                    this.markAsSynced(pendingChanges);
                    this.log("NOTE: It is necessary to run a Revit DB Export task to finalize the Committed Change Requests....", true);
                }

                if (changesMade < pendingChanges.Count)
                {
                    t.ErrorMessage = $"Not all changes were performed? only {changesMade} out of {pendingChanges.Count} were made. Please review the log?";
                    log(t.ErrorMessage, true);
                }
                else log("Successful completion of task...", true);

                return true;
            }
            catch (ApplicationException ex)     // Messages should be meaningful...
            {
                t.ErrorMessage = ex.Message;
                t.ErrorType = Task.TargetErrorType.Fatal;
                return false;
            }
            catch (ClarityException ex)     // this is a (Clarity) exception that already has valid Error Code and message...
            {
                t.ErrorNumber = (int)ex.ClarityErrorCode;
                t.ErrorMessage = ex.Message;
                return false;
            }
            catch (Exception ex)    // These are most likely the Revit API or (possibly) unhandled...
            {
                t.ErrorType = Task.TargetErrorType.Error;   // Unexpected should be an error, NOT a warning...
                t.ErrorNumber = 1;

                t.ErrorMessage = "An unexpected error was encountered: " + ex.GetType().Name + ": " + ex.Message;
                if (ex.InnerException != null)
                    t.ErrorMessage += " => " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;

                return false;
            }
        }

        public Telsavia.RevitPluginAPI.OpeningOptions GetOpenOptions(Task t)
        {
            return new OpeningOptions { ActivateView = true, ChangesTheModel = true, DetachModel = false };
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(new string[] { "UpdateRevitWithModelChangeRequests" }, this.GetConfiguration(), "FILE",
                "This task will open the Revit file and accept or reject data change requests from Clarity",
                "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FUpdate_Revit_with_Change_Requests.htm",
                true, "", "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>",                
                "REVIT", "Collaboration", "Update Revit With Change Requests", false, "RVT"           
            );
        }

        public String GetConfiguration()
        {
            try
            {
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(@"Telsavia.RevitTaskPlugins.UpdateRevitWithModelChangeRequests-Config.xml");

                string rtnVal = null;

                using (StreamReader reader = new StreamReader(stream))
                {
                    // And convert it to a local string...
                    rtnVal = reader.ReadToEnd();
                }

                return rtnVal;
            }
            catch
            {
                return null;    // Its OK if we don't have this...
            }
        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            this._doc = doc;
            // No need to do anything else?
        }

        public bool ShouldWaitForLockAvailability()
        {
            TimeSpan ts = (DateTime.Now - this._startTime);
            if (this._maxWaitMin <= 0.0)
            {
                if (ts.TotalMinutes > 30.0)
                    this.log("Note: Have been waiting on " + Environment.MachineName + " for " + ts.TotalMinutes.ToString() +
                        " + for permission to Sync. You might think about adding a max wait time.", true);

                return true;
            }
            else if (ts.TotalMinutes >= this._maxWaitMin)
            {
                this.log("We have reached our waiting limit to be able to sync (" +
                    this._maxWaitMin.ToString() + " mins). Will no longer wait.", true);

                return false;
            }
            else
            {
                this.log("FYI: Have waited " + ts.TotalMinutes.ToString() + " for our turn to SyncToCentral. Waiting up to " + this._maxWaitMin.ToString(), false);
                return true;
            }
        }

        private void markAsSynced(IList<ChangeRequestAdapter> changes)
        {
            var changeIds = changes.Where(c => String.IsNullOrEmpty(c.UpdateIssue)).Select(c => c.Id).ToList();     // These are the changes we attempted to mark as committed...

            if (!_manager.UpdateRequests(changeIds, "Committed", "Sync To Central By Clarity Task"))
                this.log("UH-OH: Unable to update Change Requests to committed status? Check journal and web services log at " + DateTime.Now.ToString(), true);
        }



        private void saveOrSync()
        {
            if (this._doc.IsWorkshared)
            {
                this.log("Syncing to Central...", true);

                TransactWithCentralOptions tNCO = new TransactWithCentralOptions();

                tNCO.SetLockCallback(this);

                SynchronizeWithCentralOptions sNCO = new SynchronizeWithCentralOptions();
                sNCO.Comment = "Changes from Clarity Change Requests";


                this._doc.SynchronizeWithCentral(tNCO, sNCO);
            }
            else
            {
                this.log("Saving the current model...", true);
                this._doc.Save();
            }
        }


        private int acceptOrRejectChanges(IList<ChangeRequestAdapter> changes)
        {

            string actionToPerform = this._currentTask.GetParameterValue("Action to Perform", "Accept Requested Changes");

            if (actionToPerform == "Accept Requested Changes") // Should we accept or reject changes??
                return this.AcceptChanges(changes, "Accepted by Clarity Task");
            else
            {
                // Just reject the changes...
                if (!this._manager.UpdateRequests(changes.Select(c => c.UniqueId).ToList(), "REJECTED", "Rejected via a Clarity Task"))
                    throw new ApplicationException("Unable to update Change Requests to rejected status. Check the log!");
                return changes.Count;   // ALWAYS return the # of changes attempted to make...                
            }
        }

        private void logChanges(IList<ChangeRequestAdapter> changes)
        {
            string logFormat = this._currentTask.GetParameterValue("Logging of Changes").ToUpperInvariant();

            // NOTE: We like to list out the changes, so that the user can compare, if something goes wrong...
            if (logFormat == "MINIMAL")
            {
                this.log($"There are {changes.Count} requested changes to this model.", true);
            }
            else if (logFormat == "SUMMARY")
            {
                this.log($"There are {changes.Count} requested changes to this model:", true);
                foreach (var c in changes.GroupBy(g => g.Email))
                {
                    this.log($"=> From: {c.Key}: {c.Count()}", true);
                }
                foreach (var c in changes.GroupBy(g => g.Category))
                {
                    this.log($"=> Category: {c.Key}: {c.Count()}", true);
                }
            }
            else if (logFormat == "DETAILED")
            {
                this.log($"There are {changes.Count} requested changes to this model:", true);
                foreach (var c in changes.GroupBy(g => g.Email))
                {
                    this.log($"=> From: {c.Key}: {c.Count()} requests:", true);
                    foreach(var r in c.OrderBy(g => g.Category))
                        this.log($"==> {r}", true);
                }
            }

        }

        private string getModelIdFromDBExport(Task t)
        {
            string modelId = "";

            modelId = t.AbsoluteTarget;

            if (t.TargetType == "REVITSERVER")
            {
                // If the current project we are syncing has a valid Actual Model Id, use it. Otherwise, use the Model's Target...
                var actualModelParam = t.TaskParameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.MODELEXTERNALID");
                if (actualModelParam != null)
                {
                    modelId = actualModelParam.Value;
                }
            }
            else if (t.TargetType == "BIM360DOCS")
            {
                var actualModelParam = t.TaskParameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.MODELEXTERNALID");
                if (actualModelParam != null)
                {
                    modelId = "BIM360://" + actualModelParam.Value;     // NOTE: This MUST match setup in the BIM360DocsTransmitter Task for ExtraData (publisher) or ProcessModelChangeRequests (subscriber)!!!
                }
            }



            // The modelId can vary depending upon our current settings... We should ask the database task manager
            // about that and make sure we return that format if the ModelExternalId isn't available...
            ITaskManager db = DistributedTasksFactory.GetTaskManager(t.Server, "ClarityRevitTaskServer", 
                                    (string msg) => { this.log(msg, false); }, null);
            if(db.TaskConfig != null)
            {
                this.log(@"Making sure that ModelId is in " + db.TaskConfig.SendBIM360ModelIdentMethod + " format", false);
                if (db.TaskConfig.SendBIM360ModelIdentMethod == "CLD")
                {
                    try
                    {
                        string newModelId = t.GetModelIdentFromTask(modelId);
                        if (newModelId != modelId)
                        {
                            this.log("Changed Model Id to: " + newModelId + " from " + modelId, false);
                            modelId = newModelId;
                        }
                    }
                    catch (Exception ex)
                    {
                        this.log("Encountered an exception figuring out the new ModelIdentifier? " + ex.GetType().Name + ": " + ex.Message, true);
                    }
                }
            }


            return modelId;
        }

        private string GetModelId(Document doc, out string revitServer)
        {
            // First, see if the central path is on a Revit server...
            if (!doc.IsWorkshared)
            {
                revitServer = null;
                return doc.PathName;    // Not a workshared file...
            }

            // NOTE: We like to put the model id in BIM360 (CLD://{hubId}/{projectId}/{modelItemId}) style if possible...
            ModelPath modelPath = doc.GetWorksharingCentralModelPath();
            string visiblePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);

            string modelId = "";
            if (modelPath.ServerPath)
            {
                // Model path could be a cloud model, in which case, we should get a CLD:// path instead...
                if (this.isCloudModel(modelPath))
                {
                    this.log("NOTE: This is a cloud path: " + visiblePath, false);
                    modelId = visiblePath;
                    revitServer = null;
                }
                else
                {
                    modelId = visiblePath;
                    revitServer = modelPath.CentralServerPath;  // We can get the name of the Revit Server which has this model on it...
                }
            }
            else
            {
                // One should NOT get here, because a CloudModel should still respond to ModelPath.ServerPath == true...
                // We convert the path into the visible path, but it might have C:\.... or UNC path.....
                modelId = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);

                // Figure out a Revit server?
                revitServer = String.Empty;
                if (!String.IsNullOrEmpty(modelId) && modelId.Substring(1, 1) == ":")
                {
                    this.log("ModelId appears to have a drive letter: " + modelId, false);
                    this.log("We do not currently have a mechanism in the task to convert the central file path to a UNC path...", true);
                }
            }

            return modelId;
        }

        private bool isCloudModel(ModelPath mp)
        {
            // NOTE: We are worried that in some cases, people will not have the latest Revit 2016 updates installed...
            MethodInfo mi = mp.GetType().GetMethod("GetModelGUID", BindingFlags.Instance | BindingFlags.Public);
            if (mi != null)
            {
                try
                {
                    var rtnVal = mi.Invoke(mp, null);
                    if (rtnVal != null )
                    {
                        if (((Guid)rtnVal) == Guid.Empty)
                            return false;
                      else return true;
                    }
                }
                catch (Exception ex)
                {
                    this.log("Error testing GetModelGUID: " + ex.GetType().Name + ": " + ex.Message, false);
                }

                this.log("No GetModelGuid method...", false);
            }


            PropertyInfo pi = mp.GetType().GetProperty("CloudPath", BindingFlags.Instance | BindingFlags.Public);
            if (pi != null)
            {
                try
                {
                    var rtnVal = pi.GetValue(mp);
                    if (rtnVal != null)
                        return (bool)rtnVal;
                }
                catch (Exception ex)
                {
                    this.log("Error testing CloudPath: " + ex.GetType().Name + ": " + ex.Message, false);
                }
            }

            this.log("Unable to determine if it is a cloud model. Returning NO.", false);
            return false;
        }

        private void log(string msg, bool toTask)
        {
            if (this._currentTask != null)
                this._currentTask.AddToLog(msg, toTask);
        }

        internal int AcceptChanges(IList<ChangeRequestAdapter> changes, string comment)
        {
            _doc.Application.DocumentChanged += this.documentChangedEvent;

            List<ChangeRequestAdapter> acceptedChanges = new List<ChangeRequestAdapter>();
            List<ChangeRequestAdapter> rejectedChanges = new List<ChangeRequestAdapter>();

            this.log("Accepting " + changes.Count.ToString() + " changes from Clarity...", true);

            Document doc = this._doc;

            string transactionName = "Apply Changes from Clarity[" + Guid.NewGuid().ToString() + "]";

            // We don't necessarily have to have a transaction?
            Transaction transaction = null;
            try
            {
                if (!doc.IsModifiable)
                {
                    transaction = new Transaction(doc, transactionName);
                    transaction.Start();
                }

                foreach (ChangeRequestAdapter change in changes)
                {
                    bool success = acceptChange(change);
                    if (success)
                    {
                        this.log("Change Sucessful: " + change.Id, false);
                        acceptedChanges.Add(change);
                    }

                    if (!success)
                    {
                        this.log("Change FAILED: " + change.Id + " " + change.UpdateIssue, true);
                        rejectedChanges.Add(change);
                    }
                }

                // Update status for changes that were successfully applied...
                if (acceptedChanges.Count > 0)
                {
                    this.log($"Marking {acceptedChanges.Count} successfully accepted changes in Clarity...", false);
                    List<string> guidList = acceptedChanges.Select(c => c.Id).ToList();
                    this.log("Ids to update: " + String.Join(",", guidList), false);

                    if (this._manager.UpdateRequests(guidList, "Accepted", comment))
                    {
                        foreach (ChangeRequestAdapter change in acceptedChanges)
                        {
                            change.Status = "Accepted";
                        }
                    }
                }

                if (acceptedChanges.Count == 0 && rejectedChanges.Count > 0)
                {
                    throw new ApplicationException("No changes were successfully applied to the model!");
                }
                else if (acceptedChanges.Count > 0 && rejectedChanges.Count > 0)
                {
                    this.log("ONLY SOME of the requested changes could successfully be applied. Check the log!", true);
                }
            }
            catch
            {
                if (transaction != null)
                {
                    Transaction failedTransaction = transaction;
                    transaction = null;
                    failedTransaction.RollBack();
                }
                throw; // Pass along...
            }
            finally
            {
                if (transaction != null)
                    transaction.Commit();

                _doc.Application.DocumentChanged -= this.documentChangedEvent;
            }

            return acceptedChanges.Count;
        }

        private void documentChangedEvent(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            this.log("Detected document change...", false);

            // For now, we just count how many elements were added, moved or deleted...
            ICollection<ElementId> added = e.GetAddedElementIds();
            ICollection<ElementId> modified = e.GetModifiedElementIds();
            ICollection<ElementId> deleted = e.GetDeletedElementIds();

            // We like to output a log for whatever has changed...
            this.log($"=> Revit Document was changed: added: {added.Count} modified: {modified.Count} deleted: {deleted.Count}", true);
        }

        /// <summary>
        /// Apply a specified change to the model - assumes we are in a Transaction (not checked here)
        /// </summary>
        /// <param name="change"></param>
        /// <returns></returns>
        private bool acceptChange(ChangeRequestAdapter change)
        {
            // Note: Not sure why this ChangRequest object is not just an ISimplePoco or something
            // and then list changes could apply to Parameters, Materials, ElementType, RoomElements, etc.
            // we'll go ahead and assume that only individual parameter changes can be altered...
            Document doc = this._doc;

            switch (change.ChangeType.ToUpper())
            {
                case "PARAMETER": // It was an edit of a parameter...
                    return this.acceptParameterChange(doc, change);
                case "TYPECHANGE":  // An ElementType was changed...
                    return this.acceptTypeChange(doc, change);
                case "GENERAL": // This is meant to be a case where Clarity does not know what actually changed, so it cannot make the change, 
                                // but expects that the user is going to make it?
                    return true;    // Don't barf, in this case we will just say it was OK...
            }


            throw new SystemException("Unhandled ChangeType for Accept: " + change.ChangeType);
        }

        private bool acceptParameterChange(Document doc, ChangeRequestAdapter change)
        {
            ElementId elemId = new ElementId((long)change.Element);
            Element elem = doc.GetElement(elemId);
            if (elem == null)
            {
                change.Status = "Error";
                change.UpdateIssue = "The element is missing?";
                return false;
            }


            // Find the parameter...
            Parameter parm = this.lookupParameterByName(elem, change.ParameterName);
            if (parm == null)
            {
                change.Status = "Error";
                change.UpdateIssue = "The parameter was not found on the element!";
                return false;
            }
            if (parm.IsReadOnly)
            {
                change.Status = "Error";
                change.UpdateIssue = "The parameter is read-only!";
                return false;
            }

            bool success = false;
            bool ok = false;
            switch (parm.StorageType)
            {
                case StorageType.Double: // Parameters can be edited as Strings in CR but the underlying parameter may be doubles... (why does CR Form use strings???)
                    double dblValue = 0.0;
                    ok = double.TryParse(change.ToValue, out dblValue);
                    if (!ok)
                    {
                        change.Status = "Error";
                        change.UpdateIssue = "Unable to convert " + change.ToValue + " to a proper double value for setting?";
                        return false;
                    }
                    success = parm.Set(dblValue);
                    break;
                case StorageType.Integer: // (not sure how Clarity sends data for BOOLTYPE?)

                    int intValue = 0;
                    if (parm.Definition.GetDataType() == SpecTypeId.Boolean.YesNo)
                    {
                        if (change.ToValue != null)
                        {
                            if (change.ToValue.ToUpper() == "YES" || change.ToValue.ToUpper() == "TRUE" || change.ToValue.ToUpper() == true.ToString().ToUpper())
                            {
                                ok = true;
                                intValue = 1;
                            }
                            if (change.ToValue.ToUpper() == "NO" || change.ToValue.ToUpper() == "FALSE" || change.ToValue.ToUpper() == false.ToString().ToUpper())
                            {
                                ok = true;
                                intValue = 0;
                            }
                        }
                    }
                    else ok = int.TryParse(change.ToValue, out intValue);



                    if (!ok)
                    {
                        change.Status = "Error";
                        change.UpdateIssue = "Unable to convert " + change.ToValue + " to a proper integer value for setting?";
                        return false;
                    }
                    success = parm.Set(intValue);
                    break;
                case StorageType.String:
                    success = parm.Set(change.ToValue);
                    break;
                case StorageType.ElementId: // Material or one of the KeySchedules...
                    success = this.setElementId(elem, parm, change);
                    break;
                default:
                    throw new SystemException("Unhandled Parameter StorageType for setting: " + parm.StorageType.ToString());
            }

            if (!success)
            {
                change.Status = "Error";
                change.UpdateIssue = "Failure to update parameter value.";
                if (parm.IsReadOnly) change.UpdateIssue += "NOTE: This parameter is read-only in this case.";
            }

            return success;
        }

        private bool setElementId(Element elem, Parameter parm, ChangeRequestAdapter change)
        {
            // This could be a Revit Material parameter, or it could be a KeySchedule...
            // NOTE: If the text is empty, we just clear the ElementId
            if (String.IsNullOrEmpty(change.ToValue))
            {
                return parm.Set(ElementId.InvalidElementId);
            }


            // One way to check but not the best....
            if (parm.Definition.GetDataType() == SpecTypeId.Reference.Material)
            {
                FilteredElementCollector c = new FilteredElementCollector(elem.Document);
                c.OfClass(typeof(Material));

                var mat = c.ToElements().Cast<Material>().FirstOrDefault(e => e.Name.ToUpper() == change.ToValue.ToUpper());
                if (mat == null)
                {
                    this.log("Attempted to set material parameter " + parm.Definition.Name + " on element " + elem.Id?.ToString() + " but there was no material named " + change.ToValue + "???", true);

                    return false;
                }
                return parm.Set(mat.Id);    // NOTE: Could be invalid id???
            }


            FilteredElementCollector c2 = new FilteredElementCollector(elem.Document);
            c2.OfClass(typeof(ViewSchedule));

            var keySchedule = c2.ToElements().Cast<ViewSchedule>().FirstOrDefault(s =>
                                s.Definition.IsKeySchedule && s.Definition.CategoryId == elem.Category.Id &&
                                s.KeyScheduleParameterName.ToUpper() == parm.Definition.Name.ToUpper());
            if (keySchedule != null)
            {
                // Find the entry in the key schedule that has a value that matches...
                FilteredElementCollector c3 = new FilteredElementCollector(elem.Document, keySchedule.Id);
                c3.WhereElementIsNotElementType();
                foreach (var r in c3.ToElements())
                {
                    if (r.Name.ToUpper() == change.ToValue.ToUpper())
                    {
                        return parm.Set(r.Id);
                    }
                }

                this.log("Found a matching key schedule: " + keySchedule.Name + " but did not find a matching key called " + change.ToValue, true);
            }
            else
            {
                this.log("Unable to figure out what needed to be set for parameter " + parm.Definition.Name +
                    " on element " + elem.Name, true);
            }


            return false;
        }
        private bool acceptTypeChange(Document doc, ChangeRequestAdapter change)
        {
            ElementId elemId = new ElementId((long)change.Element);

            Element elem = doc.GetElement(elemId);
            if (elem == null)
            {
                change.Status = "Error";
                change.UpdateIssue = "The element is missing?";
                return false;
            }

            ElementId typeId = new ElementId((long)change.TargetTypeId);
            var type = doc.GetElement(typeId);
            if (type == null)
            {
                change.Status = "Error";
                change.UpdateIssue = "The type " + change.TargetTypeId.ToString() + " was not found in the model?";
                return false;
            }
            elem.ChangeTypeId(typeId);
            return true;
        }
        /// <summary>
        /// Cylce through an element's instance parameters to find one that matches a name
        /// </summary>
        /// <param name="e"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        private Parameter lookupParameterByName(Element e, string p)
        {
            // NOTE: CR.ParameterName is the name of the parameter as displayed to the user in the UI.
            var param = e.GetParameters(p).FirstOrDefault();
            if (param != null)
                return param;

            // Try the "Make words spaced"
            string withSpace = System.Text.RegularExpressions.Regex.Replace(p, @"(\B[A-Z])", " $1");
            param = e.GetParameters(withSpace).FirstOrDefault();
            if (param != null)
                return param;

            // Look for a derived name on each parameter in the collection
            foreach (Parameter parm in e.Parameters)
            {
                if (getColumnNameFromParameter(parm.Definition.Name).ToUpper() == p.ToUpper())
                {
                    return parm;
                }
            }

            return null;
        }

        private string getColumnNameFromParameter(string parameterName)
        {
            string rtnVal = parameterName.Replace(" ", ""); // WRMODEL doesn't drop spaces for WHERE clause? It just does a Trim()?

            rtnVal = rtnVal.Replace("#", "Num");            // For backward compatibility
            rtnVal = rtnVal.Replace("'", "");               // Don't include ' in column name...
            rtnVal = rtnVal.Replace("+", "_");
            rtnVal = rtnVal.Replace("-", "_");
            rtnVal = rtnVal.Replace("/", "_");
            rtnVal = rtnVal.Replace("*", "_");
            rtnVal = rtnVal.Replace(".", "_");
            rtnVal = rtnVal.Replace("|", "_");
            rtnVal = rtnVal.Replace("(", "_");
            rtnVal = rtnVal.Replace(")", "_");
            rtnVal = rtnVal.Replace("%", "_");
            rtnVal = rtnVal.Replace("°", "deg");             // For compatibility...
            rtnVal = rtnVal.Replace("\"", "");           // NOT INCHES -> in a column... No column names are Inches!!!
            rtnVal = rtnVal.Replace("@", "at");


            // Make sure that none of the reserved words as Parameter names become a Column Name.
            string reservedWords = parameterName.ToUpper();
            if (reservedWords == "ID") // Particularily ID and will cause serious DB problems...
                return "Custom_ID";
            if (reservedWords == "MODELREFID")
                return "Custom_ModelRefId";
            if (reservedWords == "UNIQUEID")
                return "Custom_TypeId";

            return rtnVal;
        }
    }
}
