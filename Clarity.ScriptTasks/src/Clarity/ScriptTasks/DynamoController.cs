using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Clarity.DistributedTasks;
using Clarity.TaskPlugInUtility;
using Dynamo.Applications.Models;
using Dynamo.Graph.Nodes;
using Telsavia.PluginAPI;

namespace Clarity.ScriptTasks
{
    /// <summary>
    /// Runs Dynamo scripts (.dyn) in the modeller for the Dynamo tasks. The scripts of the task server's script
    /// folder become tasks ("Dynamo:name") whose parameters are the scripts' input nodes; a run hands the task's
    /// values to those nodes, runs the script on Dynamo's scheduler in this (the modeller's) thread, and collects
    /// the script's error message and output files.
    /// </summary>
    internal class DynamoController
    {
        private const string TASK_PREFIX = "Dynamo:";
        private static string _scriptFolder;    // this process has 1 script location, from the task server's configuration

        private readonly Application _app;
        private readonly Document _doc;
        private readonly string _artifactFolder;
        private DynamoClarityScheduler _scheduler;
        private RevitDynamoModel _model;
        private Telsavia.PluginAPI.Task _task;
        private bool _completed;

        public static string ScriptFolder { get { return _scriptFolder; } }

        internal DynamoController(Application app, Document doc, string artifactFolder)
        {
            _app = app;
            _doc = doc;
            _artifactFolder = artifactFolder;
        }

        /// <summary>
        /// Starts Dynamo with a scheduler that runs its work when this controller asks (in the modeller's thread).
        /// </summary>
        internal RevitDynamoModel Initialize()
        {
            _scheduler = new DynamoClarityScheduler(new UIApplication(_app));
            _model = RevitDynamoModel.Start(new RevitDynamoModel.RevitStartConfiguration { SchedulerThread = _scheduler });
            _model.EvaluationCompleted += ws => _completed = true;
            return _model;
        }

        /// <summary>
        /// Runs the script with the task's values on its input nodes (parameters named as the nodes). Nodes in
        /// error fail the run; the script's error message (its ErrorMessage node) is handed back, and the files of
        /// its output nodes (and new files under its output folder node) become the task's output files.
        /// </summary>
        internal void Run(RevitDynamoModel model, string scriptPath, Telsavia.PluginAPI.Task t, out IList<string> warnings, out string errorMsg)
        {
            _task = t;
            DateTime runStart = DateTime.Now;
            IDynamoScriptConfig config = GetScriptConfig(scriptPath, this, m => log(m, false));
            config.Read();

            log("Running Dynamo script " + Path.GetFileName(scriptPath) + " on " + _doc.Title);
            model.OpenFileFromPath(scriptPath);
            var nodes = model.CurrentWorkspace.Nodes;
            foreach (var input in config.InputNodes)
            {
                NodeModel node = findNode(nodes, input);
                string name = node?.Name.Split(':').Last().Trim();
                if (node == null || !t.HasParameter(name))
                    continue;
                string value = t.GetParameterValue(name);
                if (value.Contains("["))
                    value = TaskUtilities.ParseFolder(value, t, _artifactFolder);
                node.InputValue = value;
                log("Input " + name + ": " + value, false);
            }

            _completed = false;
            model.Run();
            _scheduler.ProcessAll();
            if (!_completed)
                throw new ApplicationException("Dynamo did not complete the run of " + scriptPath);

            warnings = nodes.Where(n => n.State == ElementState.Warning).Select(n => n.Name + ": " + n.ToolTipText).ToList();
            var errors = nodes.Where(n => n.State == ElementState.Error).Select(n => n.Name + ": " + n.ToolTipText).ToList();
            if (errors.Count > 0)
                throw new ApplicationException("Dynamo errors: " + string.Join("; ", errors));

            foreach (var watch in config.WatchNodes)
                log("Watch " + findNode(nodes, watch)?.Name + ": " + findNode(nodes, watch)?.CachedValue, false);
            errorMsg = config.ErrorNode == null ? null : findNode(nodes, config.ErrorNode)?.CachedValue as string;

            foreach (var output in config.OutputFileNodes)
            {
                object value = findNode(nodes, output)?.CachedValue;
                var files = value is string || !(value is IEnumerable) ? new[] { value } : ((IEnumerable)value).Cast<object>();
                foreach (string file in files.OfType<string>().Where(File.Exists))
                    t.OutputFiles.Add(file);
            }
            if (config.OutputFolderRootNode != null && findNode(nodes, config.OutputFolderRootNode)?.CachedValue is string folder && Directory.Exists(folder))
            {
                t.OutputFolderRoot = folder;
                foreach (string file in TaskUtilities.RetrieveFilesSince(folder, runStart).Where(f => !t.OutputFiles.Contains(f)))
                    t.OutputFiles.Add(file);
            }
            log("There are " + t.OutputFiles.Count + " output files.");
        }

