/*
 * Exports a Revit model to IFC through the separately installed open-source IFC exporter UI,
 * driven entirely by reflection. Execute finds the exporter assembly with getIFCAsm, builds its
 * configuration map with getConfigurations and picks one with getMatchingConfig. It then calls
 * that configuration's UpdateOptions to fill an IFCExportOptions before each export. A run exports
 * once, optionally limited to a filter view, or exports each 3D view from getViews to its own
 * file, and can write XML metadata beside the IFC. All work runs in a transaction that is
 * committed only when "Live Model Update" is on and the export succeeded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Autodesk.Revit.Attributes;
using System.Xml.Schema;
using Telsavia.RevitPluginAPI;
using Autodesk.Revit.UI;
using System.Linq;
using System.IO;
using System.Reflection;
using Autodesk.Revit.Exceptions;
using Clarity.FileAccessor;
using System.Security.Cryptography;
using Clarity.PluginAPI;
using Clarity.SysUtils;
using Clarity.RevitTaskUtils;
using System.Diagnostics;
using Clarity.TaskPlugInUtility;

namespace Telsavia.RevitTaskPlugins
{
    public class IFCAlternateExport : ITaskProcessor, IRevitPlugin
    {
        Autodesk.Revit.DB.Document _doc = null;
        /// <summary>
        /// Output folder: the "ifcs" subfolder of the artifact folder, created in Execute.
        /// </summary>
        string _targetFolder = null;
        /// <summary>
        /// File name of the task's original path, used as the default IFC name and in metadata and
        /// messages.
        /// </summary>
        string _originalTitle = null;
        bool _makeXMLs = false;
        /// <summary>
        /// Set from "Single View Export" in Execute and read again after the try block to choose
        /// the activity message.
        /// </summary>
        bool _singleExport = true;
        /// <summary>
        /// Task being run; log writes to it and falls back to the Revit journal while it is null.
        /// </summary>
        Telsavia.PluginAPI.Task _currentTask = null;
        /// <summary>
        /// Set when adding the built-in or saved configurations throws; loading continues with
        /// whatever configurations were added.
        /// </summary>
        bool _encounteredErrorsLoadingConfigs = false;
        /// <summary>
        /// Description passed to the host by GetPlugInOptions.
        /// </summary>
        private string _configXMLHeader = "Create an IFC From the Revit model using the Open Source IFC Exporter. Requires that the Open Source IFC UI Exporter is installed on your task server(s).";


        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registered under the Print/Export group for RVT files, with the same Worksets text
            // box as HarvestFamilies.
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(), _configXMLHeader,
                        GetHelpURL(),
                        true,
                        "",
                        "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>", "", "Print/Export", "", false, "RVT");
        }
        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FIFC_Alternate.htm";

        }

        public string[] GetCapabilities()
        {
            string[] capList = new string[] { "IFCAlternate" };
            return capList;
        }
        public string GetSupportedScopes()
        {
            string scopes = "File";
            return scopes;
        }

        public string GetConfiguration()
        {

            // Same embedded-resource read as HarvestFamilies, using this plugin's resource name;
            // any failure yields null.
            try
            {
                System.Reflection.Assembly ass = System.Reflection.Assembly.GetExecutingAssembly();
                Stream xmlstream = ass.GetManifestResourceStream("Telsavia.RevitTaskPlugins.IFCAlternateExport-Config.xml");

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
            if (taskType.ToUpper() == "IFCALTERNATE")
                return true;

            return false;
        }

        public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            // Unlike HarvestFamilies, demo mode is only logged here, and the task is still
            // accepted by its type name.
            if (null != Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process) &&
                Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process) == "1")
            {
                t.AddToLog("We are running in demo mode!", false);
            }

            return CanProcess(t.TypeName);
        }

        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            if (null == _doc)
                throw new Exception("The plugin has not been initialized with a document!");

            // Read before the transaction starts; it decides at the end whether the transaction is
            // committed or left for the finally block to roll back.
            bool activateTransaction = t.GetParameterBool("Live Model Update", false);

            _currentTask = t;
            Transaction transaction = null;
            bool success = false;
            try
            {
                #region Setup
                // Started on every run, so the exporter work happens inside an open transaction;
                // only the commit below keeps its changes.
                transaction = new Transaction(_doc, "IFC Alternate Task");
                transaction.Start();
                _originalTitle = System.IO.Path.GetFileName(t.OriginalPath);

                // getIFCAsm throws when no loaded external application has a matching assembly
                // title, which ends the run in the general error handler.
                Assembly ifcAsm = getIFCAsm();
                t.AddToLog("Found Alternate IFC Exporter: " + ifcAsm.GetName().FullName, true);
                Dictionary<string, object> configs = getConfigurations(ifcAsm, _doc);
                object config = getMatchingConfig(TaskParameterUtilities.GetTaskParameterValue(t,"Configuration Name"), configs);
                // Looked up on the chosen configuration's runtime type and later invoked with an
                // IFCExportOptions and a view id; if no such public instance method exists,
                // updateOptions is null and the Invoke call throws.
                MethodInfo updateOptions = config.GetType().GetMethod("UpdateOptions", BindingFlags.Instance | BindingFlags.Public);
                
                Directory.CreateDirectory(_targetFolder);
                _singleExport = t.GetParameterBool("Single View Export", true);
                _makeXMLs = t.GetParameterBool("Include View/Model Metadata file", false);
                #endregion

                if (_singleExport)
                {
                    // The literal "[None]", in any case, means no filter view; any other value is
                    // resolved by name through ViewSetFinder.
                    string viewfilter = TaskParameterUtilities.GetTaskParameterValue(t, "Filter View", "[None]");
                    ElementId viewFilterID = ElementId.InvalidElementId;
                    if (viewfilter.ToUpper() != "[NONE]")
                    {
                        ViewSetFinder vsf = new ViewSetFinder(_doc, _doc.Title, m =>
                        {
                            t.AddToLog(m, false);
                        });

                        //view specified:
                        ViewSet viewset = vsf.GetNamedViews(viewfilter);
                        if (null == viewset || viewset.Size == 0)
                            throw new System.ApplicationException("Unable to find the specified filter view: "+viewfilter);

                        // If the name resolves to several views, the last one enumerated becomes
                        // the filter view.
                        foreach (View v in viewset)
                        {
                            viewFilterID = v.Id;
                        }
                    }

                    #region Newer IFC Export
                    IFCExportOptions options = new IFCExportOptions();
                    // The configuration fills the options for the given view, and the filter view
                    // id is then set on the options again explicitly.
                    updateOptions.Invoke(config, new object[] { options, viewFilterID });
                   
                    ReflectionUtils.LogObject("IFC Config", config, 
                                                msg => log(msg, false)
                                                );

                    options.FilterViewId = viewFilterID;
                    string fileName = t.GetParameterValue("IFC Filename");
                    // Default name: Tower.rvt becomes Tower.ifc by changing the extension, while a
                    // title without .rvt, such as Tower, gets .ifc appended.
                    if (fileName == null)
                    {
                        fileName = _originalTitle;
                        if (fileName.ToUpper().EndsWith(".RVT"))
                        {
                            fileName = System.IO.Path.ChangeExtension(fileName, ".ifc");
                        }
                        else
                            fileName += ".ifc";
                    }

                    fileName = RevitUtils.ParseFileName(fileName, _doc, _originalTitle, true, t);

                    t.AddToLog("Beginning Export to: " + fileName, true);

                    log("Exporting to Folder: " + _targetFolder + " Name: " + fileName, true);
                    // Taken just before the export, so RetrieveFilesSince collects every file the
                    // export wrote into the folder.
                    DateTime runTime = DateTime.Now;
                    success = _doc.Export(_targetFolder, fileName, options);

                    if (success)
                    {
                        t.OutputFiles = TaskUtilities.RetrieveFilesSince(_targetFolder,  runTime);
                    }
                    t.AddToLog("Export Completed. Success: " + success.ToString(), true);

                    if (_makeXMLs)
                    {
                        // The XML path is the IFC path with its extension changed, e.g.
                        // ifcs\Tower.ifc gives ifcs\Tower.xml.
                        string filePath = Path.Combine(_targetFolder, fileName);
                        log("Making XML metadata file for view/model", true);
                        string name = Path.ChangeExtension(filePath, "xml");

                        // With a filter view the metadata describes that view and its sheets;
                        // without one it describes the whole document.
                        if (options.FilterViewId != ElementId.InvalidElementId)
                        {
                            View view = _doc.GetElement(options.FilterViewId) as View;
                            //single view export with possibly multiple sheets for the view:
                            AssociateXml.CreateViewSheetXML(new List<View>() { view }, _doc, name, _originalTitle, filePath);
                        }
                        else
                        {
                            AssociateXml.CreateDocumentXML(_doc, name, _originalTitle, filePath);
                        }

                        // Added to the outputs only when the file was actually written.
                        if (File.Exists(name))
                        {
                            t.OutputFiles.Add(name);
                        }
                    }
                    #endregion
                }
                else
                {
                    DateTime now = DateTime.Now;
                    // Per-view name pattern, defaulting to "[ViewName].ifc" and expanded for each
                    // view by ParseViewFileName.
                    string ifcName = t.GetParameterValue("IFC Filenames", "[ViewName].ifc");

                    IList<View3D> viewList = getViews(t);
                    if (viewList.Count == 0)
                        throw new System.ApplicationException("There were no valid views specified to export");

                    int cnt = 0;
                    int failCount = 0;
                    int successCount =0;
                    foreach (View3D view in viewList)
                    {
                        string filename = RevitUtils.ParseViewFileName(ifcName, view, _doc, _originalTitle, t);

                        //Update the start view for the current View3D to export:
                        ElementId startViewId = view.Id;

                        // New options for each view, so settings from one view's UpdateOptions
                        // call do not carry into the next.
                        IFCExportOptions options = new IFCExportOptions();
                        updateOptions.Invoke(config, new object[] { options, startViewId });

                        ReflectionUtils.LogObject("IFC Config", config,
                                                    msg => log(msg, false)
                                                    );

                        t.AddToLog("Exporting View3D ("+(cnt+1).ToString()+"/"+viewList.Count.ToString()+"): " + view.Name + " to " + filename, true);
                        options.FilterViewId = view.Id;

                        // A false result is counted and logged but does not stop the loop.
                        bool rs = _doc.Export(_targetFolder, filename, options);
                        if (rs)
                            successCount++;

                        if (rs == false)
                        {
                            t.AddToLog("--IFC ALT EXPORT: NOT SUCCESSFUL. CHECK JOURNAL FILE. ", true);
                            failCount++;
                        }

                        // write xml
                        if ( _makeXMLs )
                        {
                            string filePath = Path.Combine(_targetFolder, filename);
                            t.AddToLog("Making XML metadata file for view/model", true);
                            string name = Path.ChangeExtension(filePath, "xml");
                            
                            // have to create a list of one. this route calls the Sheets from View method, which
                            // will handle the scenario of only a view but that's fine.
                            AssociateXml.CreateViewSheetXML(new List<View>() { view }, _doc, name, _originalTitle, filePath);
                        }

                        cnt++;
                    }

                    // One successful view makes the run a success; a partial failure still records
                    // a user-error message, but success stays true, so the transaction can commit
                    // and the method returns true.
                    if (successCount > 0)
                    {
                        success = true;
                        if (failCount > 0)
                        {
                            t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.UserError;
                            t.ErrorMessage = failCount.ToString() + " views failed to export. "+successCount.ToString()+" were successful. See log.";
                            t.AddToLog(t.ErrorMessage, true);
                        }
                        else
                        {
                            t.AddToLog("Successfully exported all views.", true);
                        }
                    }
                    else
                    {
                        success = false;
                        t.ErrorMessage = "No IFC Files were exported!";
                        t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.UserError;
                    }

                    if (success)
                    {
                        // Collects everything written since the loop began, which includes the XML
                        // files; with "Ignore IFC Log File" set, files ending in .log are dropped.
                        List<string> outfiles = TaskUtilities.RetrieveFilesSince(_targetFolder, now);
                        if (t.GetParameterBool("Ignore IFC Log File", false))
                        {
                            outfiles.RemoveAll(f => f.ToUpper().EndsWith(".LOG"));
                        }
                        t.OutputFiles = outfiles;
                        t.AddToLog("Created " + t.OutputFiles.Count.ToString() + " IFC file(s) for Model: " + _originalTitle, true);
                    }


                }
                // Commits only with Live Model Update on and a successful export; clearing
                // transaction afterwards keeps the finally block from rolling back the committed
                // work.
                if (activateTransaction)
                {
                    if (success)
                    {
                        t.AddToLog("Completing transaction.", false);
                        transaction.Commit();
                        transaction = null;
                    }
                    else
                    {
                        string msg = "Not going to commit transaction, because the export failed.";
                        t.AddToLog(msg, true);
                        t.AddToLog(msg, true);
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                // Only Revit's ApplicationException is mapped to a user error here; the
                // System.ApplicationException thrown in this method for a missing exporter, view
                // or configuration lands in the general catch as a system error.
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.UserError;
                t.ErrorMessage = ex.Message;
            }
            catch (ClarityException ex)
            {
                // A ClarityException, such as the empty-configuration case in getMatchingConfig,
                // supplies its own error type and numeric code.
                t.ErrorMessage = ex.Message;
                t.ErrorType = ex.ErrorType;
                t.ErrorNumber = (int)ex.ClarityErrorCode;
            }
            catch (Exception ex)
            {
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.SystemError;
                t.ErrorMessage = ex.Message;
                // Failures raised inside reflected exporter calls arrive wrapped in
                // TargetInvocationException and are tagged with error number 501.
                if (ex is TargetInvocationException)
                    t.ErrorNumber = 501;
            }
            finally
            {
                // Rolls back whenever the transaction is still open: every path except a commit,
                // including a successful export without Live Model Update.
                if (null != transaction && transaction.HasStarted())
                    transaction.RollBack();
            }
            t.CreateActivity = success;
            t.ActivityMessage = _singleExport ? "Created an IFC for File: " + _originalTitle : "Created IFC File(s) for " + _originalTitle;
            return success;
        }

        /// <summary>
        /// Writes to the current task's log, or to the Revit journal when no task is set but a
        /// document is.
        /// </summary>
        private void log(string msg, bool visible = true)
        {
            if (_currentTask != null)
            {
                _currentTask.AddToLog(msg, visible);
            }
            else if (_doc != null)
                _doc.Application.WriteJournalComment(msg, false);
        }

        /// <summary>
        /// Chooses the lookup by the form of "Views To Export": a value containing "=" is an
        /// expression, one containing "*" is a wildcard over non-template View3D elements, and
        /// anything else is a view set or view name. "=" is tested first, so a value with both is
        /// treated as an expression; non-3D views from the expression and view-set routes are
        /// logged and skipped.
        /// </summary>
        private IList<View3D> getViews(Telsavia.PluginAPI.Task t)
        {
            List<View3D> views = new List<View3D>();
            string viewSpec = t.GetParameterValue("Views To Export");
            //all of the View3d and subclasses
            
            //viewset or namedview or col:
            if (viewSpec.Contains("="))
            {
                log("Retrieving views by expression...");
                IList<View> matchedViews = ViewSetFinder.GetViewsFromExpression(_doc, viewSpec, null);
                log("Retrieved " + matchedViews.Count.ToString() + " view results.");
                foreach (View v in matchedViews)
                {
                    if (v is View3D)
                        views.Add(v as View3D);
                    else
                        log(
                            "View " + v.ViewType.ToString() + " " + v.Name + " (Id: " + v.Id?.ToString() + ") is not a valid View3D for export. Skipping.", true);
                }
            }
            else if (viewSpec.Contains("*"))
            {
                log("Retrieving views by wildcard");
                FilteredElementCollector col = new FilteredElementCollector(_doc);
                col.OfClass(typeof(View3D));
                foreach (View3D v in RevitUtils.FilterByNameWithWildcard(col.ToElements(), new string[] { viewSpec }))
                {
                    if (v.IsTemplate == false)
                    {
                        views.Add(v);
                    }
                }
            }
            else
            {
                log("Looking up views by viewset or similar", false);
                ViewSetFinder vsf = new ViewSetFinder(_doc, _doc.Title, m =>
                {
                    log(m, true);
                });

                //returns View for some reason. Just not View3D
                IList<View> vs = vsf.GetSpecifiedViews(viewSpec, true).ToList();
                foreach (View v in vs)
                {
                    if (v is View3D)
                        views.Add(v as View3D);
                    else
                        log(
                            "View " + v.ViewType.ToString() + " " + v.Name + " (Id: " + v.Id?.ToString() + ") is not a valid View3D for export. Skipping.", true);
                }
            }
            return views;
        }

        /// <summary>
        /// Returns the first configuration whose name equals p ignoring case. Failing that, it
        /// returns the first whose name contains every space-separated word of p, ignoring case,
        /// after a leading "IFC" is removed. Example: "IFC 2x3 Coordination View" yields 2x3,
        /// Coordination and View, so "IFC2x3 Coordination View 2.0" matches; ties go to dictionary
        /// enumeration order.
        /// </summary>
        private object getMatchingConfig(string p, Dictionary<string, object> configs)
        {
            if (p == null)
                throw new ArgumentNullException("A null was specified for the Configuration Name?");

            if (configs == null || configs.Count == 0)
                throw new ClarityException("There were no IFC configurations found in the model?", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.OD, Telsavia.PluginAPI.Task.TargetErrorType.UserError);

            //First try to directly match from the user:
            foreach (var kvp in configs)
            {
                if (p.ToUpper() == kvp.Key.ToUpper())
                    return kvp.Value;
            }

            //now try to "fuzzy" match, ignoring punctuation and everything else:
            string[] favoredOrder = normalizedConfig(p);
            // An empty word list, from p being "" or just "IFC", leaves found true, so the first
            // configuration enumerated is returned.
            foreach (var kvp in configs)
            {
                bool found = true;
                foreach (string s in favoredOrder)
                {
                    if (!kvp.Key.ToUpper().Contains(s.ToUpper()))
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                    return kvp.Value;
            }

            throw new System.ApplicationException("The specified configuration name: " + p + " was not found in the model. Valid Configurations: " + string.Join(",", configs.Keys));
        }

        /// <summary>
        /// Only a leading "IFC" is removed and only spaces split the name, so other characters stay
        /// inside the words.
        /// </summary>
        private string[] normalizedConfig(string configName)
        {

            if (string.IsNullOrEmpty(configName))
                return Array.Empty<string>();
            // Remove common prefix
            string n = configName;
            if (n.StartsWith("IFC", StringComparison.OrdinalIgnoreCase))
            {
                n = n.Substring(3).TrimStart();
            }

            // Split on spaces
            var parts = n.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return parts;
        }

        /// <summary>
        /// Scans the external applications loaded in the Revit session and returns the assembly of
        /// the first one whose AssemblyTitle is "IFCExporterUI" or "Autodesk.IFC.Export.UI".
        /// </summary>
        private Assembly getIFCAsm()
        {

            UIDocument uidoc = new UIDocument(_doc);

            foreach (IExternalApplication app in uidoc.Application.LoadedApplications)
            {
                Assembly asm = app.GetType().Assembly;
                AssemblyTitleAttribute attr = asm.GetCustomAttribute(typeof(AssemblyTitleAttribute)) as AssemblyTitleAttribute;
                if (attr != null && attr.Title == "IFCExporterUI")
                    return asm;
                else if (attr != null && attr.Title == "Autodesk.IFC.Export.UI")
                    return asm;
            }

            throw new System.ApplicationException("The Alternate IFC Exporter UI is not installed on task server " + Environment.MachineName);
        }

        private Dictionary<string, object> getConfigurations(Assembly ifcAsm, Autodesk.Revit.DB.Document doc)
        {
            Dictionary<string, object> allConfigs = new Dictionary<string, object>();

            // The exporter's static TheDocument property is pointed at this model before the
            // configuration map is created and filled.
            Type mainApp = ifcAsm.GetType("BIM.IFC.Export.UI.IFCCommandOverrideApplication");
            PropertyInfo fi = mainApp.GetProperty("TheDocument", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            fi.SetValue(null, doc);


            Type configMapType = ifcAsm.GetType("BIM.IFC.Export.UI.IFCExportConfigurationsMap");
            object configMap = Activator.CreateInstance(configMapType);
            try
            {

                // Built-in and saved configurations are added in separate try blocks, so a failure
                // in one is logged and the other is still attempted.
                MethodInfo addBuiltIn = configMapType.GetMethod("AddBuiltInConfigurations", BindingFlags.Instance | BindingFlags.Public);
                addBuiltIn.Invoke(configMap, null);
            }
            catch(Exception ex)
            {
                log("There was an error adding the built-in configurations: " + ex.GetType().Name + ": " + ex.Message, true);
                _encounteredErrorsLoadingConfigs = true;
            }

            try
            {
                MethodInfo addSaved = configMapType.GetMethod("AddSavedConfigurations", BindingFlags.Instance | BindingFlags.Public);
                addSaved.Invoke(configMap, null);
            }
            catch (Exception ex)
            {
                log("There was an error adding the saved configurations: " + ex.GetType().Name + ": " + ex.Message, true);
                _encounteredErrorsLoadingConfigs = true;
            }

            PropertyInfo values = configMapType.GetProperty("Values", BindingFlags.Instance | BindingFlags.Public);
            System.Collections.IEnumerable cl = values.GetValue(configMap, null) as System.Collections.IEnumerable;
            // Each configuration is keyed by its Name property; Dictionary.Add throws if two
            // configurations share a name.
            foreach (var item in cl)
            {
                PropertyInfo piName = item.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
                string name = piName.GetValue(item).ToString();
                allConfigs.Add(name, item);
            }

            log("Found " + allConfigs.Count.ToString() + " IFC configurations available.", false);
            return allConfigs;
        }

        public void Initialize(Autodesk.Revit.DB.Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            // IFC files go into an "ifcs" subfolder of the artifact folder.
            _targetFolder = Path.Combine(artifactFolder, "ifcs");
        }

        public OpeningOptions GetOpenOptions(Telsavia.PluginAPI.Task t)
        {
            // With Live Model Update on, the model opens attached and marked as changed; otherwise
            // it opens detached.
            bool activateTransaction = t.GetParameterBool("Live Model Update", false);
            return new OpeningOptions()
            {
                ChangesTheModel = activateTransaction,
                DetachModel = !activateTransaction
            };
        }
    }
}
