using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Clarity.DistributedTasks;
using Clarity.FileSync.Engine;
using Clarity.FileSync.Engine.Providers;
using Clarity.Tests.Shared;
using CloudStoreServer;
using Dalrafen.FileSync.Engine;
using Dalrafen.FileSync.Engine.Interfaces;
using Dalrafen.FileSync.Engine.Providers;
using Newtonsoft.Json.Linq;
using Xunit;
using static Clarity.SkyScraperApiProxy.BIM360Download;

namespace Clarity.FileSync.Tests
{
    public class MetadataSyncTests : IDisposable
    {
        private readonly string _name = "Metadata" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Aconex projects are numbers, so the register folder is named by a random six-digit value
        /// from 100000 to 999998, since Next's upper bound is exclusive.
        /// </summary>
        private readonly string _aconexProject = new Random().Next(100000, 999999).ToString();
        private readonly string _attributes = Path.Combine(CloudStores.Folder("bim360"), ".attributes.json");
        /// <summary>
        /// These three are set in the constructor because they are built from CloudStores.Folder
        /// and the unique name.
        /// </summary>
        private readonly string _project, _register, _library;

        public MetadataSyncTests()
        {
            _project = Path.Combine(CloudStores.Folder("bim360"), _name, "Tower"); // a hub of its own: CloudSyncTests remove the hub "Firm" as they end
            _register = Path.Combine(CloudStores.Folder("aconex"), _aconexProject);
            _library = Path.Combine(CloudStores.Folder("graph"), _name);
        }

        public void Dispose()
        {
            // The parent of _project is the hub folder named _name, so the whole hub is removed,
            // not only the Tower project.
            foreach (var folder in new[] { Path.GetDirectoryName(_project), _register, _library })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            File.Delete(_attributes);
            File.Delete(_library + ".list.json");
        }

        // As sync tasks with metadata transfer set them going, with the central server's mappings: a backup from BIM 360 up to
        // Aconex creates the document with the fields mapped from the file's attributes, and a backup from Aconex down to
        // SharePoint sets the library's columns from the document's fields.
        [Fact]
        public void Backups_CarryTheAttributesUpToAconexAndTheFieldsDownToSharePoint()
        {
            Directory.CreateDirectory(Path.Combine(_project, "Project Files"));
            File.WriteAllText(Path.Combine(_project, "Project Files", "A101.pdf"), "sheet A101");
            // Definitions are keyed by folder path and values by file path, both as
            // "<hub>/Tower/...". In this file A101.pdf has Sheet Number A-101 and Rev C02. The
            // JSON uses unquoted keys and single quotes.
            File.WriteAllText(_attributes, "{ definitions: { '" + _name + "/Tower/Project Files': [ { id: 1, name: 'Sheet Number', type: 'string' }, { id: 2, name: 'Rev', type: 'string' } ] }, "
                + "values: { '" + _name + "/Tower/Project Files/A101.pdf': { 'Sheet Number': 'A-101', Rev: 'C02' } } }");
            // Aconex's mapping takes BIM360's Sheet Number to DocumentNumber and Rev to Revision.
            // So the document is filed as A-101 with revision C02, as the asserts below check.
            OnPremServers.Write(OnPremServers.Central, "metadatamappings/Aconex.xml", "<AttributeMapping><Map Source='BIM360' From='Sheet Number' To='DocumentNumber' /><Map Source='BIM360' From='Rev' To='Revision' /></AttributeMapping>");
            // Only DocumentNumber is mapped to a SharePoint column here, yet the final assert also
            // expects the Rev column, whose display name is Revision, to hold C02.
            OnPremServers.Write(OnPremServers.Central, "metadatamappings/Sharepoint.xml", "<AttributeMapping><Map Source='Aconex' From='DocumentNumber' To='DocNo' /></AttributeMapping>");
            Directory.CreateDirectory(_register);
            Directory.CreateDirectory(Path.Combine(_library, "Tower"));
            // The library's list file starts with only its columns, each with an internal name and
            // a display name. After the second backup its "items" object holds each file's column
            // values, keyed by path below the library.
            File.WriteAllText(_library + ".list.json", "{ columns: [ { name: 'DocNo', displayName: 'Document Number' }, { name: 'Rev', displayName: 'Revision' } ] }");
            var tokens = new CloudSyncTests.Tokens();
            // One locator serves all four providers. It reaches the central server's task manager
            // for project "Tower".
            var mappings = new MetadataMappingLocator(DistributedTasksFactory.GetTaskManager(OnPremServers.Central.Host, "ClarityWindowsTaskServer"), "Tower", log);
            // Each Aconex field is filled from the mappings. Title has no mapping source, so only
            // DocumentNumber and Revision get values.
            var fields = new[] { "DocumentNumber", "Title", "Revision" }.Select(f => new AconexProviderOptions.AconexField { id = f, name = f, fillOption = "Mapped" }).ToList();

            // First leg: BIM 360 is the source. Its project id is "b." plus the GUID of
            // "<hub>/Tower", and the hub is _name itself.
            backup(new BIM360Provider(tokens, ProviderLocation.Source, new BIM360ProviderOptions("Project Files", _name, "b." + StoreRequest.GuidOf(_name + "/Tower"), UnzipOptions.NO_UNZIP, false, mappings), new TransferMetadataDetails(true), log),
                new AconexProvider(tokens, ProviderLocation.Dest, new AconexProviderOptions(_aconexProject, "ea1", "", false, new List<AconexProviderOptions.AconexQuery>(), fields, mappings), new TransferMetadataDetails(true), log));

            // The register stores the document in a folder named by its mapped number, A-101, and
            // stores its fields in A-101.xml beside that folder.
            Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(_register, "A-101", "A101.pdf")));
            Assert.Equal("C02", (string)XElement.Load(Path.Combine(_register, "A-101.xml")).Element("Revision"));

