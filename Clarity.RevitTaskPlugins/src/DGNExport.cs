/*
 * Exports a Revit document's views or sheets to DGN as a task plugin. The host reads the plugin's
 * options, capabilities and embedded XML configuration and checks CanProcessTask, then calls
 * Initialize with the document and artifact folder before Execute. Execute reads task parameters
 * to pick a predefined DGN setup and a set of views. It exports them into a DGNs subfolder inside
 * a transaction that is rolled back at the end, then records output files, errors and activity
 * details on the task. The document, target folder and current task are kept in fields so the
 * logging helpers can write to both the Revit journal and the task log.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Windows;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.TaskPlugInUtility;

namespace Telsavia.RevitTaskPlugins
{
    public class DGNExport : ITaskProcessor, IRevitPlugin
    {
        private Autodesk.Revit.DB.Document _doc;
        private string _originalTitle;
        private string _targetFolder;
        private Task _t;
        private bool _makeXMLs;

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // The platformParams XML adds one optional Worksets textbox, defaulting to ALL, for
            // choosing the worksets opened with the model.
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(),
                "Create a DGN file from the Revit model.", GetHelpURL(),
                supportsPostAction: true,
                hasUserSpecificResources: "",
                platformParams: "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>",
                platforms: "CLOUD, REVIT, HYBRID",
                category: "Print/Export",
                displayName: ""
                , isSecurityAware: false,
                extensions: "RVT"
                );
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FDGN.htm";
        }

        public string[] GetCapabilities()
        {
            return new string[] { "DGN" };        
        }

        public string GetSupportedScopes()
        {
            return "File";
        }
        public string GetConfiguration()
        {
            try
            {

                // Reads the embedded DGNExport-Config.xml resource; if the resource is absent the
                // stream is null, the StreamReader constructor throws, and the catch turns that
                // into a null configuration.
                Stream myFileXmlStream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Telsavia.RevitTaskPlugins.DGNExport-Config.xml");
                string configuration = null;
                using (StreamReader textStreamReader = new StreamReader(myFileXmlStream))
                {
                    configuration = textStreamReader.ReadToEnd();
                }

                return configuration;
            }
            catch { return null; }

        }

        public bool CanProcess(string taskType)
        {
            // The comparison is case-insensitive, so "dgn" and "Dgn" are claimed as well.
            if (taskType.ToUpper() == "DGN") return true;
            return false;
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // Setting REVITDEMOMODE to exactly "1" in the process environment makes the plugin
            // decline every task; any other value, or none, falls through to the type-name check.
            string demoModeStr = Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);
            if (!string.IsNullOrEmpty(demoModeStr) && demoModeStr == "1")
            {
                log("Unable to claim process the DGN export task! We are running in demo mode!");
                return false;
            }
  
            return CanProcess(t.TypeName);
        }

        public bool Execute(Task t)
        {
            // Initialize must run first, since it supplies both _doc and _targetFolder.
            if (_doc == null) throw new Exception("The plugin has not been initialized with a document!");
            
            // Stored so that log calls from the helpers below can append to this task's log.
            _t = t;
            Autodesk.Revit.DB.Transaction trans = null;
            bool didExport = false;
            try
            {
                // The transaction lets getDefault3DView create an isometric view when needed;
                // because the finally block rolls it back, such a view is not kept in the model.
                trans = new Transaction(_doc, "DGN Task");
                trans.Start();
                _originalTitle = Path.GetFileName(t.OriginalPath);

                _makeXMLs = TaskParameterUtilities.GetTaskParameterBool(t, "Include View/Sheet Metadata file", false);

                // Throws when the setting name is missing or unknown, which the general catch
                // below turns into a non-retrying error.
                DGNExportOptions deo = getOptionsFromParameters(t);
                log("Retrieving views to export");
                ICollection<ElementId> viewIDs = getViewsToPrint(t);
                // getAllPrintableViews returns null when no view can be printed; that case ends
                // the task as not retrying.
                if (viewIDs == null)
                {
                    t.ErrorMessage = "NOTE: No views/sheets existed that matched your request.";
                    log(t.ErrorMessage);
                    t.ErrorType = Task.TargetErrorType.NotRetrying;
                    return false;
                }

                log("Preparing to make DGN for " + viewIDs.Count + " view(s)...");
                string dgnBase = getTaskParameterValue(t, "DGN Filename/Prefix");
                // Without a name parameter the model's file name is used: "Tower.rvt" becomes
                // "Tower.dgn", while "Tower.nwc" becomes "Tower.nwc.dgn".
                if (dgnBase == null)
                {
                    dgnBase = Path.GetFileName(t.OriginalPath);
                    if (dgnBase.ToUpper().EndsWith(".RVT"))
                        dgnBase = Path.ChangeExtension(dgnBase, ".dgn");
                    else
                        dgnBase += ".dgn";
                }

                dgnBase = RevitUtils.ParseFileName(dgnBase, _doc, _originalTitle, true, t);

                log("Exporting to folder: " + _targetFolder, false);
                log("Exporting File: " + dgnBase);
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(_targetFolder);
                // Taken before the export so that files written from this point on can be picked
                // out as this task's outputs.
                DateTime creationTime = DateTime.Now;
                didExport = _doc.Export(_targetFolder, dgnBase, viewIDs, deo);
                log("Export Success: " + didExport);
                if (didExport)
                {
                    if (_makeXMLs)
                    {
                        // The XML sits next to the DGN with its extension swapped; for example,
                        // Tower.dgn gives Tower.xml.
                        string target = Path.Combine(_targetFolder, dgnBase);              
                        List<View> ListViews = new List<View>();
                        foreach (ElementId eid in viewIDs)
                        {
                            View v = _doc.GetElement(eid) as View;
                            ListViews.Add(v);
                        }
                        log("Making XML metadata file for view/sheet(s)");
                        string xmlOut = Path.ChangeExtension(target, "xml");
                        AssociateXml.CreateViewSheetXML(ListViews, _doc, xmlOut, "", "");
                        if (File.Exists(xmlOut))
                            t.OutputFiles.Add(xmlOut);
                    }
                    t.OutputFiles = TaskUtilities.RetrieveFilesSince(_targetFolder, creationTime);

                    log("Resulting File(s): " + t.OutputFiles.Count);
                }
            }
            catch (ClarityException ce)
            {
                // A ClarityException carries its own retry type and numeric error code, which are
                // copied onto the task.
                didExport = false;
                t.ErrorMessage = ce.Message;
                t.ErrorType = ce.ErrorType;
                t.ErrorNumber = (int)ce.ClarityErrorCode;
            }
            catch(Autodesk.Revit.Exceptions.ApplicationException ae)
            {
                // Revit API failures are reported with their message and are not retried.
                didExport = false;
                t.ErrorType = Task.TargetErrorType.NotRetrying;
                t.ErrorMessage = ae.Message;

            } catch (Exception ex)

            {
                // This also catches the System.ApplicationException thrown by this class's
                // helpers, because the unqualified name resolves to System here; all of these end
                // as not retrying.
                didExport = false;
                t.ErrorType = Task.TargetErrorType.NotRetrying;
                t.ErrorMessage = ex.Message;
            }
            finally
            {
                // HasStarted guards against a failure before or during Start; the rollback
                // discards any model change made for the export, while the exported files stay on
                // disk.
                if (trans != null && trans.HasStarted())
                {
                    trans.RollBack();
                }
            }

            // The activity fields are set on success and on failure alike; only CreateActivity
            // reflects the outcome.
            t.CreateActivity = didExport;
            t.ActivityMessage = "Created a DGN for File: " + Path.GetFileName(t.OriginalPath);
            t.ActivityURL = "{Base}/RevitFile/More/{Project}/{ModelPath}";
            return didExport;
        }


        public void Initialize(Autodesk.Revit.DB.Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            // Every export of this plugin goes into a DGNs subfolder of the artifact folder.
            _targetFolder = Path.Combine(artifactFolder, "DGNs");
            
        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }
        private void log(string msg)
        {
            log(msg, true);
        }

        /// <summary>
        /// Each message goes to the Revit journal with a CLARITY:DGN: prefix when a document is
        /// set; it reaches the task log only when publish is true and a task is being executed.
        /// </summary>
        private void log(string msg, bool publish)
        {
            if (_doc != null)
                _doc.Application.WriteJournalComment("CLARITY:DGN:" + msg, false);

            if (_t != null && publish)
                _t.AddToLog(msg, true);
        }
        private DGNExportOptions getOptionsFromParameters(Task t)
        {
            // A missing or empty name fails before any lookup.
            string settingName = getTaskParameterValue(t, "DGN Export Setting Name");
            if (string.IsNullOrEmpty(settingName))
                throw new ApplicationException("There was no DGN Export Setting name supplied!");
            IList<string> setupNames = null;
            // Errors in this block, including the [ANY]-with-no-setups exception, are swallowed so
            // that one message listing the existing setups is thrown below; for example, [ANY] in
            // a document with no setups ends as "'[ANY]' was not found ... There are NO predefined
            // DGN settings".
            try
            {
                setupNames = DGNExportOptions.GetPredefinedSetupNames(_doc);
                // [ANY] takes the first predefined setup in the order the document returns them.
                if (settingName.ToUpper() == "[ANY]")
                {
                    if (setupNames == null || setupNames.Count == 0)
                        throw new ApplicationException("The configuration specified [ANY] predefined setup, but there are none!");
                    settingName = setupNames[0];
                }
                DGNExportOptions deo = DGNExportOptions.GetPredefinedOptions(_doc, settingName);
                if (deo != null)
                    return deo;
            }
            catch { }

            string msg = "The specified DGN Settings: '" + settingName + "' was not found in the document. ";

            if (setupNames == null || setupNames.Count == 0)
                msg += "There are NO predefined DGN settings in the document!";
            else
                msg += "Existing Settings: " + string.Join(",", setupNames);
            throw new ApplicationException(msg);

        }

        private string getTaskParameterValue(Task t, string paramName)
        {
            // Returns null when the parameter is absent and the trimmed value otherwise; the name
            // match is exact and case-sensitive.
            TaskParameter p = t.TaskParameters.Where(tp => tp.Name == paramName).FirstOrDefault();
            if (p == null) return null;
            return p.Value.Trim();
        }

        private ICollection<ElementId> getViewsToPrint(Task t)
        {
            string viewSet = getTaskParameterValue(t, "View/Sheet Set To Print");
            // An empty or missing value means every sheet; [ALL SHEETS] and [3D] are matched
            // case-insensitively, and any other value is passed to ViewSetFinder.
            if (string.IsNullOrEmpty(viewSet) || viewSet.ToUpper() == "[ALL SHEETS]") return getAllSheets();
            if (viewSet.ToUpper() == "[3D]") return getDefault3DView();
            ViewSetFinder vsf = new ViewSetFinder(_doc, _doc.Title, m => log(m));
            return vsf.GetSpecifiedViews(viewSet, true).ToElementIds();
        }

        private ICollection<ElementId> getDefault3DView()
        {
            ICollection<ElementId> ret = new List<ElementId>();
            FilteredElementCollector fec = new FilteredElementCollector(_doc);
            fec.OfClass(typeof(View3D));
            foreach (View3D v3 in fec.ToElements().Cast<View3D>().ToList())
            {
                // An existing view named {3D}, in any letter case, is preferred; otherwise a new
                // isometric view is created from the 3D view family template, which needs the open
                // transaction from Execute.
                if (v3.Name.ToUpper() == "{3D}")
                {
                    ret.Add(v3.Id);
                    return ret;
                }
            }
            RevitUtils ru = new RevitUtils(_doc);
            ElementId vftID = ru.LookupViewFamilyTemplate(ViewFamily.ThreeDimensional);
            if (vftID == null || vftID == ElementId.InvalidElementId)
                throw new ApplicationException("Unable to find the ViewFamilyTemplate for 3D!");
            View3D default3D = View3D.CreateIsometric(_doc, vftID);
            // Regenerate brings the newly created view up to date before it is exported.
            _doc.Regenerate();
            ret.Add(default3D.Id);
            return ret;
        }

        private ICollection<ElementId> getSpecificViewSheetSet(string name)
        {
            FilteredElementCollector fec = new FilteredElementCollector(_doc);
            fec.OfClass(typeof(ViewSheetSet));
            IList<Element> vsets = fec.ToElements();
            if (vsets == null)
                throw new ApplicationException("There are no saved View/Sheet Sets in the Revit model: " + _originalTitle);

            // The set name is matched case-insensitively, and the first match is used.
            Element vset = vsets.Where(e => e.Name.ToUpper() == name.ToUpper()).FirstOrDefault();
            List<ElementId> ret = new List<ElementId>();
            if (vset != null)
            {
                ViewSheetSet vss = vset as ViewSheetSet;
                if (vss != null)
                {
                    foreach (View v in vss.Views)
                    {
                        ret.Add(v.Id);
                    }
                    return ret;
                }
            }
            // Reached when no set matches; the exception lists the existing set names and is
            // marked as a bad task parameter that should not be retried.
            string setNames = string.Join(",", vsets.Select(vs => vs.Name));
            throw new ClarityException("There is no saved View/Sheet set named '" + name + "' in model: " + _originalTitle + "  NOTE: Existing ViewSets are: " + setNames,
                ClarityErrorCode.BadTaskParameter, Task.TargetErrorType.NotRetrying);
        }

        private ICollection<ElementId> getAllSheets()
        {
            FilteredElementCollector fec = new FilteredElementCollector(_doc);
            fec.OfCategory(BuiltInCategory.OST_Sheets);
            IList<Element> el = fec.ToElements();
            // With no sheets at all, every printable view is exported instead.
            if (el == null || el.Count == 0) return getAllPrintableViews();
            List<ViewSheet> lv = el.Cast<ViewSheet>().ToList();
            IList<ElementId> ret = new List<ElementId>();
            foreach (ViewSheet v in lv)
            {
                // Placeholder sheets and sheets that cannot be printed are skipped; if that leaves
                // none, the printable views are used instead.
                if (v.CanBePrinted && !v.IsPlaceholder)
                {
                    ret.Add(v.Id);
                }
            }
            if (ret.Count == 0) return getAllPrintableViews();
            return ret;
        }

        private ICollection<ElementId> getAllPrintableViews()
        {
            FilteredElementCollector fec = new FilteredElementCollector(_doc);
            fec.OfClass(typeof(View));
            IList<Element> el = fec.ToElements();
            // Returns null rather than an empty list so that Execute can report that nothing
            // matched.
            if (el == null || el.Count == 0) return null;
            List<View> lv = el.Cast<View>().ToList();
            List<ElementId> ret = new List<ElementId>();
            foreach (View v in lv)
            {
                if (v.CanBePrinted)
                {
                    ret.Add(v.Id);
                }
            }
            if (ret.Count == 0) return null;
            return ret;
        }

        private void processOutputFiles(Task t)
        {
            // When the task names a server other than this machine (compared case-insensitively),
            // the output list is replaced with every file under the target folder, subfolders
            // included; if there are no files, the list is left as it is.
            if (t.Server.ToUpper() != System.Environment.MachineName.ToUpper())
            {//for these connectors, we need to give back all the files in the path

                string[] fis = Directory.GetFiles(_targetFolder, "*.*", SearchOption.AllDirectories);
                if (fis == null || fis.Length == 0) return;
                t.OutputFiles = new List<string>(fis);
      
            }
        }
    }

}
