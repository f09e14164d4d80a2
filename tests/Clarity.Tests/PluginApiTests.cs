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

        private static PluginTask task(params string[] nameValues)
        {
            var t = Clarity.DistributedTasks.Task.TestConstruction();
            for (int i = 0; i < nameValues.Length; i += 2)
                t.AddTempParam(nameValues[i], nameValues[i + 1]);
            return new PluginTask(t);
        }

        private static string[] items(int n) => Enumerable.Range(1, n).Select(i => "i" + i).ToArray();

        [Fact]
        public void DividerSetSpreadsItemsOverEvenChunks()
        {
            var set = DividerSetOfStrings.GetDividerSetOfStringsForDividing(25, items(101));

            Assert.Equal(5, set.ChunkCount);
            Assert.Equal(new[] { 21, 21, 21, 21, 17 }, Enumerable.Range(0, 5).Select(i => set.GetChunk(i).Length));
            Assert.Equal(string.Join("|", items(42).Skip(21)), set.GetChunkAsSubsetList(1));
            Assert.Throws<IndexOutOfRangeException>(() => set.GetChunk(5));
            Assert.Equal(3, DividerSetOfStrings.GetDividerSetOfStringsForDividing(25, items(3)).FirstChunk.Length);
        }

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

            Assert.Equal(10, divider.Divide().Length);
            Assert.False(divider.LaunchedOtherTasks);
        }

        [Fact]
        public void SubTaskReadsItsShareAndIsNotDividedAgain()
        {
            var t = task("Split Large Tasks", "true", "Split If Greater Than X Items", "5", "Split Batch Size", "2",
                "Clarity.ScheduleId", "7", "SubTask.IsProcessing", "true", "SubTask.Name", "Split into Set: 2/5", "SubTask.Items", "a|b|c");

            var p = DividerTasksParameters.CreateDefault(t);
            Assert.True(p.IsSubTask);
            Assert.Equal(new[] { "a", "b", "c" }, p.SubTaskItemIds);
            Assert.Equal("Set_[2]_of_[5]", p.SubTaskItemCombinedSuffix);

            var ex = Assert.Throws<ClarityException>(() => TaskDivider<string>.GetTaskDividerForStrings(t, items(10)).Divide());
            Assert.Equal(ClarityErrorCode.SubTaskProcessingError, ex.ClarityErrorCode);
        }

        [Theory]
        [InlineData("The specified path, file name, or both are too long", ClarityErrorCode.FilePathTooLong)]
        [InlineData("Could not reach BIM360", ClarityErrorCode.BIM360GeneralError)]
        [InlineData("OAuth handshake refused", ClarityErrorCode.OAuthError)]
        [InlineData("Forge said no", ClarityErrorCode.BIM360ForgeError)]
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
            Assert.Equal(PluginTask.TargetErrorType.System, new ClarityException("x", ClarityErrorCode.ClaritySetupError).ErrorType);
            Assert.Equal(PluginTask.TargetErrorType.Revit, new ClarityException("x", ClarityErrorCode.TaskConfiguration).ErrorType);
            Assert.Equal(ClarityErrorCode.ClarityGeneralError, new ClarityException("x", null).ClarityErrorCode);
        }

        [Fact]
        public void PluginTaskReadsParameters()
        {
            var t = task("Zip File(s)", "Yes", "Timeout (Minutes)", "2.5", "Export Resolution", "coarse",
                "File Wildcards", "*.rvt, *.dwg|*.nwc", "CLARITY.EXTERNALPROJECTID", "ERROR", "OPEN LIVE MODEL", "true", "Comment", "  padded ");

            Assert.True(t.GetParameterBool("zip file(s)"));
            Assert.Equal(2.5, t.GetParameterDouble("Timeout (Minutes)", 5));
            Assert.Equal(5, t.GetParameterDouble("Export Resolution", 5));
            Assert.Equal(Resolution.Coarse, t.GetParameterEnum("Export Resolution", Resolution.Fine));
            Assert.Equal(new[] { "*.rvt", "*.dwg", "*.nwc" }, t.GetParamStringList("File Wildcards"));
            Assert.Null(t.GetParamStringList("File Extensions"));
            Assert.Equal("padded", t.GetTaskParameterValue("COMMENT"));
            Assert.True(t.IsLiveModelEnabled());
            Assert.Throws<ApplicationException>(() => t.GetExternalProjectId());
        }

        [Fact]
        public void PluginTaskReportsToTheDistributedTask()
        {
            var dt = Clarity.DistributedTasks.Task.TestConstruction();
            var t = new PluginTask(dt);

            t.SetErrorMessage("boom", PluginTask.TargetErrorType.Transient, true);
            Assert.Equal(TaskManagerConsts.TaskStatusEnum.Error, dt.Status);
            Assert.Equal(Clarity.DistributedTasks.TaskService.TaskErrorType.System, dt.ErrorType);
            Assert.Equal("boom", dt.ErrorMessage);

            t.Status = PluginTask.TaskStatusEnum.Success;
            Assert.Equal(TaskManagerConsts.TaskStatusEnum.Completed, dt.Status);

            t.AddToLog("quiet");
            t.AddToLog("shown", true);
            Assert.Equal(new[] { "shown" }, t.Logs.Select(l => l.Message));
        }

        [Fact]
        public void PlugInIsValidOnlyWithCapabilitiesScopesAndPlatforms()
        {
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
            Assert.Equal("A_B_C_D_E_F_G", ZipTask.cleanProjectName("A B\\C/D:E*F?G"));
        }

        [Fact]
        public void ParseFolderReplacesKeywords()
        {
            Environment.SetEnvironmentVariable("PLUGINAPI_TEST_ROOT", "/data");
            var t = task("Clarity.Project", "Tower: A");

            Assert.Equal("/data/Tower_ A/" + DateTime.Now.ToString("yyyy-MM-dd") + "/art/[Level]/" + DateTime.Now.ToString("yyyy"),
                "%PLUGINAPI_TEST_ROOT%/[Project]/[date]/[ArtifactFolder]/[Level]/[yyyy]".ParseFolder(t, "art"));
            Assert.True(TaskUtilities.ContainsProjectParameters(@"[ClarityProject:Root]\out"));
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
                var zip = new ZipTask((m, ui) => { }, "Model.rvt").CreateZip(src, src, task("ZIP Filename", "[document]-set.zip"), false);

                Assert.Equal(Path.Combine(src, "model-set.zip"), zip);
                using (var archive = ZipFile.OpenRead(zip))
                    Assert.Equal(2, archive.Entries.Count);
                Assert.True(ZipTask.IsZip(zip));
                Assert.False(File.Exists(Path.Combine(src, "a.pdf")));
                Assert.False(ZipTask.IsZip(Path.Combine(src, "sub", "b.pdf")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