            // Second leg: Aconex is now the source, with no queries or fields. The SharePoint
            // destination is addressed by a folder URL ending in "<name>/Tower", so the file lands
            // in _library/Tower.
            backup(new AconexProvider(tokens, ProviderLocation.Source, new AconexProviderOptions(_aconexProject, "ea1", "", false, new List<AconexProviderOptions.AconexQuery>(), new List<AconexProviderOptions.AconexField>(), mappings), new TransferMetadataDetails(true), log),
                new Office365Provider(tokens, ProviderLocation.Dest, new Office365ProviderOptions(OneDriveApi.OneDriveFolderType.OneDriveFolderURL, OneDriveApi.Office365Type.Sharepoint, "https://store.sharepoint.com/" + _name + "/Tower", false, mappings), new TransferMetadataDetails(true), log));

            Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(_library, "Tower", "A101.pdf")));
            // JToken.EqualityComparer compares the item's JSON structurally, key by key, rather
            // than by reference.
            Assert.Equal(JObject.Parse("{ DocNo: 'A-101', Rev: 'C02' }"), JObject.Parse(File.ReadAllText(_library + ".list.json"))["items"]["Tower/A101.pdf"], JToken.EqualityComparer);
        }

        // Updating the attributes of no file fails none.
        [Fact]
        public void UpdatingTheAttributesOfNoFile_FailsNone()
        {
            var mappings = new MetadataMappingLocator(DistributedTasksFactory.GetTaskManager(OnPremServers.Central.Host, "ClarityWindowsTaskServer"), "Tower", log);
            var library = new Office365Provider(new CloudSyncTests.Tokens(), ProviderLocation.Dest, new Office365ProviderOptions(OneDriveApi.OneDriveFolderType.OneDriveFolderURL, OneDriveApi.Office365Type.Sharepoint, "https://store.sharepoint.com/" + _name + "/Tower", false, mappings), new TransferMetadataDetails(true), log);

            // The file list and the attribute dictionary are both empty, and the call is still
            // expected to return true.
            Assert.True(library.UpdateAttributes(new List<IFileSync>(), new Dictionary<string, string>()));
        }

        /// <summary>
        /// This logger discards every message, whatever its visibility.
        /// </summary>
        private static void log(string message, bool visible)
        {
        }

        /// <summary>
        /// Runs a single backup between two ready-made providers. The "*.*" filter lets the pdf
        /// through, and no snapshot controller is passed to the engine.
        /// </summary>
        private static void backup(ISyncProvider from, ISyncProvider to)
        {
            var options = new SyncOptions
            {
                Direction = SyncEngineDirection.Backup,
                IncludeSubFolders = true,
                TransferMetadata = true,
                FilterSchemaRules = FileSyncFilterSchema.getFilterSchema(FileSyncFilterSchema.FilterSchemaType.File, new List<string> { "*.*" }, 30, false)
            };
            // The cross demands wrap the two providers, and the engine takes them in order as
            // GetSp1 and GetSp2.
            var demands = new CrossProviderDemands(from, to, null, options, log);
            new SyncEngine(demands.GetSp1(), demands.GetSp2(), null, () => false, options, log).Synchronize();
        }
    }
}
