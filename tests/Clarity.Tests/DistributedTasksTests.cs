/*
 * Tests the distributed-task model: serializing a task read from server JSON, the identity form
 * that leaves some parameters out, error paths, filtering offered tasks by project-system version,
 * schedule and maintenance windows, turning plug-in parameter XML into a cloud configuration, and
 * per-user settings files. WebTaskJson is the shared sample task, and offered() rebuilds the
 * shared task list on each call because the filter replaces its list through ref. The
 * user-settings tests work on static configuration state, so each one first points that state at a
 * fresh file with SetUserFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clarity.DistributedTasks;
using Newtonsoft.Json.Linq;
using Xunit;
using Task = Clarity.DistributedTasks.Task;
using TaskHelper = Clarity.DistributedTasks.ClarityCloud.Models.TaskHelper;

namespace Clarity.Tests
{
    public class DistributedTasksTests
    {
        /// <summary>
        /// Holds the external project id only as a parameter, alongside a database parameter that
        /// the identity form drops.
        /// </summary>
        private const string WebTaskJson = @"{
  ""Id"": 42, ""TypeName"": ""RevitFileTask"", ""Target"": ""Tower.rvt"", ""TargetType"": ""FILE"", ""ProjectSystem"": ""2024"",
  ""Scope"": ""File"", ""Status"": ""InProgress"", ""OutputFiles"": [""a.pdf""],
  ""TaskParameters"": [
    { ""Name"": ""Clarity.ExternalProjectId"", ""Value"": ""P-7"" },
    { ""Name"": ""Clarity.ProjectExternalId"", ""Value"": ""C-1"" },
    { ""Name"": ""Clarity.Database"", ""Value"": ""db"" },
    { ""Name"": ""SubTask.Name"", ""Value"": ""Sheets"" } ] }";

        // A task read from the server's JSON keeps its facts, takes its external project id from the
        // parameters when the field is empty, and comes back unchanged after serializing again.
        [Fact]
        public void TaskSerializerRoundTripsAServerTask()
        {
            var task = TaskSerializer.DeSerialize(WebTaskJson);
            Assert.Equal(TaskManagerConsts.TaskStatusEnum.InProgress, task.Status);
            Assert.Equal(TaskManagerConsts.TaskScopeEnum.File, task.Scope);
            Assert.Equal("P-7", task.ExternalProjectId);
            // ClarityProjectId likewise comes from the Clarity.ProjectExternalId parameter.
            Assert.Equal("C-1", task.ClarityProjectId);
            // ToString joins the id, type name and status, then appends the SubTask.Name
            // parameter.
            Assert.Equal("Task: 42: RevitFileTask: InProgress- SubTask : Sheets", task.ToString());

            task.Status = TaskManagerConsts.TaskStatusEnum.Completed;
            task.OutputFiles.Add("b.pdf");
            // On the round trip, the changed status and the added output file must survive, and
            // the parameters must return in the same order with the same values.
            var again = TaskSerializer.DeSerialize(TaskSerializer.Serialize(task));

            Assert.Equal(42, again.Id);
            Assert.Equal(TaskManagerConsts.TaskStatusEnum.Completed, again.Status);
            Assert.Equal(new[] { "a.pdf", "b.pdf" }, again.OutputFiles);
            Assert.Equal(task.Parameters.Select(p => p.Name + "=" + p.Value), again.Parameters.Select(p => p.Name + "=" + p.Value));
        }

        // The identity form leaves out the parameters that don't tell tasks apart.
        [Fact]
        public void StaticIdentityLeavesOutIgnoredParameters()
        {
            var identity = JObject.Parse(TaskSerializer.SerializeStaticIdentityTask(TaskSerializer.DeSerialize(WebTaskJson)));
            var names = identity["Parameters"].Select(p => (string)p["Name"]).ToList();
            // Of the four parameters only Clarity.Database is missing, and the other three keep
            // their order.
            Assert.Equal(new[] { "Clarity.ExternalProjectId", "Clarity.ProjectExternalId", "SubTask.Name" }, names);
        }

        [Fact]
        public void TaskErrorPathsThrow()
        {
            var task = TaskSerializer.DeSerialize(WebTaskJson);
            // The hub-name lookup throws InvalidOperationException for this task.
            Assert.Throws<InvalidOperationException>(() => task.GetBIM360HubName());
            // An empty post-action parameter string throws ApplicationException.
            Assert.Throws<ApplicationException>(() => TaskPostAction.GetParameters(""));
            // A path to a file that doesn't exist is rejected at once with FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => FileUploadInfo.CreateFromFile("k", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip")));
            // A refused request is reported as no tasks, without retrying or reaching the server
            Assert.Null(new TaskApi("central.invalid", false).CreateTask(""));
        }

        /// <summary>
        /// Ids 1 to 5 pair a version with a target: 1 matches 2024, 2 and 3 are older (FILE and
        /// REVITSERVER), 4 is server-scoped, and 5 is newer.
        /// </summary>
        private static List<TaskFiltering.ProjectSystemTask> offered() => new List<TaskFiltering.ProjectSystemTask>
        {
            new TaskFiltering.ProjectSystemTask(1, "File", "2024", "FILE", "Export"),
            new TaskFiltering.ProjectSystemTask(2, "File", "2022", "FILE", "Export"),
            new TaskFiltering.ProjectSystemTask(3, "File", "2022", "REVITSERVER", "Export"),
            new TaskFiltering.ProjectSystemTask(4, "Server", "2020", "", "Cleanup"),
            new TaskFiltering.ProjectSystemTask(5, "File", "2025", "FILE", "Export"),
        };

        // A Revit task server keeps its own version and server-wide tasks; with upgrades on, also older
        // file tasks (not Revit Server ones); newer versions never.
        [Theory]
        [InlineData(false, new[] { 1, 4 })]
        [InlineData(true, new[] { 1, 2, 4 })]
        public void RevitServerFiltersByVersion(bool upgrades, int[] kept)
        {
            var tasks = offered();
            // The list is passed by ref and replaced with the kept subset; for 2024 without
            // upgrades, 1 (same version) and 4 (server-wide) stay, while 2 and 3 (older) and 5
            // (newer) go.
            var rc = TaskFiltering.FilterByProjectSystemVersion("2024", TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer, upgrades, ref tasks);
            Assert.Equal(TaskFiltering.TaskFilterProjectSystemValidity.Valid, rc);
            Assert.Equal(kept, tasks.Select(t => t.Id));
        }

        [Fact]
        public void WindowsServerLeavesTasksUnfiltered()
        {
            var tasks = offered();
            // A ClarityWindowsTaskServer gets Invalid back, and the list keeps all five tasks.
            Assert.Equal(TaskFiltering.TaskFilterProjectSystemValidity.Invalid,
                TaskFiltering.FilterByProjectSystemVersion("2024", TaskManagerConsts.TaskServerProcessingTypes.ClarityWindowsTaskServer, true, ref tasks));
            Assert.Equal(5, tasks.Count);
        }

        // Schedule windows hold from start to end, and run past midnight when the end comes first.
        [Fact]
        public void ScheduleWindowsIncludeNowOnlyBetweenStartAndEnd()
        {
            var now = DateTime.Now;
            // With Is24Hour false, the start and end times apply, and now lies one hour inside
            // each side.
            var config = new TaskConfiguration { Is24Hour = false, StartingTime = now.AddHours(-1), EndTime = now.AddHours(1) };
            Assert.True(config.WouldNowBeOk());
            config.StartingTime = now.AddHours(1);
            config.EndTime = now.AddHours(2);
            // Both times are later than now, so now falls before the start and outside the window.
            Assert.False(config.WouldNowBeOk());
            config.StartingTime = now.AddHours(2);
            config.EndTime = now.AddHours(1);
            // Start at now+2h and end at now+1h wrap past midnight, so now, earlier than the end,
            // is inside.
            Assert.True(config.WouldNowBeOk());

            config.MaintenanceStartTime = now.AddMinutes(-5);
            config.MaintenanceEndTime = now.AddMinutes(5);
            // A ten-minute maintenance window centred on now.
            Assert.True(config.AreWeInMaintenanceWindow());
        }

        // A plug-in's parameter XML becomes the cloud's task configuration; unknown attributes are reported.
        [Fact]
        public void PluginParametersBecomeCloudDefinitions()
        {
            IList<string> notFound = new List<string>();
            var xml = "<TaskParameters><TaskParameter type='Combobox' name='Open' default='No' color='red'><Item name='No'/><Item name='Yes'/></TaskParameter></TaskParameters>";
            // notFound is passed by ref and collects the attribute names the converter does not
            // recognise; the second argument is empty here.
            var config = TaskHelper.TaskParametersAsJSON(xml, "", ref notFound);
            var p = config.TaskParameters.Single();
            // The type, name and default attributes become Type, Name and Default, and the Item
            // children become Items in document order.
            Assert.Equal(new[] { "Combobox", "Open", "No" }, new[] { p.Type, p.Name, p.Default });
            Assert.Equal(new[] { "No", "Yes" }, p.Items);
            // color is the only attribute that isn't mapped, so it is the only one reported.
            Assert.Equal(new[] { "color" }, notFound);
        }

        /// <summary>
        /// A plain type with one property, stored as an object list under the Timing key.
        /// </summary>
        public class Timing
        {
            public string Name { get; set; }
        }

        // A user settings file not there yet reads as empty until the first save writes it; a value updated before any
        // read of the file joins what the file holds, and the save keeps its values and object lists.
        [Fact]
        public void UserSettingsKeepWhatTheFileHolds()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            try
            {
                // The file doesn't exist yet, so the reads below fall back to the defaults they
                // are given.
                Telsavia.DllConfig.SetUserFile(file, true);
                Assert.Equal("none", Telsavia.DllConfig.GetUserValue("Office", "none"));
                Assert.Equal(3, Telsavia.DllConfig.GetUserValueInt("Count", 3));
                // Office and the Timing list exist only in memory until SaveUserFile writes the
                // file.
                Telsavia.DllConfig.UpdateUserValue("Office", "North");
                Telsavia.DllConfig.SetUserConfigObjects("Timing", new[] { new Timing { Name = "A" } });
                Telsavia.DllConfig.SaveUserFile();

                Telsavia.DllConfig.SetUserFile(file, true);
                // Count is updated before anything is read from the reopened file, which must
                // merge with the Office and Timing values already on disk rather than replace
                // them.
                Telsavia.DllConfig.UpdateUserValue("Count", "4");
                Assert.Equal("A", Telsavia.DllConfig.GetUserConfigObjects<Timing>("Timing", true).Single().Name);
                Telsavia.DllConfig.SaveUserFile();

                Telsavia.DllConfig.SetUserFile(file, true);
                // The third open checks that both saves kept everything: Office from the first
                // save, Count from the second, and a single Timing object.
                Assert.Equal("North", Telsavia.DllConfig.GetUserValue("Office", "none"));
                Assert.Equal(4, Telsavia.DllConfig.GetUserValueInt("Count", 3));
                Assert.Single(Telsavia.DllConfig.GetUserConfigObjects<Timing>("Timing", true));

                // A different file that doesn't exist starts empty again, so no values carry over
                // from the previous one.
                Telsavia.DllConfig.SetUserFile(file + ".new", true);
                Assert.Equal("none", Telsavia.DllConfig.GetUserValue("Office", "none"));
            }
            finally
            {
                // Only the first file is deleted, because the .new file was never saved.
                File.Delete(file);
            }
        }

        // A stored user value read on one thread while another thread adds user values is always found.
        [Fact]
        public void UserValueReadWhileAnotherThreadUpdates()
        {
            for (int round = 0; round < 10; round++)
            {
                // Each of the ten rounds starts from a fresh empty file and repeats the concurrent
                // read.
                Telsavia.DllConfig.SetUserFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config"), true);
                Telsavia.DllConfig.UpdateUserValue("Office", "North");
                // The writer adds 20,000 new keys, growing the user values while the loop below
                // keeps reading Office.
                var writer = System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < 20000; i++)
                        Telsavia.DllConfig.UpdateUserValue("Key" + i, "v");
                });
                // Reads as long as the writer runs, and any read that returns the default fails
                // the test.
                while (!writer.IsCompleted)
                    Assert.Equal("North", Telsavia.DllConfig.GetUserValue("Office", "none"));
                // Wait rethrows any exception the writer raised.
                writer.Wait();
            }
        }
    }
}
