using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clarity.FileAccessor;
using Clarity.ProjectWiseUtils;
using Xunit;

namespace Clarity.ProjectWiseFileAccessor.Tests
{
    public class ProjectWiseFileAccessorTests
    {
        [Fact]
        public void AccessorListsAndDownloadsAFileOfALocalDatasource()
        {
            // datasource "<server folder>:Design" is the folder <server folder>/Design
            string server = Path.Combine(Path.GetTempPath(), "pwserver-" + Guid.NewGuid().ToString("N"));
            string project = Path.Combine(server, "Design", "Documents", "Tower");
            Directory.CreateDirectory(Path.Combine(project, "Levels"));
            File.WriteAllText(Path.Combine(project, "Levels", "L1.rvt"), "level one");
            var log = new List<string>();
            try
            {
                var manager = new ProjectFileAccessManager((m, b) => log.Add(m));
                manager.initProjectFileAccessorPlugin("ProjectWise", new Dictionary<string, string>(), (m, b) => log.Add(m));
                var accessor = manager.GetProjectAccessor("PROJECTWISE");
                Assert.True(accessor.InitializeProjectData(new FileAccessorProjectData("Tower", server + ":Design", "prj-1", "alice", "secret")));

                var files = new List<FileAccessorModelData>();
                Assert.True(((IProjectFileAccessorQuery)accessor).GetFiles(@"Documents\Tower", true, files), string.Join("\n", log));
                var file = Assert.Single(files);
                Assert.Equal(@"Levels\L1.rvt", file.RelativePath.Path);
                Assert.Equal(9, file.Size);

                var downloaded = accessor.Download(new DownloadData(@"Documents\Tower\Levels\L1.rvt", Path.Combine(server, "out", "L1.rvt"), false, false, null));
                Assert.Equal("level one", File.ReadAllText(downloaded.First));
                File.Delete(downloaded.First);
            }
            finally
            {
                Directory.Delete(server, true);
            }
        }

    }
}
