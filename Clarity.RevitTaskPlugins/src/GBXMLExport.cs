/*
 * Exports the loaded Revit model's energy analysis model to a gbXML file as a task plugin.
 * GetPlugInOptions registers capabilities, configuration and a Worksets parameter, and
 * CanProcessTask claims GBXML tasks unless demo mode is on. Initialize must run before Execute,
 * which checks that the document has an energy model and reads options and a filename from task
 * parameters. Execute then exports into a gbxml subfolder and reports new files, errors and an
 * activity on the task. The export runs inside a transaction that is never committed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;

using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// The fields are set by Initialize and by Execute, and hold state for one document at a time.
    /// </summary>
    public class GBXMLExport : ITaskProcessor, Telsavia.RevitPluginAPI.IRevitPlugin
    {
        private Document _doc;
        private string _originalTitle;
        /// <summary>
        /// This is artifactFolder plus a gbxml subfolder; Execute creates it if it is missing.
        /// </summary>
        private string _targetFolder;

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // The configuration passed here is null when the embedded XML resource cannot be read,
            // because GetConfiguration swallows the failure.
            plugIn.Set(this.GetCapabilities(), this.GetConfiguration(), GetSupportedScopes()
                , "Create a GBXML File from the Revit model", GetHelpURL(), true, "", 
"<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>", "CLOUD, REVIT, HYBRID", "Print/Export", "", false, "RVT");
        }


        public string GetHelpURL()
        {
            return @"index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FGBXML.htm";
        }


        public string[] GetCapabilities()
        {
            string[] capabilities = { "GBXML" };
            return capabilities;
        }

        public string GetSupportedScopes()
        {
            return TaskSupportedScopes.File.ToString();
        }

        public string GetConfiguration()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // The resource name is the default namespace plus the file name. If it does not
                // match, GetManifestResourceStream gives null, the StreamReader constructor
                // throws, and the catch below turns that into null.
                var resourceName = "Telsavia.RevitTaskPlugins.GBXMLExport-Config.xml";

                string result = null;
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                using (StreamReader reader = new StreamReader(stream))
                {
                    result = reader.ReadToEnd();
                }
                return result; ;
            }
            catch
            {
                // Any read failure yields null instead of an exception.
                return null;
            }
        }

        public bool CanProcess(string taskType)
        {
            // The comparison uses ToUpper, so "gbxml" and "GbXml" both match. A null taskType
            // throws.
            if (taskType.ToUpper() == "GBXML")
                return true;

            return false;
        }


        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // Check for demo mode
            string demoMode = System.Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);

            // Only the exact value "1" enables demo mode, and the task is then refused whatever
            // its type.
            if (!string.IsNullOrEmpty(demoMode) && demoMode == "1")
            {
                log("Unable to claim process the " + t.TypeName + " export task! We are running in demo mode!");
                return false;
            }

            return CanProcess(t.TypeName);
        }

        public bool Execute(Task t)
        {
            //Verify a Revit model is loaded
            if (_doc == null)
                throw new System.Exception("The plugin has not been initialized with a document!");

            // These are declared outside the try so that finally and the activity code after it
            // can use them.
            Transaction transaction = null;
            bool exportedDocuments = false;

            try
            {                
                // Determine if a gbXML can even be exported...
                EnergyDataSettings enModel = EnergyDataSettings.GetFromDocument(_doc);

                // There are two early exits: no energy settings at all, or an energy model that is
                // switched off. Both return false as a USER_ISSUE before any transaction starts,
                // and they skip the activity fields set at the end.
                if (enModel != null)
                {
                    if (!enModel.EnergyModel)
                    {
                        t.ErrorMessage = "Warning: There is not an energy model in the document: " + _doc.Title + " to export.";
                        log(t.ErrorMessage);
                        t.ErrorType = Task.TargetErrorType.USER_ISSUE;
                        return false;
                    }
                }
                else
                {
                    t.ErrorMessage = "Warning: There is no energy data in the document: ." + _doc.Title + " to export.";
                    log(t.ErrorMessage);
                    t.ErrorType = Task.TargetErrorType.USER_ISSUE;
                    return false;
                }

                // The transaction is never committed. The finally block rolls it back, so document
                // changes made during the export are discarded.
                transaction = new Transaction(_doc, "GBXML Task");
                transaction.Start();

                //Get a wrapped title in case a central file
                _originalTitle = System.IO.Path.GetFileName(t.OriginalPath);

                GBXMLExportOptions gbXMLoptions = new GBXMLExportOptions();

                // The default is "SpatialElement". Parsing ignores case, so "spatialelement" is
                // accepted. An unparsable value is logged to both the journal and the task, and
                // the option keeps its default.
                string energyModelType = t.GetParameterValue("Energy Model Type", "SpatialElement");
                bool exportAnalyticalSystems = t.GetParameterBool("Export Analytical Systems", false);

                ExportEnergyModelType eType;
                if (Enum.TryParse<ExportEnergyModelType>(energyModelType, true, out eType))
                {
                    gbXMLoptions.ExportEnergyModelType = eType;
                }
                else
                {
                    log("NOTE: The specified Model type does not match an expected value? " + energyModelType);
                    t.AddToLog("NOTE: The specified Model type does not match an expected value? " + energyModelType, true);
                }

                gbXMLoptions.ExportAnalyticalSystems = exportAnalyticalSystems;
               
                log("FYI: Encoding setting for GBXML: " + gbXMLoptions.Encoding);
               
                // Get the naming conventions
                string gbxmlName = getTaskParameterValue(t, "GBXML Filename");

                // With no "GBXML Filename" parameter, the name comes from the original path:
                // "Tower.rvt" becomes "Tower.gbxml", and "Tower.nwc" becomes "Tower.nwc.gbxml". A
                // parameter that is present but blank gives an empty string, not this fallback.
                if (gbxmlName == null)
                {
                    gbxmlName = System.IO.Path.GetFileName(t.OriginalPath);
                    //change extension to gbXML
                    if (gbxmlName.ToUpper().EndsWith(".RVT"))
                        gbxmlName = System.IO.Path.ChangeExtension(gbxmlName, ".gbxml");
                    else
                        gbxmlName += ".gbxml";
                }
                // The name is lowercased before RevitUtils.ParseFileName, so that call receives
                // the whole name, including any tokens it handles, in lowercase.
                gbxmlName = gbxmlName.ToLower();
               
                gbxmlName = RevitUtils.ParseFileName(gbxmlName, _doc, _originalTitle, true, t);
               
                log("Exporting to Folder: " + _targetFolder + " Name: " + gbxmlName);
               
                // Create directory if it does not exist.
                System.IO.Directory.CreateDirectory(_targetFolder);
                
                // This timestamp is taken just before the export and passed with the folder to
                // RetrieveFilesSince to collect the output files.
                DateTime start = DateTime.Now;

                // ACTUAL EXPORT DONE HERE
                exportedDocuments = _doc.Export(_targetFolder, gbxmlName, gbXMLoptions);

                // OutputFiles is set only when the export reports success.
                if (exportedDocuments)
                {
                    // Get output files, for ingest
                    t.OutputFiles = Clarity.TaskPlugInUtility.TaskUtilities.RetrieveFilesSince(_targetFolder, start);
                }

            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                // Revit API exceptions are classed as user issues and all others as system issues.
                // Neither is rethrown, so Execute returns false with the message on the task.
                t.ErrorType = Task.TargetErrorType.USER_ISSUE;
                t.ErrorMessage = ex.Message;
            }
            catch (Exception e)
            {
                t.ErrorType = Task.TargetErrorType.SYSTEM_ISSUE;
                t.ErrorMessage = e.Message;
            }
            finally
            {
                // Just to play it safe with any exceptions
                if (transaction != null && transaction.HasStarted())
                    transaction.RollBack();
            }
           
            // This runs after success, after a failed export, or after a caught exception, but not
            // after the early returns. An activity is requested only when the export succeeded.
            t.CreateActivity = exportedDocuments;
            t.ActivityMessage = "Created a GBXML for File: " + System.IO.Path.GetFileName(t.OriginalPath);
            t.ActivityURL = "{Base}/RevitFile/More/{Project}/{ModelPath}";

            return exportedDocuments;
        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            // Initialize only stores state. The folder is created later, in Execute.
            _targetFolder = System.IO.Path.Combine(artifactFolder, "gbxml");
        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        private void log(string msg)
        {
            // Journal entries carry the "CLARITY:GBXML:" prefix. Before Initialize, _doc is null
            // and nothing is written.
            _doc?.Application.WriteJournalComment("CLARITY:GBXML:" + msg, false);
        }

        private string getTaskParameterValue(Task t, string paramName)
        {
            // Takes the first parameter with an exact, case-sensitive name match and returns its
            // trimmed value, or null when no parameter matches.
            TaskParameter param = t.TaskParameters.Where(tp => tp.Name == paramName).FirstOrDefault();
            if (param == null)
                return null;
            else
                return param.Value.Trim();
        }
    }
}
