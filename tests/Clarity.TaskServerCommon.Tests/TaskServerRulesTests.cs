/*
 * Tests of the task server's rules: which tasks its evaluator takes, and how a finished task's
 * output and deliverables are gathered into files and zips. Each test gets its own temporary
 * folder, created by the constructor and deleted with everything in it by Dispose. The task helper
 * builds each task from JSON through TaskSerializer, as the server reads one. That task is in
 * project "Tower" with a project parameter of "P1", the values the evaluator tests check against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Clarity.DistributedTasks;
using Clarity.FileAccessor;
using Clarity.TaskServerCommon.Interfaces;
using Clarity.TaskServerCommon.OutputCollection;
using DalviVia;
using Newtonsoft.Json.Linq;
using Xunit;
using Task = Clarity.DistributedTasks.Task;

namespace Clarity.TaskServerCommon.Tests
{
    public class TaskServerRulesTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the random name gives every test a folder
        /// of its own.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "tsc_" + Guid.NewGuid().ToString("N"));

        public TaskServerRulesTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The target defaults to empty for tests that never look at it. The
        /// "Clarity.ProjectExternalId" value P1 is what the allowed-project check matches, and the
        /// project name Tower is what the preferred-project check matches.
        /// </summary>
        private static Task task(string scope, string absoluteTarget = "")
        {
            return TaskSerializer.DeSerialize(new JObject
            {
                ["Id"] = 5, ["ExternalId"] = "T-5", ["TypeName"] = "RevitFileTask", ["TargetType"] = "FILE", ["Project"] = "Tower",
                ["Scope"] = scope, ["Status"] = "Completed", ["AbsoluteTarget"] = absoluteTarget, ["DateCreated"] = DateTime.Now,
                ["TaskParameters"] = new JArray(new JObject { ["Name"] = "Clarity.ProjectExternalId", ["Value"] = "P1" })
            }.ToString());
        }

        // A task server takes only tasks of its allowed projects, and leaves a young task of a project
        // it does not prefer for the processors that do, until it has waited long enough.
        [Fact]
        public void EvaluatorHoldsTasksToTheServersProjects()
        {
            // The evaluator is bound to one task. The two-argument lambda is a no-op logging
            // callback.
            var evaluator = new TaskEvaluator((m, b) => { }, task("File"));

            Assert.True(evaluator.IsTaskProjectAllowed(new List<string> { "P1" }));
            Assert.False(evaluator.IsTaskProjectAllowed(new List<string> { "P2" }));
            Assert.False(evaluator.IsTaskProjectAllowed(null));
            // The task's project is Tower, so BRIDGE alone marks it non-preferred. The test
            // expects "TOWER" to match "Tower" regardless of case.
            Assert.True(evaluator.IsNonPreferredProject(new List<string> { "BRIDGE" }, 10));
            Assert.False(evaluator.IsNonPreferredProject(new List<string> { "TOWER" }, 10));
            // With a wait of 0, and likewise with a null list, the task is not held back.
            Assert.False(evaluator.IsNonPreferredProject(new List<string> { "BRIDGE" }, 0));
            Assert.False(evaluator.IsNonPreferredProject(null, 10));
        }

        // A file task needs its model file, a project task its folder, where this user can reach them.
        [Fact]
        public void EvaluatorPassesOnTasksWhoseTargetIsOutOfReach()
        {
            var model = Path.Combine(_folder, "Tower.rvt");
            File.WriteAllText(model, "model");
            var accessors = new ProjectFileAccessManager((m, b) => { });
            // A fresh evaluator is built per task, because an evaluator is tied to the task it was
            // given.
            bool reachable(Task t) => new TaskEvaluator((m, b) => { }, t).IsAbsoluteTargetReachable(t, accessors);

            Assert.True(reachable(task("File", model)));
            Assert.False(reachable(task("File", Path.Combine(_folder, "Gone.rvt"))));
            Assert.True(reachable(task("Project", _folder)));
            Assert.False(reachable(task("Project", Path.Combine(_folder, "Gone"))));
        }

        // The task's results for the cloud: the task (without its metrics.json) and its deliverables
        // zipped under outputs/, each collector's failure kept from stopping the others.
        [Fact]
        public void ResultsCollectionZipsTheTaskAndItsDeliverables()
        {
            var t = task("File");
            // metrics.json is written and listed as output only so that the test can check the
            // collected task drops it.
            foreach (var name in new[] { "A101.pdf", "metrics.json" })
            {
                File.WriteAllText(Path.Combine(_folder, name), name);
                t.OutputFiles.Add(Path.Combine(_folder, name));
            }

            using (var results = new TaskResultsCollection(true, (m, b) => { }))
            {
                // Failing comes first in the list, so the two real collectors produce their files
                // only if its IOException is contained.
                results.CollectTaskOutput(new List<IOutputCollector> { new Failing(), new TaskOutputCollector(t), new DeliverablesCollector(t, (m, b) => { }) },
                                          t.ExternalId, _folder);

                using (var zip = ZipFile.OpenRead(results.ZipCloudOutputFile))
                {
                    var sent = JObject.Parse(new StreamReader(zip.GetEntry("outputs/taskOutput.json").Open()).ReadToEnd());
                    Assert.Equal(new[] { Path.Combine(_folder, "A101.pdf") }, sent["OutputFiles"].Select(f => (string)f));
                    // The deliverables arrive as a zip nested inside the cloud zip, read straight
                    // from the entry's stream.
                    using (var deliverables = new ZipArchive(zip.GetEntry("outputs/outputFiles.zip").Open()))
                    {
                        Assert.Equal(new[] { "A101.pdf" }, deliverables.Entries.Select(e => e.FullName));
                    }
                }
            }
        }

        // Output files of the same name from different folders each reach the deliverables.
        [Fact]
        public void DeliverablesKeepOutputFilesOfTheSameNameFromDifferentFolders()
        {
            var t = task("File");
            foreach (var level in new[] { "Level 1", "Level 2" })
            {
                // Directory.CreateDirectory returns the folder's DirectoryInfo, so each level
                // folder is made and used in one step. Both files share the name A101.pdf.
                var file = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, level)).FullName, "A101.pdf");
                File.WriteAllText(file, level);
                t.OutputFiles.Add(file);
            }

            // The log and output locations are both the test folder, so outputFiles.zip is written
            // there.
            new DeliverablesCollector(t, (m, b) => { }).Collect(_folder, _folder);

            using (var deliverables = ZipFile.OpenRead(Path.Combine(_folder, "outputFiles.zip")))
            {
                // Entry names are not asserted. The sorted contents "Level 1" and "Level 2" show
                // that both same-named files survived.
                Assert.Equal(new[] { "Level 1", "Level 2" },
                             deliverables.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()).OrderBy(c => c));
            }
        }

        // Output kept on the task server: the task goes back without its output files.
        [Fact]
        public void TaskOutputLeavesOutTheFilesWhenNotSendingThemToTheCloud()
        {
            var t = task("File");
            // The file is never written; only its path is listed.
            t.OutputFiles.Add(Path.Combine(_folder, "A101.pdf"));

            new TaskOutputCollector(t, sendingOutputToCloud: false).Collect(_folder, _folder);

            // The output list comes back empty even though the task listed one file.
            Assert.Empty(JObject.Parse(File.ReadAllText(Path.Combine(_folder, "taskOutput.json")))["OutputFiles"]);
        }

        /// <summary>
        /// Every Collect call throws, standing in for a collector that fails partway.
        /// </summary>
        private sealed class Failing : IOutputCollector
        {
            public string Name => "Failing";
            public bool Collect(string logLocation, string outputLocation) => throw new IOException("disk full");
        }
    }
}
