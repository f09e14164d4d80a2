/*
 * Exports every editable family loaded in a Revit model to its own compacted .rfa file under a
 * task-configured folder tree. The host discovers the plugin through GetPlugInOptions and
 * CanProcessTask, then runs it. Initialize must run before Execute: it stores the model document
 * and the artifact folder, which Execute uses as a fallback output root. Execute opens each family
 * with EditFamily and resolves its category through getCategory. Unless centralized content is
 * included, it asks skipCentralizedFamily whether the family matches indexed corporate content,
 * then saves a copy and closes the family document. Progress and errors go to the current task's
 * log, so Execute records the task before any logging.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Schema;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Clarity.FileAccessor;
using Clarity.SysUtils;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Clarity.DistributedTasks;
using Clarity.RevitTaskUtils;
using Color = Autodesk.Revit.DB.Color;
using Clarity.TaskPlugInUtility;

namespace Telsavia.RevitTaskPlugins
{
    public class HarvestFamilies : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Model document given by Initialize; Execute throws while it is still null.
        /// </summary>
        Autodesk.Revit.DB.Document _doc = null;
        /// <summary>
        /// Output root: starts as the artifact folder from Initialize, is replaced by the "Content
        /// Folder" parameter when that is non-empty, then passes through ParseFolder.
        /// </summary>
        string _targetFolder = null;
        bool _storeSeparatelyByModel = false;
        bool _includeCentralizedContent = false;
        /// <summary>
        /// Task being executed; both log overloads and skipCentralizedFamily dereference it, so
        /// nothing may be logged before Execute assigns it.
        /// </summary>
        Telsavia.PluginAPI.Task _curTask = null;
        /// <summary>
        /// Corporate content index, fetched on first use by skipCentralizedFamily and reused for
        /// every later family on this plugin instance.
        /// </summary>
        IList<Clarity.DistributedTasks.Content> _allContent = null;

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the capability, the embedded configuration XML, File scope, a description
            // and help link, and a Worksets text box defaulting to ALL, under the Management group
            // for RVT files.
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(), "Extract all Families from a model to RFA files on disk",
                        GetHelpURL(),
                        true,
                        "",
                        "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>", "", "Management", "Harvest Families", false, "RVT");
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FContent_Management_-_Metrics_Tasks%2FHarvest_Families.htm";
        }

        public string[] GetCapabilities()
        {
            string[] capList = new string[] { "HarvestFamilies" };
            return capList;
        }
        public string GetSupportedScopes()
        {
            string scopes = "File";
            return scopes;
        }

        public string GetConfiguration()
        {

            // Reads the HarvestFamilies-Config.xml resource embedded in this assembly; a missing
            // resource gives a null stream, the StreamReader constructor then throws, and the
            // catch turns that or any read error into a null result.
            try
            {
                System.Reflection.Assembly ass = System.Reflection.Assembly.GetExecutingAssembly();
                Stream xmlstream = ass.GetManifestResourceStream("Telsavia.RevitTaskPlugins.HarvestFamilies-Config.xml");

                string restring = null;
                using (StreamReader reader = new StreamReader(xmlstream))
                {
                    restring = reader.ReadToEnd();
                }

                return restring;
            }
            catch
            {
                return null;
            }
        }

        public bool CanProcess(string taskType)
        {
            // Compared in upper case, so "harvestfamilies" and "HarvestFamilies" both match.
            if (taskType.ToUpper() == "HARVESTFAMILIES")
                return true;

            return false;
        }

        public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            // When the process variable REVITDEMOMODE is exactly "1" the task is refused with a
            // logged reason; otherwise acceptance depends only on the task type name.
            if (null != Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process) &&
                Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process) == "1")
            {
                t.AddToLog("Unable to claim process the Harvest Families export task! We are running in demo mode!", true);
                return false;
            }

            return CanProcess(t.TypeName);
        }

        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            if (null == _doc)
                throw new Exception("The plugin has not been initialized with a document!");

            // Stored before anything is logged, because logging writes through _curTask.
            _curTask = t;
            // Turns true once any family has been saved; it only drives CreateActivity, because
            // the method returns true after the loop whatever the counts are.
            bool success = false;
            int errorCount = 0;
            int successCount = 0;

            try
            {
                // A blank "Content Folder" parameter keeps the artifact folder from Initialize as
                // the root.
                string targetFolder = TaskParameterUtilities.GetTaskParameterValue(t, "Content Folder");
                if (!string.IsNullOrEmpty(targetFolder))
                    _targetFolder = targetFolder;
                _targetFolder = Clarity.TaskPlugInUtility.TaskUtilities.ParseFolder(_targetFolder, t, "");

                _storeSeparatelyByModel = TaskParameterUtilities.GetTaskParameterBool(t, "Store separately by model (Yes/No)", false);
                _includeCentralizedContent = TaskParameterUtilities.GetTaskParameterBool(t, "Include centralized content(Yes/No)", false);

                log("Exporting Families to Folder: " + _targetFolder);
                if (!Directory.Exists(_targetFolder))
                    Directory.CreateDirectory(_targetFolder);

                FilteredElementCollector collector = new FilteredElementCollector(_doc);
                collector.OfClass(typeof(Family));
                IList<Element> familyElemList = collector.ToElements();

                // A model with no Family elements is reported as a user error instead of an empty
                // success.
                if (null == familyElemList || familyElemList.Count == 0)
                {
                    t.ErrorMessage = "There are no families to process.";
                    t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.UserError;
                    return false;
                }

                int cnt = 0;
                foreach (Element famElem in familyElemList)
                {
                    Autodesk.Revit.DB.Document famDoc = null;
                    try
                    {
                        log(string.Format("Checking family {0}/{1} - {2}", ++cnt, collector.Count(), famElem.Name));
                        Family fam = famElem as Family;
                        if (null == fam)
                        {
                            log("Family is invalid: " + famElem.Name + ". Skipping...");
                            errorCount++;
                            continue;
                        }

                        // Non-editable families are skipped without counting as errors, unlike the
                        // invalid and unopenable cases.
                        if (!fam.IsEditable)
                        {
                            log("Family is not editable: " + fam.Name + ". Skipping...");
                            continue;
                        }

                        // Open the family as a Document
                        famDoc = _doc.EditFamily(fam);

                        if (null == famDoc)
                        {
                            log("Unable to open family: " + fam.Name + ". Skipping...");
                            errorCount++;
                            continue;
                        }

                        // A family without a category goes to the folder "UnknownCategory", and
                        // the centralized-content lookup then uses InvalidElementId.
                        Category cat = getCategory(fam);
                        string catName = cat?.Name ?? "UnknownCategory";

                        // A family is skipped here, without counting as an error, only when its
                        // indexed content entry carries the same document version as the opened
                        // family.
                        if (!_includeCentralizedContent && skipCentralizedFamily(famDoc, cat?.Id ?? ElementId.InvalidElementId))
                        {
                            log("Unable to open family: " + fam.Name + ". Skipping...");
                            continue;
                        }
                        string saveFolder = string.Empty;

                        // The folder order defaults to Category/Model; the "Model/Category"
                        // convention swaps the two levels, which only matters when storing
                        // separately by model.
                        string level1Folder = catName;
                        string level2Folder = Path.GetFileNameWithoutExtension(_doc.PathName);
                        if (t.GetParameterValue("Folder Convention", "Category/Model") == "Model/Category")
                        {
                            //swap the category with the model name
                            string tmp= level1Folder;
                            level1Folder = level2Folder;
                            level2Folder = tmp;
                        }

                        if (string.IsNullOrEmpty(catName))
                        {
                            if (_storeSeparatelyByModel)
                            {
                                // Example: root C:\Out, category Doors and model file Tower.rvt
                                // give C:\Out\<VersionNumber>\Doors\Tower, or
                                // C:\Out\<VersionNumber>\Tower\Doors under Model/Category; without
                                // separate storage the path is C:\Out\<VersionNumber>\Doors.
                                saveFolder = string.Format("{0}\\{1}\\{2}\\{3}", _targetFolder, _doc.Application.VersionNumber, level1Folder, level2Folder);
                            }
                            else
                            {
                                saveFolder = string.Format("{0}\\{1}\\{2}", _targetFolder, _doc.Application.VersionNumber, catName);
                            }
                        }
                        else
                        {
                            if (_storeSeparatelyByModel)
                            {
                                saveFolder = string.Format("{0}\\{1}\\{2}\\{3}", _targetFolder, _doc.Application.VersionNumber, level1Folder, level2Folder);
                            }
                            else
                            {
                                saveFolder = string.Format("{0}\\{1}\\{2}", _targetFolder, _doc.Application.VersionNumber, catName);
                            }
                        }

                        if (!Directory.Exists(saveFolder))
                        {
                            log("Creating Folder: " + saveFolder, false);
                            Directory.CreateDirectory(saveFolder);
                        }

                        // The file is named after the family, so an existing file of that name in
                        // the folder is replaced because OverwriteExistingFile is set.
                        string targetFilePath = Path.Combine(saveFolder, fam.Name + ".rfa");
                        log("Saving to " + targetFilePath, false);
                        
                        famDoc.SaveAs(new FilePath(targetFilePath), new SaveAsOptions() { Compact = true, OverwriteExistingFile = true });
                        successCount++;
                        success = true;
                    }
                    catch (Exception copyEx)
                    {
                        // A failure here is counted and logged, and the loop continues with the
                        // next family.
                        errorCount++;
                        _curTask.TaskLogger.LogException("Exception when copying family file: " + famElem.Name, copyEx);
                    }
                    finally
                    {
                        // The family document is closed without saving on every path after it was
                        // opened, including skips and exceptions, so no edited family document
                        // stays open.
                        if (famDoc != null)
                            famDoc.Close(false);
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException aex)
            {
                // A Revit application exception that escapes the loop aborts the whole run as a
                // user error.
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.UserError;
                t.ErrorMessage = aex.Message;
                return false;
            }
            catch (Exception ex)
            {
                success = false;
                t.ErrorMessage = ex.Message;
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.SystemError;
                log("Exception: " + ex.GetType().Name + ": " + ex.Message + ": " + ex.StackTrace);
                return false;
            }

            // Failed families leave an ErrorMessage on the task, yet the method still returns
            // true.
            log("Summary: " + successCount + " family file(s) successfully harvested. " + errorCount + " file(s) with errors.");
            if (errorCount > 0)
                t.ErrorMessage = "There were " + errorCount + " families that failed. See logs.";

            t.CreateActivity = success;
            t.ActivityMessage = "Harvested Families complete.";
            return true;
        }

        /// <summary>
        /// Tries the family's Category, then FamilyCategory, then the category of the first symbol
        /// that resolves to an element with a category; returns null, after logging, when none is
        /// found.
        /// </summary>
        private Category getCategory(Family f)
        {
            if (f.Category != null)
                return f.Category;
            if (f.FamilyCategory != null)
                return f.FamilyCategory;
            //Try to find the category
            foreach (ElementId fsId in f.GetFamilySymbolIds())
            {
                Element fs = _doc.GetElement(fsId);
                if (fs == null)
                    continue;
                if (fs.Category != null)
                    return fs.Category;
            }
            log("Unable to find category for family " + f.Name, false);
            return null;
        }

        /// <summary>
        /// Returns true only when the task names a server and the content index holds an entry
        /// whose Filename equals the family document's PathName and whose CategoryId equals catId.
        /// That entry's DocumentVersion string must also equal the document's current VersionGUID;
        /// on a mismatch the difference is logged and the family is harvested.
        /// </summary>
        private bool skipCentralizedFamily(Autodesk.Revit.DB.Document familyDoc, ElementId catId)
        {
            if (_curTask == null || string.IsNullOrEmpty(_curTask.Server))
            {
                log("No server specified for task.", false);
                return false;
            }

            if (_allContent == null)
            {
                // The empty list is assigned before the fetch, so if getting the manager or the
                // content throws, later calls see a non-null cache and find no matches.
                _allContent = new List<Clarity.DistributedTasks.Content>();
                string serverToUse = _curTask.Server;
                ContentManager mgr = Clarity.DistributedTasks.ContentManager.GetContentManager(serverToUse);
                // This exception reaches Execute's per-family catch, which counts that family as
                // an error.
                if (mgr == null)
                    throw new System.SystemException("Unable to get the ContentManager for " + serverToUse);
                _allContent = mgr.GetAllCorporateContent();
                if (_allContent.Count == 0)
                {
                    log("No content has been indexed in the database.  Run the content indexer tasks to populate the data.  All centralized content will be copied.");
                }
            }

            Content cen = _allContent.Where(x => x.Filename == familyDoc.PathName && x.CategoryId == catId.AsLong()).FirstOrDefault() as Content;
            if (cen != null)
            {
                // check document version of the actual content file vs. what's in the database
                Guid docGuid = Autodesk.Revit.DB.Document.GetDocumentVersion(familyDoc).VersionGUID;
                string strdocGuid = docGuid.ToString();
                if (cen.DocumentVersion != strdocGuid)
                {
                    log(string.Format("Content version {0} is different than document {1} version {2}", cen.DocumentVersion, familyDoc.Title, strdocGuid));
                    return false;
                }
                return true;
            }
            return false;
        }

        private void log(string msg, bool publish)
        {
            // Either value of publish posts the message with visibility true.
            if (publish)
            {
                _curTask.AddToLog(msg, true);
            }
            else
            {
                _curTask.AddToLog(msg, true);
            }

        }

        public void Initialize(Autodesk.Revit.DB.Document doc, string artifactFolder, PluginExtraData extraData)
        {
            // Must be called before Execute; the artifact folder becomes the default output root.
            _doc = doc;
            _targetFolder = artifactFolder;
        }

        public OpeningOptions GetOpenOptions(Telsavia.PluginAPI.Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        void log(string msg)
        {
            _curTask.AddToLog(msg, true);
        }
    }
}
