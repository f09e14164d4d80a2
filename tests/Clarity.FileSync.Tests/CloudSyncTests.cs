using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Clarity.FileAccessor;
using Clarity.FileSync.Engine;
using Clarity.FileSync.Engine.Providers;
using Clarity.FileSync.Engine.SyncSnapshot;
using Clarity.FileSync.SyncModels;
using Clarity.OAuth;
using Clarity.ProjectWiseUtils;
using Clarity.Tests.Shared;
using CloudStoreServer;
using Dalrafen.FileSync;
using Dalrafen.FileSync.Engine;
using Dalrafen.FileSync.Engine.Interfaces;
using Dalrafen.FileSync.Engine.Providers;
using Xunit;
using static Clarity.SkyScraperApiProxy.BIM360Download;

namespace Clarity.FileSync.Tests
{
    public class CloudSyncTests : IDisposable
    {
        // Not under the temp folder (nor beside the assembly, which may lie there): a provider's clean-up removes the folders it finds there.
        private readonly string _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clarity.FileSync.Tests", "cloud-" + Guid.NewGuid().ToString("N"));
        private readonly string _name = "Sync" + Guid.NewGuid().ToString("N");
        private readonly List<string> _stores = new List<string>();

        public void Dispose()
        {
            foreach (var folder in _stores.Concat(new[] { _root }))
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
        }

