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
    }
}
