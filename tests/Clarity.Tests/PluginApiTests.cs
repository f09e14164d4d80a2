/*
 * Exercises the plug-in API through a test-only task wrapper. Each test builds a task from name
 * and value pairs through the task helper, then checks one area. The areas are how the divider
 * decides whether to split items into sub tasks, how error messages map to numeric codes and error
 * types, when a plug-in counts as valid, and how the zip task names, packs and removes output
 * files. The zip tests work in a GUID-named temp folder and delete it in a finally block, so a
 * failed assertion still leaves nothing behind.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Clarity.DistributedTasks;
using Clarity.PluginAPI.DivideTasks;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;
using Xunit;
using PluginTask = Telsavia.PluginAPI.Task;

namespace Clarity.Tests
{
    public class PluginApiTests
    {
        private enum Resolution { Fine, Coarse }

        /// <summary>
        /// Reads the arguments two at a time, each pair becoming one temporary parameter, so it
        /// needs an even count: a trailing name without a value throws IndexOutOfRangeException at
        /// nameValues[i + 1]. Repeated names are all added, which the parameter-error test depends
        /// on.
        /// </summary>
        private static PluginTask task(params string[] nameValues)
        {
            var t = Clarity.DistributedTasks.Task.TestConstruction();
            for (int i = 0; i < nameValues.Length; i += 2)
                t.AddTempParam(nameValues[i], nameValues[i + 1]);
            return new PluginTask(t);
        }

        /// <summary>
        /// For example items(3) gives i1, i2, i3; the tests use ten items so the result length
        /// shows whether any were split off.
        /// </summary>
        private static string[] items(int n) => Enumerable.Range(1, n).Select(i => "i" + i).ToArray();

        /// <summary>
        /// Every row expects all 10 items back and nothing launched. The last row would otherwise
        /// split, since 10 is over the threshold of 5 and batches hold 2, so it isolates the need
        /// for Clarity.ScheduleId.
        /// </summary>
        [Theory]
        [InlineData("false", "5", "2", true)]   // splitting is off
        [InlineData("true", "20", "2", true)]   // not more items than the threshold
        [InlineData("true", "5", "50", true)]   // one batch holds them all
        [InlineData("true", "5", "2", false)]   // no schedule to create sub tasks from
        public void DivideKeepsAllItemsWhenItMayNotSplit(string split, string threshold, string batch, bool hasSchedule)
        {
            var t = hasSchedule
                ? task("Split Large Tasks", split, "Split If Greater Than X Items", threshold, "Split Batch Size", batch, "Clarity.ScheduleId", "7")
                : task("Split Large Tasks", split, "Split If Greater Than X Items", threshold, "Split Batch Size", batch);
            var divider = TaskDivider<string>.GetTaskDividerForStrings(t, items(10));

            // Both checks are needed: a full-length result alone would not show that no sub tasks
            // were started.
            Assert.Equal(10, divider.Divide().Length);
            Assert.False(divider.LaunchedOtherTasks);
        }

        [Fact]
        public void SubTaskReadsItsShareAndIsNotDividedAgain()
        {
            // The SubTask parameters mark this task as one share of an earlier split. Its name
            // "Split into Set: 2/5" becomes the suffix Set_[2]_of_[5], and the pipe-separated
            // items become a, b and c.
            var t = task("Split Large Tasks", "true", "Split If Greater Than X Items", "5", "Split Batch Size", "2",
                "Clarity.ScheduleId", "7", "SubTask.IsProcessing", "true", "SubTask.Name", "Split into Set: 2/5", "SubTask.Items", "a|b|c");

            var p = DividerTasksParameters.CreateDefault(t);
            Assert.True(p.IsSubTask);
            Assert.Equal(new[] { "a", "b", "c" }, p.SubTaskItemIds);
            Assert.Equal("Set_[2]_of_[5]", p.SubTaskItemCombinedSuffix);

            // A sub task asked to divide again throws with SubTaskProcessingError rather than
            // splitting its items a second time.
            var ex = Assert.Throws<ClarityException>(() => TaskDivider<string>.GetTaskDividerForStrings(t, items(10)).Divide());
            Assert.Equal(ClarityErrorCode.SubTaskProcessingError, ex.ClarityErrorCode);
        }

        /// <summary>
        /// Each message is checked twice, through the static mapper and through ValidateErrors on a
        /// task, so both paths must agree. A message that matches nothing falls back to
        /// ClarityGeneralError.
        /// </summary>
        [Theory]
        [InlineData("The specified path, file name, or both are too long", ClarityErrorCode.FilePathTooLong)]
        [InlineData("Could not reach BIM360", ClarityErrorCode.BIM360GeneralError)]
        [InlineData("OAuth handshake refused", ClarityErrorCode.OAuthError)]
        [InlineData("Forge said no", ClarityErrorCode.BIM360ForgeError)]
        [InlineData("Error creating folder X:\\Out: IOException : denied. The task is running in a user security context. Verify the user has access to the path.", ClarityErrorCode.FileSystemPermissions)]
        [InlineData("Something else", ClarityErrorCode.ClarityGeneralError)]
        public void ErrorMessagesMapToCodes(string message, ClarityErrorCode expected)
        {
            Assert.Equal((int)expected, TaskErrorMsgToCode.getCodeFromErrorMessage(message));

            var t = task();
            t.ErrorMessage = message;
            t.ValidateErrors();
            Assert.Equal((int)expected, t.ErrorNumber);
        }

        [Fact]
        public void SystemCodesMakeSystemErrors()
        {
            // The code alone decides the error type: ClaritySetupError gives System and
            // TaskConfiguration gives Revit. A null code becomes ClarityGeneralError.
            Assert.Equal(PluginTask.TargetErrorType.System, new ClarityException("x", ClarityErrorCode.ClaritySetupError).ErrorType);
            Assert.Equal(PluginTask.TargetErrorType.Revit, new ClarityException("x", ClarityErrorCode.TaskConfiguration).ErrorType);
            Assert.Equal(ClarityErrorCode.ClarityGeneralError, new ClarityException("x", null).ClarityErrorCode);
        }

        // With the add flag a second error joins the one already set; without it, or on an empty message, it replaces it.
        [Fact]
        public void AddedErrorMessageJoinsTheOneAlreadySet()
        {
            var t = task();
            t.SetErrorMessage("1/2 files were not uploaded", true);
            t.SetErrorMessage("1/3 files were not downloaded", true);
            // The joined text puts a single space between the two messages.
            Assert.Equal("1/2 files were not uploaded 1/3 files were not downloaded", t.ErrorMessage);

            // This call's message replaces the two joined ones, while the next call's is appended
            // to it. ErrorType ends as the type given in the last call.
            t.SetErrorMessage("Error on file A", PluginTask.TargetErrorType.System, true, false);
            t.SetErrorMessage("Error on file B", PluginTask.TargetErrorType.Revit, true, true);
            Assert.Equal("Error on file A Error on file B", t.ErrorMessage);
            Assert.Equal(PluginTask.TargetErrorType.Revit, t.ErrorType);
        }

        // A parameter whose value is unset is passed over like one that holds "Error".
        [Fact]
        public void ParameterValueErrorPassesOverUnsetValues()
        {
            // The lookup ignores case, since "sheet" finds "Sheet". The null and "Error" values
            // are passed over and the first usable value is returned trimmed, so " B2 " gives
            // "B2". With only a null value the result is null.
            Assert.Equal("B2", task("Sheet", null, "Sheet", "Error", "Sheet", " B2 ").GetTaskParameterValueError("sheet"));
            Assert.Null(task("Sheet", null).GetTaskParameterValueError("Sheet"));
        }

        [Fact]
        public void PlugInIsValidOnlyWithCapabilitiesScopesAndPlatforms()
        {
            // A bare plug-in is invalid yet supports windows. After capabilities and a File scope
            // are set it is valid and supports revit instead of windows. A later Set without
            // scopes makes it invalid again, so that call does not keep the earlier scopes.
            var p = new PlugIn("1.0");
            Assert.False(p.IsValid());
            Assert.True(p.SupportsPlatform("windows"));

            p.Set(new[] { "PDF" }, scopes: "File");
            Assert.True(p.IsValid());
            Assert.True(p.SupportsPlatform("revit"));
            Assert.False(p.SupportsPlatform("windows"));

            p.Set(new[] { "PDF" });
            Assert.False(p.IsValid());
        }

        [Fact]
        public void CleanProjectNameReplacesPathCharacters()
        {
            // Space, backslash, slash, colon, asterisk and question mark each become an
            // underscore.
            Assert.Equal("A_B_C_D_E_F_G", ZipTask.cleanProjectName("A B\\C/D:E*F?G"));
        }

        [Fact]
        public void CreateZipPacksTheFolderAndCleansUp()
        {
            var root = Path.Combine(Path.GetTempPath(), "ziptask-" + Guid.NewGuid());
            var src = Directory.CreateDirectory(Path.Combine(root, "out")).FullName;
            File.WriteAllText(Path.Combine(src, "a.pdf"), "a");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "sub", "b.pdf"), "b");
            try
            {
                // Source and destination are the same folder. The [document] token takes the model
                // name without its extension, lower-cased, so Model.rvt gives model-set.zip.
                var zip = new ZipTask((m, ui) => { }, "Model.rvt").CreateZip(src, src, task("ZIP Filename", "[document]-set.zip"), false);

                Assert.Equal(Path.Combine(src, "model-set.zip"), zip);
                using (var archive = ZipFile.OpenRead(zip))
                    Assert.Equal(2, archive.Entries.Count);
                Assert.True(ZipTask.IsZip(zip));
                // Packed source files are removed after zipping, and IsZip is true only for the
                // archive itself.
                Assert.False(File.Exists(Path.Combine(src, "a.pdf")));
                Assert.False(ZipTask.IsZip(Path.Combine(src, "sub", "b.pdf")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        // A published project's models of the same name in different folders each keep their own entry, under their folder.
        [Fact]
        public void CreateZipKeepsFilesOfTheSameNameInTheirFolders()
        {
            var root = Path.Combine(Path.GetTempPath(), "ziptask-" + Guid.NewGuid());
            var src = Directory.CreateDirectory(Path.Combine(root, "publish")).FullName;
            foreach (var folder in new[] { "Arch", "Struct" })
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(src, folder)).FullName, "Tower.rvt"), folder);
            try
            {
                // Output goes to a separate out folder. Neither Tower.rvt matches any of the
                // listed name patterns, so both are packed.
                var zip = new ZipTask((m, ui) => { }, "PublishProject").CreateZip(src, Directory.CreateDirectory(Path.Combine(root, "out")).FullName,
                    task("ZIP Filename", "Tower-models.zip"), false, new System.Collections.Generic.List<string> { ".+_BACKUP", "REVIT_TEMP", "CENTRALCACHE" });

                // Entry names keep their folder part, so the two Tower.rvt files do not collide.
                // Sorting makes the comparison independent of the order of entries in the archive.
                using (var archive = ZipFile.OpenRead(zip))
                    Assert.Equal(new[] { Path.Combine("Arch", "Tower.rvt"), Path.Combine("Struct", "Tower.rvt") },
                                 archive.Entries.Select(e => e.FullName).OrderBy(n => n));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
