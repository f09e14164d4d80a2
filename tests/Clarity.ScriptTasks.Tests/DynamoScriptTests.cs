/*
 * Runs a Dynamo graph through the DynamoScript plug-in. The constructor writes the graph into a
 * fresh scripts folder and points the controller's static script folder there. Each test then
 * builds a task from JSON, hands it to the plug-in with a new metric project document, and checks
 * the files written and the task's error message. The first test checks how the graph's input
 * nodes become task parameters and how their values reach the graph. The second checks that a
 * value reaching the ErrorMessage node fails the task.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Clarity.DistributedTasks;
using Newtonsoft.Json;
using Telsavia.PluginAPI;
using Xunit;

namespace Clarity.ScriptTasks.Tests
{
    public class DynamoScriptTests : IDisposable
    {
        // Writes the "Note" input into the file of the "Note File" node; the "Error" input feeds the ErrorMessage node.
        private const string Script = @"{
  ""Name"": ""WriteNote"",
  ""Inputs"": [ { ""Id"": ""a0000000000000000000000000000001"", ""Value"": ""draft"" }, { ""Id"": ""b0000000000000000000000000000002"", ""Value"": """" },
                { ""Id"": ""d0000000000000000000000000000004"", ""Value"": """" } ],
  ""Nodes"": [
    { ""ConcreteType"": ""CoreNodeModels.Input.StringInput, CoreNodeModels"", ""Id"": ""a0000000000000000000000000000001"", ""InputValue"": ""draft"", ""Inputs"": [], ""Outputs"": [ { ""Id"": ""a1"" } ] },
    { ""ConcreteType"": ""CoreNodeModels.Input.Filename, CoreNodeModels"", ""Id"": ""b0000000000000000000000000000002"", ""InputValue"": """", ""Inputs"": [], ""Outputs"": [ { ""Id"": ""b1"" } ] },
    { ""ConcreteType"": ""Dynamo.Graph.Nodes.ZeroTouch.DSFunction, DynamoCore"", ""Id"": ""c0000000000000000000000000000003"", ""FunctionSignature"": ""DSCore.IO.FileSystem.WriteText@string,string"",
      ""Inputs"": [ { ""Id"": ""c1"" }, { ""Id"": ""c2"" } ], ""Outputs"": [ { ""Id"": ""c3"" } ] },
    { ""ConcreteType"": ""CoreNodeModels.Input.StringInput, CoreNodeModels"", ""Id"": ""d0000000000000000000000000000004"", ""InputValue"": """", ""Inputs"": [], ""Outputs"": [ { ""Id"": ""d1"" } ] },
    { ""ConcreteType"": ""CoreNodeModels.Watch, CoreNodeModels"", ""Id"": ""e0000000000000000000000000000005"", ""Inputs"": [ { ""Id"": ""e1"" } ], ""Outputs"": [ { ""Id"": ""e2"" } ] } ],
  ""Connectors"": [ { ""Start"": ""b1"", ""End"": ""c1"" }, { ""Start"": ""a1"", ""End"": ""c2"" }, { ""Start"": ""d1"", ""End"": ""e1"" } ],
  ""View"": { ""NodeViews"": [
    { ""Id"": ""a0000000000000000000000000000001"", ""Name"": ""Note"", ""IsSetAsInput"": true },
    { ""Id"": ""b0000000000000000000000000000002"", ""Name"": ""InputOutput: Note File"" },
    { ""Id"": ""c0000000000000000000000000000003"", ""Name"": ""Write Note"" },
    { ""Id"": ""d0000000000000000000000000000004"", ""Name"": ""Input: Error"" },
    { ""Id"": ""e0000000000000000000000000000005"", ""Name"": ""Clarity: ErrorMessage"" } ] }
}";

        /// <summary>
        /// Unique per test instance, so runs do not share scripts, notes, journals or artifacts.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "DynamoScriptTests." + Guid.NewGuid().ToString("N"));

        public DynamoScriptTests()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "scripts"));
            // The file name and the graph's Name are both WriteNote, which the tests address as
            // the type "Dynamo:WriteNote".
            File.WriteAllText(Path.Combine(_folder, "scripts", "WriteNote.dyn"), Script);
            // The task server's script folder (ScriptFolder of its configuration).
            typeof(DynamoScript).Assembly.GetType("Clarity.ScriptTasks.DynamoController")
                .GetField("_scriptFolder", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Path.Combine(_folder, "scripts"));
        }

        /// <summary>
        /// One recursive delete removes the script, the note, the journal and the artifacts folder.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        // A script of the script folder is a task whose parameters are the script's input nodes; run on a model,
        // the task's values reach those nodes, and the file the script writes becomes the task's output.
        [Fact]
        public void AScriptOfTheScriptFolderRunsWithTheTasksValues()
        {
            var plugin = new DynamoScript().GetPluginByType(new PlugIn("1"), "Dynamo:WriteNote");
            var config = new XmlDocument();
            config.LoadXml(plugin.Config);
            Assert.Equal(new[] { "Dynamo:WriteNote" }, plugin.Capabilities);
            // The test expects two fixed parameters first, then one per input node in the graph's
            // order, named from its node view with the "Input:" or "InputOutput:" prefix dropped;
            // the function and Watch nodes give no parameter.
            Assert.Equal(new[] { "Live Model Update", "Require Active View", "Note", "Note File", "Error" },
                config.SelectNodes("/TaskParameters/TaskParameter/@name").Cast<XmlNode>().Select(n => n.Value));

            var note = Path.Combine(_folder, "note.txt");
            var task = newTask(("Note", "Level 1 checked"), ("Note File", note));
            var processor = new DynamoScript();
            Assert.True(processor.CanProcessTask(task, null));
            Assert.True(run(processor, task), task.ErrorMessage);

            // The Note value reached WriteText's text input through a1→c2, and the Note File value
            // reached its path input through b1→c1; the file from the InputOutput node is the
            // task's only output.
            Assert.Equal("Level 1 checked", File.ReadAllText(note));
            Assert.Equal(new[] { note }, task.OutputFiles);
        }

        // A value on the script's ErrorMessage node fails the task with that message.
        [Fact]
        public void TheScriptsErrorMessageFailsTheTask()
        {
            // No Note is given here; the Error value travels d1→e1 into the Watch node named
            // "Clarity: ErrorMessage", and the test expects it to become the task's exact
            // ErrorMessage.
            var task = newTask(("Note File", Path.Combine(_folder, "note.txt")), ("Error", "No levels to check"));

            Assert.False(run(new DynamoScript(), task));
            Assert.Equal("No levels to check", task.ErrorMessage);
        }

        /// <summary>
        /// Each run gets a new session with its journal in the test folder and a new empty metric
        /// project, so the tests share no model state; Initialize comes before Execute, as the
        /// controller calls them.
        /// </summary>
        private bool run(DynamoScript processor, Telsavia.PluginAPI.Task task)
        {
            var app = new Application(Path.Combine(_folder, "journal.txt"));
            processor.Initialize(app.NewProjectDocument(UnitSystem.Metric), Path.Combine(_folder, "artifacts"), null);
            return processor.Execute(task);
        }

        private static Telsavia.PluginAPI.Task newTask(params (string name, string value)[] parameters)
        {
            // JsonConvert.ToString quotes and escapes each value, so paths with backslashes stay
            // valid JSON; names are inserted as written.
            var values = parameters.Select(p => $"{{ \"Name\": \"{p.name}\", \"Value\": {JsonConvert.ToString(p.value)} }}");
            return new Telsavia.PluginAPI.Task(TaskSerializer.DeSerialize(@"{ ""Id"": 9, ""TypeName"": ""Dynamo:WriteNote"", ""Scope"": ""File"",
                ""TaskParameters"": [ " + string.Join(", ", values) + " ] }"));
        }
    }
}
