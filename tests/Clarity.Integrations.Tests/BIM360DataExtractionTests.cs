using System;
using System.IO;
using System.Linq;
using Clarity.Tests.Shared;
using Clarity.TaskPlugInUtility;
using CloudStoreServer;
using Telsavia.PluginAPI;
using Xunit;

namespace Clarity.Integrations.Tests
{
    // The BIM 360/ACC data extraction as the Windows task service runs it, against the data-extraction API's stand-in:
    // account "Extract Firm" with the projects "Tower" and "Annex". The plug-in waits a minute before it asks about the job.
    public class BIM360DataExtractionTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "bde_" + Guid.NewGuid().ToString("N"));
        private readonly string _account;

        public BIM360DataExtractionTests()
        {
            OnPremServers.Token("BIM360");
            _account = Path.Combine(CloudStores.Folder("bim360"), "Extract Firm");
            Directory.CreateDirectory(Path.Combine(_account, "Tower", "Project Files"));
            Directory.CreateDirectory(Path.Combine(_account, "Annex", "Project Files"));
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
            Directory.Delete(_account, true);
        }

        // A project's extraction of the admin data: the extract is downloaded and unzipped into the destination, and
        // its projects table holds that project alone.
        [Fact]
        public void ExtractsTheProjectsAdminDataIntoTheDestination()
        {
            var task = BIMTrackBackupTests.NewTask("BIM360 Data Extraction", ("CLARITY.HUBNAME", "Extract Firm"),
                ("Clarity.ExternalProjectId", "b." + StoreRequest.GuidOf("Extract Firm/Tower")), ("BIM360 Service Groups", "admin"),
                ("Destination Path", "[artifactfolder]/extract"));
            var plugin = BIMTrackBackupTests.Initialized("BIM360 Data Extraction", _root);

            Assert.True(plugin.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(plugin.Execute(task), task.ErrorMessage);

            var target = Path.Combine(_root, "extract");
            Assert.Equal(new[] { "admin_projects.csv", "autodesk_data_extract.zip" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("id,name\r\n" + StoreRequest.GuidOf("Extract Firm/Tower") + ",\"Tower\"\r\n", File.ReadAllText(Path.Combine(target, "admin_projects.csv")));
            Assert.Equal(2, task.OutputFiles.Count);
        }
    }
}
