using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Clarity.AcadTaskProcessor.Tests
{
    public class AcadAddInTests
    {
        // A typed command in the CAD program's stand-in: the add-in starts, its command reads the task file
        // answered at the prompt, the controller finds the PDF plug-in by the task's type and runs it; with no
        // CAD program on this machine the plug-in fails, and the controller writes that into the task output.
        [Fact]
        public void TypedCommandRunsTheTaskThroughTheControllerAndWritesItsOutcome()
        {
            string folder = Path.Combine(Path.GetTempPath(), "acadtask_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string taskFile = Path.Combine(folder, "taskInput.json");
            File.WriteAllText(taskFile, @"{ ""Id"": 7, ""TypeName"": ""AutoCADPDF"", ""Target"": ""Plan.dwg"", ""Server"": ""localhost"",
                ""Scope"": ""File"", ""Status"": ""InProgress"", ""TaskParameters"": [] }");
            string addIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Clarity.AcadTaskProcessor.dll");
            string currentDirectory = Environment.CurrentDirectory;
            try
            {
                Assert.Equal(0, AutoCADHost.Program.Main(new[] { addIn, "ClarityExportPDF", taskFile }));
            }
            finally
            {
                Environment.CurrentDirectory = currentDirectory;
            }

            var output = JObject.Parse(File.ReadAllText(Path.Combine(folder, "output", "taskOutput.json")));
            Assert.Equal(7, (int)output["Id"]);
            Assert.Equal("Error", (string)output["Status"]);
            Assert.Contains("was not installed on this task server", (string)output["ErrorMessage"]);
            Directory.Delete(folder, true);
        }

        // The script task from the plug-ins beside the add-in: the script runs on the input folder's drawings that
        // pass the input filter; with no CAD program on this machine the run stops before the first drawing.
        [Fact]
        public void ScriptTaskSendsTheFilteredInputDrawingsToTheCADProgram()
        {
            string folder = Path.Combine(Path.GetTempPath(), "acadscript_" + Guid.NewGuid().ToString("N"));
            string input = Directory.CreateDirectory(Path.Combine(folder, "in")).FullName;
            File.WriteAllText(Path.Combine(input, "A-101.dwg"), "");
            File.WriteAllText(Path.Combine(input, "notes.txt"), "");
            string script = Path.Combine(folder, "plot.scr");
            File.WriteAllText(script, "_.QSAVE\n");
            string taskFile = Path.Combine(folder, "taskInput.json");
            File.WriteAllText(taskFile, new JObject
            {
                ["Id"] = 8, ["TypeName"] = "AutoCADScript", ["Target"] = "Plan.dwg", ["Server"] = "localhost", ["Scope"] = "File", ["Status"] = "InProgress",
                ["TaskParameters"] = new JArray(
                    new JObject { ["Name"] = "Script Path", ["Value"] = script },
                    new JObject { ["Name"] = "Script Uses Input Files", ["Value"] = "Yes" },
                    new JObject { ["Name"] = "Input Folder", ["Value"] = input },
                    new JObject { ["Name"] = "Input File(s)", ["Value"] = "*.dwg" })
            }.ToString());
            string addIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Clarity.AcadTaskProcessor.dll");
            string currentDirectory = Environment.CurrentDirectory;
            TextWriter console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                Assert.Equal(0, AutoCADHost.Program.Main(new[] { addIn, "ClarityExportPDF", taskFile }));
            }
            finally
            {
                Console.SetOut(console);
                Environment.CurrentDirectory = currentDirectory;
            }

            Assert.Contains("Sending 1 files to be processed.", printed.ToString());
            var output = JObject.Parse(File.ReadAllText(Path.Combine(folder, "output", "taskOutput.json")));
            Assert.Equal("Error", (string)output["Status"]);
            Assert.Contains("No CAD program was found to run the script " + script, (string)output["ErrorMessage"]);
            Directory.Delete(folder, true);
        }
    }
}
