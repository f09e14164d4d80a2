using System;
using System.Collections.Generic;
using System.IO;
using Clarity.FileSync.Engine;
using Clarity.FileSync.Engine.Providers;
using Clarity.FileSync.Engine.SyncSnapshot;
using Clarity.OAuth;
using Clarity.Tests.Shared;
using Dalrafen.FileSync.Engine;
using Dalrafen.FileSync.Engine.Interfaces;
using Xunit;

namespace Clarity.FileSync.Tests
{
    public class CloudSyncTests : IDisposable
    {
        // Not under the temp folder (nor beside the assembly, which may lie there): a provider's clean-up removes the folders it finds there.
        private readonly string _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clarity.FileSync.Tests", "cloud-" + Guid.NewGuid().ToString("N"));
        private readonly string _box;

        public CloudSyncTests()
        {
            _box = Path.Combine(CloudStores.Folder("box"), "Sync" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            foreach (var folder in new[] { _root, _box })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
        }

        private static void write(string folder, string relativePath, string text)
        {
            var path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // As the sync task sets it going: the network folder and the Box folder, their cross demands, the task's snapshot, the engine.
        private SyncEngineResults sync(string network)
        {
            Action<string, bool> log = (m, visible) => { };
            var options = new SyncOptions
            {
                Direction = SyncEngineDirection.Sync,
                IncludeSubFolders = true,
                CreateFolders = true,
                FilterSchemaRules = FileSyncFilterSchema.getFilterSchema(FileSyncFilterSchema.FilterSchemaType.File, new List<string> { "*.txt" }, 30, false)
            };
            var box = new BoxProvider(new Tokens(), ProviderLocation.Dest, new BoxProviderOptions(BoxApi.BoxTargetType.Relative, Path.GetFileName(_box), false), log);
            var demands = new CrossProviderDemands(new NetworkProvider(network, ProviderLocation.Source, log), box, null, options, log);
            var snapshot = new SyncSnapshotStorageController(new SyncSnapshotFileStorage(Path.Combine(_root, "snapshot.json")), "box sync task 1", log);
            return new SyncEngine(demands.GetSp1(), demands.GetSp2(), snapshot, () => false, options, log).Synchronize();
        }

        [Fact]
        public void Sync_TakesTheNetworkFilesUpToBox_TheBoxFilesDown_AndChangesUpAgain()
        {
            var network = Path.Combine(_root, "network");
            write(network, "a.txt", "from the network");
            write(network, Path.Combine("sub", "b.txt"), "from the network's subfolder");
            write(_box, Path.Combine("docs", "c.txt"), "from Box");

            sync(network);

            Assert.Equal("from the network", File.ReadAllText(Path.Combine(_box, "a.txt")));
            Assert.Equal("from the network's subfolder", File.ReadAllText(Path.Combine(_box, "sub", "b.txt")));
            Assert.Equal("from Box", File.ReadAllText(Path.Combine(network, "docs", "c.txt")));

            // a file changed on the network since goes up again as a new version of the Box file
            File.WriteAllText(Path.Combine(network, "a.txt"), "from the network, changed");
            File.SetLastWriteTimeUtc(Path.Combine(network, "a.txt"), DateTime.UtcNow.AddHours(1));

            sync(network);

            Assert.Equal("from the network, changed", File.ReadAllText(Path.Combine(_box, "a.txt")));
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