        /// <summary>
        /// Shuts Dynamo down and lets go of the Office interop that scripts may have started. Safe to call twice.
        /// </summary>
        internal void Cleanup()
        {
            if (_model == null)
                return;
            _model.ShutDown();
            _model = null;
            new DSOfficeCleanup().Cleanup(log);
        }

        internal static bool IsScriptLocationConfigured()
        {
            return !string.IsNullOrEmpty(lookupScriptFolder());
        }

        /// <summary>
        /// The name of the script of the script folder that a "Dynamo:name" task type names (type names are cut
        /// at 250 characters, so the file names are compared cut the same way); empty when there is none.
        /// </summary>
        internal static string GetScriptNameIfExists(string taskType)
        {
            string typeName = taskType.Length < 250 ? taskType : taskType.Substring(0, 250);
            foreach (string scriptFile in GetScriptFiles())
            {
                string fileName = Path.GetFileNameWithoutExtension(scriptFile);
                string fileTypeName = TASK_PREFIX + fileName;
                if (fileTypeName.Length > 250)
                    fileTypeName = fileTypeName.Substring(0, 250);
                if (string.Compare(fileTypeName, typeName, true) == 0)
                    return fileName;
            }
            return String.Empty;
        }

        internal static IList<string> GetScriptFiles()
        {
            string scriptFolder = lookupScriptFolder();
            if (string.IsNullOrEmpty(scriptFolder) || !Directory.Exists(scriptFolder))
                return new string[] { };
            return Directory.GetFiles(scriptFolder, "*.dyn");
        }

        /// <summary>
        /// Makes the plug-in of one script: its task type, and its configuration read from the script's nodes.
        /// </summary>
        static internal void PopulatePluginScript(PlugIn plugin, string scriptName)
        {
            string scriptPath = Path.Combine(lookupScriptFolder(), scriptName + ".dyn");
            string config = "";
            string desc = "The configuration of the Dynamo script: " + scriptName;
            string helpLink = "Admin___Coordinators_Guide/Task_Automation/Scripting_Tasks/Dynamo_Task_Reference.htm";
            try
            {
                IDynamoScriptConfig sc = GetScriptConfig(scriptPath, null, null);
                config = sc.Read();
                if (!string.IsNullOrEmpty(sc.GetHelpURL()))
                    helpLink = sc.GetHelpURL();
            }
            catch (Exception e)
            {
                desc = "ERROR attempting to configure script on " + Environment.MachineName + ": " + e.GetType().Name + ": " + e.Message;
            }

            string taskName = TASK_PREFIX + scriptName;
            if (taskName.Length > 250) taskName = taskName.Substring(0, 250);
            plugin.Set(new string[] { taskName }, config, "FILE,PROJECT", desc, helpLink, true, "",
                "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>",
                "REVIT, HYBRID", "Custom", "", true, "RVT");
        }

        /// <summary>
        /// The configuration reader of a script: the XML one for Dynamo 1.x scripts, else the JSON one.
        /// </summary>
        internal static IDynamoScriptConfig GetScriptConfig(string scriptPath, DynamoController c, Action<string> logFunc)
        {
            if (File.ReadAllText(scriptPath).TrimStart().StartsWith("<"))
                return new DynamoScriptConfigurator(scriptPath);
            return new DynamoScriptConfigJson(scriptPath, c, logFunc);
        }

        private static NodeModel findNode(IList<NodeModel> nodes, DynamoConfigNode configNode)
        {
            return Guid.TryParse(configNode.Id, out Guid id) ? nodes.FirstOrDefault(n => n.GUID == id) : null;
        }

        private void log(string msg, bool toHost = true)
        {
            _app.WriteJournalComment(msg, false);
            if (toHost && _task != null)
                _task.AddToLog(msg);
        }

        static private string lookupScriptFolder()
        {
            if (string.IsNullOrEmpty(_scriptFolder))
            {
                // have to get it from the configuration of the server
                TaskConfiguration config = TaskConfiguration.Read();
                if (config != null)
                    _scriptFolder = config.ScriptFolder;
            }
            return _scriptFolder;
        }
    }
}
