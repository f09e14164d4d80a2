/*
 * Runs an Aconex backup into a network folder twice and checks which register documents arrive and
 * that a revised one replaces its copy. Each test instance gets its own root folder and a random
 * project number, and fills that project's register folder under CloudStores' aconex folder;
 * Dispose deletes both. The local backup function builds the provider pair, snapshot controller
 * and engine anew on every call, so the two runs share only the register, the network folder and
 * the snapshot file under the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Clarity.FileSync.Engine;
using Clarity.FileSync.Engine.Providers;
using Clarity.FileSync.Engine.SyncSnapshot;
using Clarity.Tests.Shared;
using Dalrafen.FileSync.Engine;
using Dalrafen.FileSync.Engine.Interfaces;
using Xunit;

namespace Clarity.FileSync.Tests
{
    public class AconexSyncTests : IDisposable
    {
        // Not under the temp folder (nor beside the assembly, which may lie there): a provider's clean-up removes the folders it finds there.
        private readonly string _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clarity.FileSync.Tests", "aconex-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A random project number keeps each test instance's register folder apart; Next's upper
        /// bound is exclusive, so the number always has six digits.
        /// </summary>
        private readonly string _project = new Random().Next(100000, 999999).ToString();
        private readonly string _register;

        public AconexSyncTests()
        {
            // This is set here and not in the field initialiser because it reads _project, an
            // instance field, which a field initialiser cannot use.
            _register = Path.Combine(CloudStores.Folder("aconex"), _project);
        }

        public void Dispose()
        {
            // Either folder may be missing if the test stopped before creating it, hence the
            // checks before deleting.
            foreach (var folder in new[] { _root, _register })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
        }

        // As the sync task sets a backup from Aconex going: the register's documents that the query finds arrive in the network
        // folder, and in the next backup a document revised in the register.
        [Fact]
        public void Backup_BringsTheRegistersDocumentsThatTheQueryFinds()
        {
            Directory.CreateDirectory(Path.Combine(_register, "A-101"));
            File.WriteAllText(Path.Combine(_register, "A-101", "A101.dwg"), "drawing A101");
            Directory.CreateDirectory(Path.Combine(_register, "S-201"));
            File.WriteAllText(Path.Combine(_register, "S-201", "S201.pdf"), "sheet S201");
            var network = Path.Combine(_root, "network");
            // Both the message and its visibility flag are dropped.
            Action<string, bool> log = (m, visible) => { };
            var options = new SyncOptions
            {
                Direction = SyncEngineDirection.Backup,
                IncludeSubFolders = true,
                CreateFolders = true,
                FilterSchemaRules = FileSyncFilterSchema.getFilterSchema(FileSyncFilterSchema.FilterSchemaType.File, new List<string> { "*.*" }, 30, false)
            };
            // The query matches file names against *.dwg, so S201.pdf stays behind, as the first
            // assertion checks.
            var query = new List<AconexProviderOptions.AconexQuery> { new AconexProviderOptions.AconexQuery { id = "filename", queryOperator = "=", value = "*.dwg" } };
            // Each call builds every object again, so nothing but the folders and the snapshot
            // file carries over from one backup to the next.
            void backup()
            {
                var aconex = new AconexProvider(new CloudSyncTests.Tokens(), ProviderLocation.Source,
                    new AconexProviderOptions(_project, "ea1", "", false, query, new List<AconexProviderOptions.AconexField>(), null), null, log);
                var demands = new CrossProviderDemands(aconex, new NetworkProvider(network, ProviderLocation.Dest, log), null, options, log);
                var snapshot = new SyncSnapshotStorageController(new SyncSnapshotFileStorage(Path.Combine(_root, "snapshot.json")), "aconex backup task 1", log);
                new SyncEngine(demands.GetSp1(), demands.GetSp2(), snapshot, () => false, options, log).Synchronize();
            }

            backup();

            // The whole tree is listed, so this also proves that A101.dwg lands at the network
            // root rather than in an A-101 subfolder, and that nothing else arrives.
            Assert.Equal(new[] { Path.Combine(network, "A101.dwg") }, Directory.GetFiles(network, "*", SearchOption.AllDirectories));
            Assert.Equal("drawing A101", File.ReadAllText(Path.Combine(network, "A101.dwg")));

            File.WriteAllText(Path.Combine(_register, "A-101", "A101.dwg"), "drawing A101, revised");
            // Moving the write time an hour ahead keeps it from matching the time the first backup
            // saw, whatever the clock's resolution.
            File.SetLastWriteTimeUtc(Path.Combine(_register, "A-101", "A101.dwg"), DateTime.UtcNow.AddHours(1));
            backup();

            Assert.Equal("drawing A101, revised", File.ReadAllText(Path.Combine(network, "A101.dwg")));
        }
    }
}
