/*
 * Carries a model's user worksets over to another document. initialize reads a source model,
 * either a document it was given or fullFile opened through UpdateRevitFile with
 * DetachAndPreserveWorksets. For each user workset it records the name, unique id and id, the ids
 * of the elements on it, and each view's visibility of it. RecreateWorksets then works in a
 * workshared target document: it finds or creates a workset for each recorded one, moves the
 * recorded elements onto it through their workset parameter, restores view visibility and
 * synchronizes with central. When a shared grid name was given, the default shared grid workset
 * and Workset1 are renamed first; RecreateWorksets returns false while Worksets is still null.
 */
using Autodesk.Revit.DB;
using DalviVia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telsavia.RevitTaskPlugins
{
    internal class WorkSetManager
    {
        /// <summary>
        /// Both defaults are compared with workset names ignoring case, in RenameWorkset and
        /// getOtherWorksetName.
        /// </summary>
        const string DEFAULT_SHARED_GRID_WORKSET_NAME = "Shared Views, Levels, Grids";
        const string DEFAULT_OTHER_WORKSET = "Workset1";

        /// <summary>
        /// Path of the model that initialize opens when no document was given; RenameWorkset also
        /// puts it in its messages.
        /// </summary>
        string fullFile;

        RevitApplication _revitApp;
        Action<string, bool> _log;
        private Document _newDoc;
        private string _fileName;
        /// <summary>
        /// Set by initialize from the source document and false until then.
        /// </summary>
        bool _workshared = false;
        public bool IsWorkshared { get { return _workshared; } }

        /// <summary>
        /// Element ids recorded for each source workset; null until initialize finds at least one
        /// user workset.
        /// </summary>
        internal IDictionary<TempWorkset, IList<ElementId>> Worksets { get; private set; }
        /// <summary>
        /// Keyed by view id, three underscores and workset name, e.g. "12345___Walls";
        /// LookupVisibility reads it back by the same key.
        /// </summary>
        internal IDictionary<string, WorksetVisibility> VisibleWorksets { get; private set; }
        /// <summary>
        /// Snapshot of a source workset, used as a dictionary key by reference because it does not
        /// override equality.
        /// </summary>
        internal class TempWorkset
        {
            public string Name { get; internal set; }
            public Guid Guid { get; internal set; }
            public WorksetId Id { get; internal set; }
        }

        /// <summary>
        /// Chained by the other constructors so every instance starts with an empty
        /// VisibleWorksets.
        /// </summary>
        public WorkSetManager()
        {
            VisibleWorksets = new Dictionary<string, WorksetVisibility>();
        }

        /// <summary>
        /// For a model on disk: initialize opens fullFile itself and closes it afterwards; a
        /// non-empty inputSharedGridWorksetName turns on renaming in RecreateWorksets.
        /// </summary>
        public WorkSetManager(string fullFile, RevitApplication revitApp, string inputSharedGridWorksetName, Action<string, bool> log) : this()
        {
            this.fullFile = fullFile;
            this._revitApp = revitApp;
            this._log = log;
            _newDoc = null;
            _defaultSharedGridWorksetParameter = inputSharedGridWorksetName;
        }
        /// <summary>
        /// For a document the caller keeps open and owns; initialize will not close it, and with no
        /// shared grid name RecreateWorksets renames nothing.
        /// </summary>
        public WorkSetManager(Document doc, RevitApplication revitApp, Action<string, bool> log) : this()
        {
            this._newDoc = doc;
            this._revitApp = revitApp;
            this._log = log;
        }

        public WorkSetManager(Document doc, RevitApplication revitApp, string inputSharedGridWorksetName, Action<string, bool> log) : this()
        {
            this._newDoc = doc;
            this._revitApp = revitApp;
            this._log = log;
            _defaultSharedGridWorksetParameter = inputSharedGridWorksetName;
        }

        /// <summary>
        /// Empty by default; RecreateWorksets renames worksets only when this is not empty.
        /// </summary>
        string _defaultSharedGridWorksetParameter = "";

        internal bool initialize()
        {
            // Used for messages only; a given document's PathName wins over fullFile.
            _fileName = (this._newDoc != null) ? this._newDoc.PathName : fullFile;

            Document doc = null;
            try
            {
                log("Initializing Workset Manager for " + _fileName);

                if (this._newDoc != null)
                {
                    doc = this._newDoc;
                }
                else
                {
                    // Only a document opened here is closed below; a document passed in stays
                    // open.
                    doc = UpdateRevitFile.OpenDocument(fullFile, false, this._revitApp, this._log, "BIM360DOCS",  DetachFromCentralOption.DetachAndPreserveWorksets);
                }
                if (doc != null)
                {
                    log("Opened file");
                }
                _workshared = doc.IsWorkshared;
                if (doc.IsWorkshared)
                {

                    var views = getViews(doc);
                      
                    //Used to save views workset visibility, and the element ids that belong to each workset.
                    FilteredWorksetCollector collector = new FilteredWorksetCollector(doc);
                    // Only user worksets are recorded, not view, family or standard ones.
                    collector.OfKind(WorksetKind.UserWorkset);
                    IList<Workset> worksets = collector.ToWorksets();
                    log("Found " + worksets.Count.ToString() + " worksets for " + Path.GetFileName(_fileName));
                    foreach (Workset w in worksets)
                    {
                        foreach(var v in views)
                        {
                            // Add throws on a repeated key, so a second initialize on the same
                            // instance ends in the catch and returns false.
                            VisibleWorksets.Add(v.Id + "___" + w.Name, v.GetWorksetVisibility(w.Id));
                        }
                        FilteredElementCollector f2Collector = new FilteredElementCollector(doc);
                        f2Collector.WherePasses(new ElementWorksetFilter(w.Id));
                        IList<ElementId> wElements = new List<ElementId>();
                        foreach (Element e in f2Collector)
                        {
                            if (e.Id == ElementId.InvalidElementId)
                            {
                                log(String.Format("Unable to add invalid element {0} for workset {1}. Skipping!", getPrintableElement(e), w.Name));
                                continue;
                            }
                            wElements.Add(e.Id);
                        }

                        if (Worksets == null)
                        {
                            Worksets = new Dictionary<TempWorkset, IList<ElementId>>();
                        }
                        Worksets.Add(new TempWorkset() { Name = w.Name, Guid = w.UniqueId, Id = w.Id }, wElements);
                    }
                    log("Saved " + worksets.Count.ToString() + " worksets for " + Path.GetFileName(_fileName));
                }
                // Closed without saving, so reading never changes the file on disk.
                if (this._newDoc == null)
                {
                    doc.Close(false);
                }
            }
            catch (Exception e)
            {
                // Any failure, including one during the open, is logged with the error flag set
                // and makes initialize return false.
                _log?.Invoke("Unable to find workset for file " + _fileName + ". Details : " + e.Message, true);
                if (this._newDoc == null && doc != null)
                {
                    try { doc.Close(false); } catch { }
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects the document's View elements; on an exception it logs and returns null.
        /// </summary>
        private IList<View> getViews(Document doc)
        {
            try
            {
                FilteredElementCollector viewCollector = new FilteredElementCollector(doc);
                viewCollector.OfClass(typeof(View));

                IList<Element> lstView = viewCollector.ToElements();
                if (lstView != null || lstView.Count > 0)
                {
                    return lstView.Cast<View>().ToList();
                }
            }
            catch(Exception e)
            {
                _log?.Invoke("Unable to find views for document : " + e.Message, false);
            }


            return null;

        }

        /// <summary>
        /// Returns false without changes when nothing was recorded or when doc is null or not
        /// workshared. A transaction is started only when doc is not already modifiable. A failure
        /// inside one workset is logged and that workset is skipped. A failure outside the loop
        /// rolls back the transaction started here. The sync with central runs after the commit and
        /// a failure there is only logged, so true can come back for an unsynchronized document.
        /// </summary>
        public bool RecreateWorksets(Document doc)
        {
            if (this.Worksets == null)
            {
                return false;
            }

            //IF there is no doc
            if (doc == null)
            {
                return false;
            }

            if (!doc.IsWorkshared)
            {
                return false;
            }

            Transaction createWorksetTxn = null;
            if (!doc.IsModifiable)
            {
                createWorksetTxn = new Transaction(doc, "Create Worksets");
                log("Starting workset transaction");
                createWorksetTxn.Start();
            }
            try
            {
                log("Recreating " + this.Worksets.Keys.Count.ToString() + " worksets for " + doc.PathName);
                // The shared grid target is passed empty when the given name equals the default
                // name, ignoring case, so that workset keeps its name. E.g. parameter "Grids" with
                // recorded worksets [Shared Views, Levels, Grids; Architecture] renames the
                // default workset to Grids and Workset1 to Architecture. The result maps each new
                // name to the renamed workset's id.
                Dictionary<string, WorksetId> oldWorkSetNames = (!string.IsNullOrEmpty(_defaultSharedGridWorksetParameter)) ? RenameWorkset(doc, 
                    _defaultSharedGridWorksetParameter.ToLower() != DEFAULT_SHARED_GRID_WORKSET_NAME.ToLower() ? _defaultSharedGridWorksetParameter : "", 
                    getOtherWorksetName(this.Worksets.Keys.ToList())) 
                    : new Dictionary<string, global::Autodesk.Revit.DB.WorksetId>();

                var views = getViews(doc);

                foreach (TempWorkset name in this.Worksets.Keys)
                {
                    string originalWorksetName = name.Name;
                    Guid guid = name.Guid;
                    WorksetId worksetId = name.Id;

                    // A recorded workset whose name became a rename target reuses the renamed
                    // workset instead of creating one, e.g. recorded Architecture takes over the
                    // old Workset1.
                    bool wasRenamed = oldWorkSetNames.ContainsKey(originalWorksetName);

                    try
                    {
                        Workset newWorkSet = null;
                        if (wasRenamed)
                        {
                            newWorkSet = doc.GetWorksetTable().GetWorkset(oldWorkSetNames[originalWorksetName]);
                            if (newWorkSet == null)
                            {
                                log("Failed to find " + originalWorksetName + " workset");
                                continue;
                            }
                        }
                        else
                        {
                            // A free name gets a new workset; a taken name means the workset
                            // already exists, and it is looked up by unique id, then by the
                            // recorded id.
                            if (WorksetTable.IsWorksetNameUnique(doc, originalWorksetName))
                            {
                                newWorkSet = Workset.Create(doc, originalWorksetName);
                                if (newWorkSet == null)
                                {
                                    log("Failed to create " + originalWorksetName + " workset");
                                    continue;
                                }
                            }
                            else
                            {
                                //try to find the workset by name, guid, and id.
                                newWorkSet = doc.GetWorksetTable().GetWorkset(guid);
                                if (newWorkSet == null)
                                {
                                    newWorkSet = doc.GetWorksetTable().GetWorkset(worksetId);
                                }
                                //if you didn't find a workset, log the message that you'll have to try again
                                if (newWorkSet == null)
                                {
                                    log("Failed to find " + originalWorksetName + " workset");
                                    continue;
                                }
                            }
                        }

                        log($"Adding {Worksets[name].Count} elements to workset {originalWorksetName}");
                        
                        int counter = 0;
                        // Elements are looked up by the ids recorded in the source model; an id
                        // with no element in doc is logged and skipped.
                        foreach (ElementId e in this.Worksets[name])
                        {
                            Element element = doc.GetElement(e);
                            if (element == null)
                            {
                                log(String.Format("Unable to get element {0}/{1} from element id {2} to add to workset {3}",
                                    ++counter, this.Worksets[name].Count, e, originalWorksetName));
                                continue;
                            }
                            // The element moves by setting its workset parameter to the workset's
                            // integer id; a missing or read-only parameter is logged and the
                            // element is skipped.
                            Parameter para = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                            if (para == null)
                            {
                                log(String.Format("Unable to get workset {0} parameter on element {1}",
                                    BuiltInParameter.ELEM_PARTITION_PARAM.ToString(), getPrintableElement(element)));
                                continue;
                            }
                            if (para.IsReadOnly)
                            {
                                log(String.Format("Partition parameter for element {0} is read-only.  Skipping.", 
                                    getPrintableElement(element)));
                                continue;
                            }
                            para.Set(newWorkSet.Id.IntegerValue);
                        }

                        _log?.Invoke($"Setting Workset Visibility for {views.Count} views", false);
                        foreach (var v in views)
                        {
                            try
                            {
                                // The key is built from the view id and the workset name in doc,
                                // so the recorded setting is found only when both match the
                                // source. E.g. view 12345 and workset Walls read "12345___Walls";
                                // anything unmatched gets UseGlobalSetting.
                                v.SetWorksetVisibility(newWorkSet.Id, LookupVisibility($"{v.Id}___{newWorkSet.Name}"));
                            }
                            catch (Exception e)
                            {
                                _log?.Invoke($"Unable to set workset visibility: " + e.ToString() + "!", false);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        _log?.Invoke("Unable to set up workset: " + originalWorksetName + " in uploaded document. Will continue with the next workset.  Details: " + e.Message, true);
                        _log?.Invoke("Unable to set up workset: " + originalWorksetName + " in uploaded document. Will continue with the next workset.  Details: " + e.ToString(), false);
                        continue;
                    }
                }
            }
            catch (Exception e)
            {
                _log?.Invoke("Error re-adding worksets to the uploaded Cloud model. Details: " + e.ToString(), false);
                _log?.Invoke("Error re-adding worksets to the uploaded Cloud model. Details: " + e.Message, true);
                // Only a transaction this method started is rolled back; a caller's own
                // transaction is left to the caller.
                if (createWorksetTxn != null && createWorksetTxn.HasStarted())
                {
                    createWorksetTxn.RollBack();
                }
                return false;
            }

            if (createWorksetTxn != null)
            {
                createWorksetTxn.Commit();
            }

            try
            {
                _log?.Invoke(" => Sync back to central after workset updates.", false);
                TransactWithCentralOptions twco = new TransactWithCentralOptions();
                SynchronizeWithCentralOptions swco = new SynchronizeWithCentralOptions();
                // RelinquishOptions(true) asks the sync to relinquish everything this session
                // holds.
                RelinquishOptions ro = new RelinquishOptions(true);
                swco.SetRelinquishOptions(ro);
                if (_log != null)
                {
                    log("Sync with central:" + Path.GetFileName(doc.PathName));
                }
                doc.SynchronizeWithCentral(twco, swco);
            }
            catch (Exception e)
            {
                _log?.Invoke("Revit file could not be synchronized with central after link update: " + Path.GetFileName(doc.PathName) + " EXCEPTION ERROR: " + e.Message, true);
            }

            return true;
        }

        /// <summary>
        /// View and workset pairs that were not recorded get UseGlobalSetting.
        /// </summary>
        private WorksetVisibility LookupVisibility(string key)
        {
           if(VisibleWorksets.ContainsKey(key))
            {
                return VisibleWorksets[key];
            }
            return WorksetVisibility.UseGlobalSetting;
        }

        /// <summary>
        /// A workset picked for renaming: its id and its current name.
        /// </summary>
        private class WorksetOldInfo
        {
            public WorksetId Id { get; internal set; }
            public string Name { get; internal set; }
        }

        
        /// <summary>
        /// Picks the new name for the target's Workset1. It takes the first recorded workset, in
        /// the order Worksets enumerates, that is neither the shared grid default nor Workset1. If
        /// Workset1 comes first, it returns empty and Workset1 keeps its name. E.g. [Shared Views,
        /// Levels, Grids; Structure; Workset1] gives Structure, and [Workset1; Structure] gives "".
        /// </summary>
        private string getOtherWorksetName(IEnumerable<TempWorkset> tempWorksets)
        {
            string otherWorksetName = "";
            foreach (TempWorkset name in tempWorksets)
            {
                if (name.Name.ToLower() == DEFAULT_OTHER_WORKSET.ToLower())
                {
                    return "";
                }
                if (name.Name.ToLower() != DEFAULT_SHARED_GRID_WORKSET_NAME.ToLower() && name.Name.ToLower() != DEFAULT_OTHER_WORKSET.ToLower())
                {
                    return name.Name;
                }
            }
            return otherWorksetName;
        }

        /// <summary>
        /// Renames the default shared grid workset to sharedGrid and Workset1 to other, each only
        /// when its target is not empty and differs from the current name, ignoring case. The
        /// result maps new name to workset id for each rename that succeeded; failed renames are
        /// logged and left out, so the caller creates or finds those worksets instead.
        /// </summary>
        private Dictionary<string,WorksetId> RenameWorkset(Document doc, string sharedGrid, string other)
        {
            Dictionary<string, WorksetId> oldNameLookup = new Dictionary<string, WorksetId>();
            try
            {
                FilteredWorksetCollector collector = new FilteredWorksetCollector(doc);
                collector.OfKind(WorksetKind.UserWorkset);
                IList<Workset> worksets = collector.ToWorksets();
                log("Found " + worksets.Count.ToString() + " worksets for " + Path.GetFileName(_fileName));

                Dictionary<string, WorksetOldInfo> allnames = new Dictionary<string, WorksetOldInfo>();
                foreach (Workset w in worksets)
                {
                    if((!string.IsNullOrEmpty(sharedGrid)) && w.Name.ToLower() == DEFAULT_SHARED_GRID_WORKSET_NAME.ToLower() && w.Name.ToLower() != _defaultSharedGridWorksetParameter.ToLower())
                    {
                    // If sharedGrid and other are the same name, the second Add throws and the
                    // outer catch returns before any rename, with an empty result.
                    allnames.Add(sharedGrid, new WorksetOldInfo() { Id = w.Id, Name = w.Name });
                    }
                    if((!string.IsNullOrEmpty(other))  && w.Name.ToLower() == DEFAULT_OTHER_WORKSET.ToLower() && DEFAULT_OTHER_WORKSET.ToLower() != other.ToLower())
                    {
                        allnames.Add(other, new WorksetOldInfo() { Id = w.Id, Name = w.Name });
                    }
                   
                }

                log("Renaming " + allnames.Count.ToString() + " worksets for " + Path.GetFileName(fullFile));
                // Reverse buffers the entries before yielding them, so removing a failed one from
                // allnames inside the loop does not disturb the enumeration.
                foreach (var m in allnames.Reverse())
                {
                    try
                    {
                        _log?.Invoke("Renaming " + m.Value.Name + " to " + m.Key, false);
                        WorksetTable.RenameWorkset(doc, m.Value.Id, m.Key);
                        oldNameLookup.Add(m.Key, m.Value.Id);
                    }
                    catch (Exception e)
                    {
                        _log?.Invoke("Unable to rename workset " + m.Key + ". Details : " + e.Message, true);
                        allnames.Remove(m.Key);
                    }

                }
            }
            catch (Exception e)
            {
                _log?.Invoke("Unable to rename worksets in " + fullFile + ". Details : " + e.Message, true);
                return oldNameLookup;
            }
            return oldNameLookup;
        }
        /// <summary>
        /// Gives id-type, plus -name when the element has one, e.g. "4567-Wall-Basic Wall".
        /// </summary>
        private string getPrintableElement(Element e)
        {
            if (string.IsNullOrEmpty(e.Name))
            {
                return string.Format("{0}-{1}", e.Id, e.GetType().Name);
            }
            return string.Format("{0}-{1}-{2}", e.Id, e.GetType().Name, e.Name);
        }
        /// <summary>
        /// Writes a line that is not an error; nothing happens when _log is null.
        /// </summary>
        private void log(string v)
        {
            _log?.Invoke(v, false);
        }
    }
}
