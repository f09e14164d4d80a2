/*
 * Drives the ProjectWise file accessor end to end against a datasource laid out as folders under a
 * temporary server directory. The test loads the plug-in through ProjectFileAccessManager, fetches
 * it by the upper-case key and initializes it with project data whose password is stored
 * encrypted. Listing, download and upload then run in that order on the same accessor. Messages
 * from both callbacks collect in one list, which is shown if listing fails, and the finally block
 * deletes the server folder whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using Clarity.FileAccessor;
using Clarity.ProjectWiseUtils;
using Clarity.Tasks.Helpers;
using Xunit;

namespace Clarity.ProjectWiseFileAccessor.Tests
{
    public class ProjectWiseFileAccessorTests
    {
        // As a task on a ProjectWise target reaches it: the accessor that the task server loads, logged in with the project's
        // stored (encrypted) password, lists, downloads and uploads.
        [Fact]
        public void AccessorListsDownloadsAndUploadsWithTheStoredPassword()
        {
            // datasource "<server folder>:Design" is the folder <server folder>/Design; alice's password there is "secret"
            string server = Path.Combine(Path.GetTempPath(), "pwserver-" + Guid.NewGuid().ToString("N"));
            // The project sits at Design/Documents/Tower, so the accessor's paths start with
            // Documents\Tower and the datasource "server:Design" points at the Design folder.
            string project = Path.Combine(server, "Design", "Documents", "Tower");
            Directory.CreateDirectory(Path.Combine(project, "Levels"));
            File.WriteAllText(Path.Combine(project, "Levels", "L1.rvt"), "level one");
            Directory.CreateDirectory(Path.Combine(server, "Design", ".projectwise"));
            // The users file holds alice's password in plain text, but the accessor is given only
            // the encrypted form.
            File.WriteAllText(Path.Combine(server, "Design", ".projectwise", "users"), "alice=secret");
            // stored as the task server stores it: encrypted with the key of the Default_A and Default_Z settings
            string key = string.Concat(new[] { "Default_A", "Default_Z" }.Select(k => Encoding.UTF8.GetString(Convert.FromBase64String(ConfigurationManager.AppSettings[k]))));
            // The marker prefix is kept verbatim in front of the ciphertext.
            string stored = "___aescr|||" + EncryptionHelper.Encrypt("secret", key);
            var log = new List<string>();
            try
            {
                var manager = new ProjectFileAccessManager((m, b) => log.Add(m));
                manager.initProjectFileAccessorPlugin("ProjectWise", new Dictionary<string, string>(), (m, b) => log.Add(m));
                var accessor = manager.GetProjectAccessor("PROJECTWISE");
                Assert.True(accessor.InitializeProjectData(new FileAccessorProjectData("Tower", server + ":Design", "prj-1", "alice", stored)));

                var files = new List<FileAccessorModelData>();
                Assert.True(((IProjectFileAccessorQuery)accessor).GetFiles(@"Documents\Tower", true, files), string.Join("\n", log));
                var file = Assert.Single(files);
                // Paths come back relative to the listed folder, and Size 9 is the byte length of
                // "level one".
                Assert.Equal(@"Levels\L1.rvt", file.RelativePath.Path);
                Assert.Equal(9, file.Size);

                // The test reads the local copy from downloaded.First, under server/out.
                var downloaded = accessor.Download(new DownloadData(@"Documents\Tower\Levels\L1.rvt", Path.Combine(server, "out", "L1.rvt"), false, false, null));
                Assert.Equal("level one", File.ReadAllText(downloaded.First));

                string upload = Path.Combine(server, "L2.rvt");
                File.WriteAllText(upload, "level two");
                Assert.NotNull(((IProjectFileAccessorCreate)accessor).UploadNew(upload, @"Documents\Tower\Levels\L2.rvt", ""));
                // The upload is checked on disk by reading L2.rvt back from the project's Levels
                // folder.
                Assert.Equal("level two", File.ReadAllText(Path.Combine(project, "Levels", "L2.rvt")));
            }
            finally
            {
                Directory.Delete(server, true);
            }
        }

    }
}
