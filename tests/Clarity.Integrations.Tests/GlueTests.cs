using System;
using System.IO;
using System.Linq;
using Clarity.Tasks.Helpers;
using Clarity.Tests.Shared;
using Telsavia.PluginAPI;
using Xunit;

namespace Clarity.Integrations.Tests
{
    public class GlueTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "gl_" + Guid.NewGuid().ToString("N"));
        private readonly string _glue;

        public GlueTests()
        {
            // the Glue "Server" is a file:// address of the folder that holds the projects, one subfolder each
            _glue = Path.Combine(_root, "glue");
            Directory.CreateDirectory(Path.Combine(_glue, "Tower", "Models", "Deck"));
            File.WriteAllText(Path.Combine(_glue, "Tower", "Models", "Core.nwd"), "core model");
            File.WriteAllText(Path.Combine(_glue, "Tower", "Models", "Deck", "Deck.nwd"), "deck model");
            File.WriteAllText(Path.Combine(_glue, "Tower", "Models", "notes.txt"), "notes");
            Directory.CreateDirectory(Path.Combine(_root, "local"));
            File.WriteAllText(Path.Combine(_root, "local", "Roof.nwd"), "roof model");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        // As the Windows task service runs a Glue download: the project's models arrive in the destination, subfolders kept.
        [Fact]
        public void GlueDownloadBringsTheProjectsModelsToTheDestination()
        {
            var task = BIMTrackBackupTests.NewTask("GlueDownloader", ("Include Subfolders", "Yes"), ("Create Subfolders", "Yes"), ("File Wildcards", "*.nwd"),
                ("Destination Path", Path.Combine(_root, "target")));

            var glue = plugin("GlueDownloader");

            Assert.True(glue.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(glue.Execute(task), task.ErrorMessage);

            Assert.Equal("core model", File.ReadAllText(Path.Combine(_root, "target", "Core.nwd")));
            Assert.Equal("deck model", File.ReadAllText(Path.Combine(_root, "target", "Deck", "Deck.nwd")));
            Assert.False(File.Exists(Path.Combine(_root, "target", "notes.txt")));
        }

        // As the Windows task service runs a Glue upload: the local folder's model that Glue lacks arrives in the project.
        [Fact]
        public void GlueUploaderSendsTheNewLocalModelToTheProject()
        {
            var task = BIMTrackBackupTests.NewTask("GlueUploader", ("Local Folder", Path.Combine(_root, "local")), ("File Search Pattern", "*.nwd"));

            var glue = plugin("GlueUploader");

            Assert.True(glue.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(glue.Execute(task), task.ErrorMessage);

            Assert.Equal("roof model", File.ReadAllText(Path.Combine(_glue, "Tower", "Roof.nwd")));
        }

        // A project without Glue settings (the central server hands every value, the secret ones too, as ""): the download
        // and the upload say so.
        [Theory]
        [InlineData("GlueDownloader", "The Clarity project is not configured to use Glue!")]
        [InlineData("GlueUploader", "The project is not configured to use Glue!")]
        public void GlueOfAProjectWithoutGlueSettingsSaysSo(string type, string reason)
        {
            OnPremServers.Write(OnPremServers.Central, "projects/P1/settings/Glue.txt", "");
            var task = BIMTrackBackupTests.NewTask(type);

            Assert.False(BIMTrackBackupTests.Initialized(type, _root).Execute(task));
            Assert.StartsWith(reason, task.ErrorMessage);
        }

        // The plug-in as the loader hands it over; it reads the project's Glue settings from the central server (its
        // stand-in), which keeps the secret ones encrypted.
        private ITaskProcessor plugin(string type)
        {
            var glue = new[] { ("UseGlue", "True"), ("Server", new Uri(_glue).AbsoluteUri), ("ViewerURL", ""), ("APIKey", encrypted("key")),
                ("SecretKey", encrypted("secret")), ("UserID", "ann"), ("Password", encrypted("pw")), ("CompanyID", "firm"), ("ProjectID", "Tower") };
            OnPremServers.Write(OnPremServers.Central, "projects/P1/settings/Glue.txt", string.Join(Environment.NewLine, glue.Select(s => s.Item1 + "=" + s.Item2)));
            return BIMTrackBackupTests.Initialized(type, _root);
        }

        private static string encrypted(string value) => EncryptionHelper.Encrypt(value, "YOUR_SETTINGS_KEY");
    }
}
