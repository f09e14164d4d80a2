/*
 * Runs the modeller's macro and pyRevit plug-ins on a small Tower model that the test writes
 * itself. Each test builds its task from JSON with a random _id. That id also names the macro
 * module and the temporary files the macro exchanges with the plug-in. run() writes the model,
 * opens and activates it in a new session, initializes the plug-in with it and executes the task.
 * The macro test compiles a module into the machine-wide macros folder and removes it afterwards;
 * the pyRevit test checks the error text of a script that raises.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Clarity.DistributedTasks;
using Newtonsoft.Json;
using Telsavia.PluginAPI;
using Xunit;

namespace Clarity.ScriptTasks.Tests
{
    // The modeller's own script tasks: its macros and pyRevit scripts, each run on a model of the test's own as the
    // controller hands the plug-in its task.
    public class ModellerScriptTests : IDisposable
    {
        private const string Model = @"<Model version=""2026"" workshared=""false"" central="""" saves=""1"">
  <Element id=""200"" class=""Wall"" name=""Curtain Wall"" category=""Walls"" />
  <Element id=""201"" class=""Wall"" name=""Basic Wall"" category=""Walls"" />
  <Element id=""300"" class=""Floor"" name=""Slab"" category=""Floors"" />
  <Element id=""400"" class=""Room"" name=""Office"" category=""Rooms"" />
  <Element id=""401"" class=""Room"" name=""Kitchen"" category=""Rooms"" />
</Model>";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ModellerScriptTests." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One value per test instance serves as the task Id, the module name suffix and part of
        /// the temporary file names, so runs do not collide on those names.
        /// </summary>
        private readonly int _id = new Random().Next(100000, 999999);

        public void Dispose()
        {
            Directory.Delete(_folder, true);
            // The Task<id>Output folder in the system temp folder may be left by a run; it is
            // removed only when present, since Directory.Delete throws on a missing folder.
            var output = Path.Combine(Path.GetTempPath(), "Task" + _id + "Output");
            if (Directory.Exists(output))
            {
                Directory.Delete(output, true);
            }
        }

        // A macro task names a module of the modeller's application macros (<program data>/Autodesk/Revit/Macros/
        // <version>/Revit/AppHookup) and a macro of it; the macro runs in the session, reads the active model, and the
        // files it lists become the task's output.
        [Fact]
        public void AMacroOfTheModellersMacroModulesReadsTheActiveModelAndHandsOnItsOutput()
        {
            var module = "ClarityTests" + _id;
            // The module lives in the machine-wide macros folder for version 2026, outside the
            // test folder, so the finally block has to remove it.
            var addin = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Macros", "2026", "Revit", "AppHookup", module, "Addin")).FullName;
            try
            {
                // Compiles against System.Core for LINQ and the modeller API assembly the tests
                // reference, and writes module.dll into the module's Addin folder.
                var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                    new CompilerParameters(new[] { "System.Core.dll", typeof(Application).Assembly.Location }, Path.Combine(addin, module + ".dll")), @"
using System; using System.IO; using System.Linq; using Autodesk.Revit.DB;
namespace " + module + @" {
  public class ThisApplication : Autodesk.Revit.UI.Macros.ApplicationEntryPoint {
    public void ListRooms() {
      var id = Environment.GetEnvironmentVariable(""CLARITY_TASK_ID"");
      var doc = ActiveUIDocument.Document;
      var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).Select(e => e.Name).OrderBy(n => n);
      var report = Path.Combine(Path.GetTempPath(), ""MacroReport"" + id + "".txt"");
      File.WriteAllText(report, doc.Title + "": "" + string.Join("", "", rooms));
      File.WriteAllText(Path.Combine(Path.GetTempPath(), ""OutputFiles"" + id + "".txt""), report);
    }
  }
}");
                // The compiler errors are put into the assertion message, so a broken macro source
                // shows why it failed.
                Assert.False(compiled.Errors.HasErrors, string.Join("\n", compiled.Errors.Cast<CompilerError>()));
                // The type names the module and then the macro, separated by colons.
                var task = newTask("MACRO:" + module + ":ListRooms");
                var macro = new RevitMacro();

                Assert.True(macro.CanProcessTask(task, null));
                Assert.True(run(macro, task), task.ErrorMessage);

                var report = Assert.Single(task.OutputFiles);
                // The macro wrote the document title and its rooms sorted by name: title "Tower"
                // from Tower.rvt, and rooms Office and Kitchen ordered to give "Tower: Kitchen,
                // Office".
                Assert.Equal("Tower: Kitchen, Office", File.ReadAllText(report));
                File.Delete(report);
                // Both files sit in the system temp folder under the id the macro read from
                // CLARITY_TASK_ID; deleting them by _id expects that variable to carry the task's
                // Id.
                File.Delete(Path.Combine(Path.GetTempPath(), "OutputFiles" + _id + ".txt"));
            }
            finally
            {
                // Deletes the module folder, which is the Addin folder's parent, together with the
                // compiled dll.
                Directory.Delete(Path.GetDirectoryName(addin), true);
            }
        }

        // A script that raises fails its task with the code's own error, which carries the script's.
        [Fact]
        public void APyRevitScriptThatRaisesFailsItsTask()
        {
            // script() adds the clr header before the raise, so the failure comes from the raise
            // itself.
            var task = newTask("PyRevitScript", ("Script Path", script("Check.py", "raise ValueError('the model has no rooms')\n")));

            Assert.False(run(new PyRevitScriptTask(), task));

            // The plug-in's own prefix comes first, and the Python exception's type and text
            // follow later in the same message.
            Assert.StartsWith("Script Execution Did Not Succeed: Failed Message: ", task.ErrorMessage);
            Assert.Contains("ValueError: the model has no rooms", task.ErrorMessage);
        }

        private string script(string name, string source)
        {
            // CreateDirectory returns the folder when it already exists, so several scripts can
            // share it.
            var file = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "scripts")).FullName, name);
            File.WriteAllText(file, "import clr\nclr.AddReference('RevitAPI')\nfrom Autodesk.Revit.DB import FilteredElementCollector\n" + source);
            return file;
        }

        private bool run(ITaskProcessor processor, Telsavia.PluginAPI.Task task)
        {
            // The model is written again on every run, so each task starts from the same content.
            var model = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "models")).FullName, "Tower.rvt");
            File.WriteAllText(model, Model);
            // OpenAndActivateDocument makes the model the active document, which the macro reads
            // through ActiveUIDocument.
            var app = new Application(Path.Combine(_folder, "journal.txt"));
            ((Telsavia.RevitPluginAPI.IRevitPlugin)processor).Initialize(new UIApplication(app).OpenAndActivateDocument(model).Document,
                Path.Combine(_folder, "artifacts"), null);
            return processor.Execute(task);
        }

        private Telsavia.PluginAPI.Task newTask(string type, params (string name, string value)[] parameters)
        {
            // JsonConvert.ToString quotes and escapes the values; the Id is _id, the value the
            // macro test expects back through CLARITY_TASK_ID.
            var values = parameters.Select(p => $"{{ \"Name\": \"{p.name}\", \"Value\": {JsonConvert.ToString(p.value)} }}");
            return new Telsavia.PluginAPI.Task(TaskSerializer.DeSerialize($@"{{ ""Id"": {_id}, ""TypeName"": ""{type}"", ""Scope"": ""File"",
                ""TaskParameters"": [ {string.Join(", ", values)} ] }}"));
        }
    }
}