        private static void write(string folder, string relativePath, string text)
        {
            var path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // A folder of a store's stand-in (created; its first folder below the store's is removed after the test).
        private string made(string store, params string[] below)
        {
            _stores.Add(Path.Combine(store, below[0]));
            return Directory.CreateDirectory(Path.Combine(store, Path.Combine(below))).FullName;
        }

        // The store's side as a sync task configures it: the folder that it syncs with and the store's provider.
        private (string folder, Func<Action<string, bool>, ISyncProvider> provider) store(string kind)
        {
            var tokens = new Tokens();
            switch (kind)
            {
                case "Box":
                    return (made(CloudStores.Folder("box"), _name),
                        log => new BoxProvider(tokens, ProviderLocation.Dest, new BoxProviderOptions(BoxApi.BoxTargetType.Relative, _name, false), log));
                case "Dropbox": // the Dropbox stand-in keeps the Dropbox in DropboxRootFolder, else in %TEMP%/Dropbox
                    return (made(ConfigurationManager.AppSettings["DropboxRootFolder"] ?? Path.Combine(Path.GetTempPath(), "Dropbox"), _name),
                        log => new DropBoxProvider("/" + _name, tokens, ProviderLocation.Dest, new ProviderOptions(false), log));
                case "GoogleDrive":
                    return (made(CloudStores.Folder("google"), _name),
                        log => new GoogleDriveProvider(_name, tokens, ProviderLocation.Dest, new GoogleDriveProviderOptions(GoogleDriveAPI.GoogleDriveFolderType.RelativeToHome, _name, false), log));
                case "OneDrive":
                    return (made(CloudStores.Folder("graph"), "me", _name),
                        log => new Office365Provider(tokens, ProviderLocation.Dest, new Office365ProviderOptions(OneDriveApi.OneDriveFolderType.RelativeToHome, OneDriveApi.Office365Type.OneDrive, _name, false, null),
                            TransferMetadataDetails.GetDefaultMetadataDetails(), log));
                case "Egnyte":
                    return (made(CloudStores.Folder("egnyte"), "Shared", _name),
                        log => new EgnyteProvider("Shared/" + _name, tokens, ProviderLocation.Dest, new ProviderOptions(false), log));
                case "Procore": // a project of company 1, its Drawings folder
                    return (made(CloudStores.Folder("procore"), _name, "Drawings"),
                        log => new ProcoreProvider(tokens, ProviderLocation.Dest, new ProviderOptions(false), new ProcoreProviderDetails { CompanyId = 1, ProjectId = StoreRequest.NumberOf(_name), Folder = "Drawings" }, log));
                case "BIM360": // a project of the hub "Firm", its top folder "Project Files"
                    return (made(CloudStores.Folder("bim360"), "Firm", _name, "Project Files"),
                        log => new BIM360Provider(tokens, ProviderLocation.Dest, new BIM360ProviderOptions("Project Files", "Firm", "b." + StoreRequest.GuidOf("Firm/" + _name), UnzipOptions.NO_UNZIP, false, null),
                            TransferMetadataDetails.GetDefaultMetadataDetails(), log));
                case "ProjectWise": // datasource "<server folder>:Design", through the file accessor that the task server loads
                    var server = Path.Combine(_root, "pwserver");
                    return (made(server, "Design", "Documents", _name), log =>
                    {
                        var manager = new ProjectFileAccessManager(log);
                        manager.initProjectFileAccessorPlugin("ProjectWise", new Dictionary<string, string>(), log);
                        var accessor = manager.GetProjectAccessor("PROJECTWISE");
                        accessor.InitializeProjectData(new FileAccessorProjectData("Tower", server + ":Design", "prj-1", "alice", "secret"));
                        return new ProjectWiseProvider(ProviderLocation.Dest, new ProjectWiseConnection { fileAccessor = accessor, Server = server, DataSource = "Design", BasePath = @"Documents\" + _name },
                            new ProviderOptions(false), TransferMetadataDetails.GetDefaultMetadataDetails(), log);
                    });
            }
            throw new ArgumentException(kind);
        }

        // As the sync task sets it going: the network folder and the store's folder, their cross demands, the task's snapshot, the engine.
        private SyncEngineResults sync(string kind, SyncEngineDirection direction, string network)
        {
            Action<string, bool> log = (m, visible) => { };
            var options = new SyncOptions
            {
                Direction = direction,
                IncludeSubFolders = true,
                CreateFolders = true,
                PropagateDeletes = true,
                FilterSchemaRules = FileSyncFilterSchema.getFilterSchema(FileSyncFilterSchema.FilterSchemaType.File, new List<string> { "*.txt" }, 30, false)
            };
            var demands = new CrossProviderDemands(new NetworkProvider(network, ProviderLocation.Source, log), store(kind).provider(log), null, options, log);
            var snapshot = new SyncSnapshotStorageController(new SyncSnapshotFileStorage(Path.Combine(_root, "snapshot.json")), kind + " sync task 1", log);
            return new SyncEngine(demands.GetSp1(), demands.GetSp2(), snapshot, () => false, options, log).Synchronize();
        }

        // A sync takes the network's new files up and the store's down, then a file changed on the network up as its new version
        // and one changed in the store down;
        // a sync never deletes, a backup that propagates deletes removes from the store a file deleted on the network, and counts it removed.
        [Theory]
        [InlineData("Box")]
        [InlineData("Dropbox")]
        [InlineData("GoogleDrive")]
        [InlineData("OneDrive")]
        [InlineData("Egnyte")]
        [InlineData("Procore")]
        [InlineData("BIM360")]
        [InlineData("ProjectWise")]
        public void Sync_TakesNewFilesBothWaysAndChangesUp_BackupPropagatesDeletes(string kind)
        {
            var network = Path.Combine(_root, "network");
            write(network, "a.txt", "from the network");
            write(network, Path.Combine("sub", "b.txt"), "from the network's subfolder");
            var storeFolder = store(kind).folder;
            write(storeFolder, Path.Combine("docs", "c.txt"), "from the store");

            sync(kind, SyncEngineDirection.Sync, network);

            Assert.Equal("from the network", File.ReadAllText(Path.Combine(storeFolder, "a.txt")));
            Assert.Equal("from the network's subfolder", File.ReadAllText(Path.Combine(storeFolder, "sub", "b.txt")));
            Assert.Equal("from the store", File.ReadAllText(Path.Combine(network, "docs", "c.txt")));
            Assert.Equal(new[] { "a.txt", "docs/c.txt", "sub/b.txt" }, Directory.GetFiles(network, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(network.Length + 1).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal));

            File.WriteAllText(Path.Combine(network, "a.txt"), "from the network, changed");
            File.SetLastWriteTimeUtc(Path.Combine(network, "a.txt"), DateTime.UtcNow.AddHours(1));
            sync(kind, SyncEngineDirection.Sync, network);

            Assert.Equal("from the network, changed", File.ReadAllText(Path.Combine(storeFolder, "a.txt")));

            File.WriteAllText(Path.Combine(storeFolder, "docs", "c.txt"), "from the store, changed");
            File.SetLastWriteTimeUtc(Path.Combine(storeFolder, "docs", "c.txt"), DateTime.UtcNow.AddHours(2));
            sync(kind, SyncEngineDirection.Sync, network);

            Assert.Equal("from the store, changed", File.ReadAllText(Path.Combine(network, "docs", "c.txt")));

            File.Delete(Path.Combine(network, "sub", "b.txt"));
            var backup = sync(kind, SyncEngineDirection.Backup, network);

            Assert.Equal((1, 0), (backup.removeFromDestSucceededCount, backup.removedFromDestFailedCount));
            Assert.False(File.Exists(Path.Combine(storeFolder, "sub", "b.txt")));
            Assert.Equal("from the store, changed", File.ReadAllText(Path.Combine(storeFolder, "docs", "c.txt")));
        }

        // A backup puts a subfolder's files in the store's folder of that name below its folder, not in a namesake deeper down.
        [Fact]
        public void Backup_PutsASubfoldersFilesInItsOwnFolder_NotInANamesakeDeeperInTheStore()
        {
            var network = Path.Combine(_root, "network");
            write(network, Path.Combine("sub", "b.txt"), "from the network's subfolder");
            var storeFolder = store("Box").folder;
            Directory.CreateDirectory(Path.Combine(storeFolder, "docs", "sub"));

            sync("Box", SyncEngineDirection.Backup, network);

            Assert.Equal("from the network's subfolder", File.ReadAllText(Path.Combine(storeFolder, "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(storeFolder, "docs", "sub", "b.txt")));
        }

        // A file larger than one upload chunk goes up through an upload session, under its own name where that holds a '%'.
        [Fact]
        public void Backup_UploadsALargeFileUnderItsOwnNameToOneDrive()
        {
            var network = Directory.CreateDirectory(Path.Combine(_root, "network")).FullName;
            using (var big = File.Create(Path.Combine(network, "Plan%20A.txt")))
                big.SetLength(50 * 1024 * 1024 + 1);
            var storeFolder = store("OneDrive").folder;

            sync("OneDrive", SyncEngineDirection.Backup, network);

            Assert.Equal(50 * 1024 * 1024 + 1, new FileInfo(Path.Combine(storeFolder, "Plan%20A.txt")).Length);
        }

        // The task's token of the cloud store, valid for an hour.
        internal sealed class Tokens : ITokenDataAccess
        {
            public int WaitTimeInSeconds { get; set; }
            public string OAuthTokenIdentifier => "Cloud";
            public bool HasInvalidToken => false;
            public string PrintableInfo => "cloud token";
            public ITokenResult GetAuthToken() => new TokenResult { Success = true, Token = new Token { AccessToken = "token", ExpireDate = DateTime.UtcNow.AddHours(1) } };
            public ITokenResult RefreshAuthToken(IToken currentToken) => GetAuthToken();
        }
    }
}
