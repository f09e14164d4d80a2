/*
 * Exercises the local store that keeps projects ordered by when they were last touched, the
 * capacity limit taken from the desktop connector utilities, the change summary that tells whether
 * a dialog has work, and the version check read from the registry. Each test gets its own
 * temporary folder, created with the class instance and deleted in Dispose. Every store built by
 * NewStore writes its database into that folder, so StoredOrder can read the projects back by sort
 * order. The version test writes an uninstall entry to the registry and removes it in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Clarity.DesktopConnectorService.DesktopConnector;
using Clarity.DesktopConnectorService.SelectSyncProjects;
using LiteDB;
using Microsoft.Win32;
using Xunit;

namespace Clarity.Tests
{
    public class DesktopConnectorTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named folder for each test, since xUnit builds a new instance of the class
        /// for every test; Dispose deletes it recursively along with the database inside.
        /// </summary>
        readonly string _temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DesktopConnectorTests-" + Guid.NewGuid())).FullName;
        readonly List<string> _log = new List<string>();

        public void Dispose() => Directory.Delete(_temp, true);

        // The store's file lies in the user's profile; the tests point it at a temporary file.
        LastTouchedLiteDb NewStore()
        {
            // Log messages are collected in _log, and the boolean passed with each message is
            // dropped.
            var store = new LastTouchedLiteDb((m, b) => _log.Add(m));
            // Sets the private field by reflection after construction, so every later store call
            // uses the temporary file; stores in these tests must come from NewStore rather than
            // the bare constructor.
            typeof(LastTouchedLiteDb).GetField("_databaseLocation", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(store, Path.Combine(_temp, "touched.db"));
            return store;
        }

        string[] StoredOrder()
        {
            // Opens the file read-only, so this check doesn't hold it for writing between store
            // calls.
            using (var db = new LiteDatabase(LiteDatabaseConnectionString.CreateReadOnly(Path.Combine(_temp, "touched.db"))))
            {
                return db.GetCollection<AutodeskProjectSubscriptionModel>("touched_projects").FindAll()
                    .OrderBy(x => x.SortOrder).Select(x => x.ToString()).ToArray();
            }
        }

        static AutodeskSubscriptionByStatus Valid(params string[] projects)
        {
            var status = new AutodeskSubscriptionByStatus();
            status.ValidSubscriptions.AddRange(projects.Select(p => new AutodeskProjectSubscriptionModel("Hub", p)));
            return status;
        }

        [Fact]
        public void TouchedProjectsMoveToTheTopOfTheStore()
        {
            var store = NewStore();
            store.Init(Valid("A", "B", "C"));
            Assert.Equal(new[] { "Hub-A", "Hub-B", "Hub-C" }, StoredOrder());

            // The lookup ignores case: HUB/c matches the stored Hub-C, which is reported as moved
            // rather than added.
            var changes = store.GetTouchChanges(new AutodeskProjectSubscriptionModel("HUB", "c"));
            Assert.Equal("Hub-C", changes.MovedToTop.Single().ToString());
            Assert.Empty(changes.AddedItems);

            store.SaveTouch(new AutodeskProjectSubscriptionModel("Hub", "C"));
            Assert.Equal(new[] { "Hub-C", "Hub-A", "Hub-B" }, StoredOrder());

            // A project that Init never listed is still saved, and it goes on top.
            store.SaveTouch(new AutodeskProjectSubscriptionModel("Hub", "D"));
            Assert.Equal(new[] { "Hub-D", "Hub-C", "Hub-A", "Hub-B" }, StoredOrder());

            // a later start merges what the desktop connector holds: B is gone, E is new and goes on top
            NewStore().Init(Valid("A", "C", "D", "E"));
            // D and C keep their touched order above A, and E, which the store did not hold, lands
            // above all of them.
            Assert.Equal(new[] { "Hub-E", "Hub-D", "Hub-C", "Hub-A" }, StoredOrder());
        }

        [Fact]
        public void AtCapacityANewProjectPushesOutTheLastTouched()
        {
            // The limit comes from the utility rather than a literal, so the test follows whatever
            // count it returns.
            var capacity = DesktopConnUtils.GetDesktopConnectorMaximumProjectCount();
            var store = NewStore();
            store.Init(Valid(Enumerable.Range(0, capacity).Select(i => "P" + i).ToArray()));

            var changes = store.GetTouchChanges(new AutodeskProjectSubscriptionModel("Hub", "New"));
            // With a full store, the bottom entry is the one reported for removal; for example,
            // with a capacity of 5 that entry is Hub-P4.
            Assert.Equal("Hub-P" + (capacity - 1), changes.RemovedItems.Single().ToString());
            Assert.Equal("Hub-New", changes.AddedItems.Single().ToString());

            store.SaveTouch(new AutodeskProjectSubscriptionModel("Hub", "New"));
            var order = StoredOrder();
            Assert.Equal(capacity, order.Length);
            Assert.Equal("Hub-New", order.First());
            // After the save the count stays at capacity, and the old second-to-last entry,
            // P(capacity-2), becomes the bottom.
            Assert.Equal("Hub-P" + (capacity - 2), order.Last());
        }

        [Fact]
        public void MoreValidProjectsThanTheCapacityAreRefused()
        {
            var capacity = DesktopConnUtils.GetDesktopConnectorMaximumProjectCount();
            // Init given one valid project more than the limit throws IndexOutOfRangeException
            // instead of trimming the list.
            Assert.Throws<IndexOutOfRangeException>(() =>
                NewStore().Init(Valid(Enumerable.Range(0, capacity + 1).Select(i => "P" + i).ToArray())));
        }

        [Fact]
        public void TouchChangesTellWhetherTheDialogHasWork()
        {
            var moved = new TouchChanges<string>();
            Assert.False(moved.HasChanges());
            moved.MovedToTop.Add("a");
            Assert.True(moved.HasChanges());
            // A move alone counts for HasChanges but not for HasDialogChanges, while a removal
            // counts for both.
            Assert.False(moved.HasDialogChanges());

            var removed = new TouchChanges<string>();
            removed.RemovedItems.Add("b");
            Assert.True(removed.HasDialogChanges());

            // With AddedItems set to null, HasChanges is false even though RemovedItems still
            // holds an entry.
            removed.AddedItems = null;
            Assert.False(removed.HasChanges());
        }

        // The version comes from the installer's uninstall entry (Mono keeps the registry in files).
        [Theory]
        [InlineData("16.10.1.0", false)]
        [InlineData("16.11.0.2", true)]
        [InlineData("17.0.0.0", true)]
        [InlineData("16", true)]
        [InlineData("x.y", true)]
        public void HomeScreenButtonsFromDesktopConnector16_11(string version, bool supported)
        {
            const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ClarityTestsDesktopConnector";
            using (var entry = Registry.LocalMachine.CreateSubKey(key))
            {
                // The entry carries the display name and version that GetDesktopConnectorVersion
                // is checked to return unchanged.
                entry.SetValue("DisplayName", "Autodesk Desktop Connector");
                entry.SetValue("DisplayVersion", version);
            }

            try
            {
                Assert.Equal(version, DesktopConnectorVersion.GetDesktopConnectorVersion());
                Assert.Equal(supported, DesktopConnectorVersion.SupportsHomeScreenButtons());
            }
            finally
            {
                // Removes the entry even when an assertion fails, so the next case starts from a
                // clean key.
                Registry.LocalMachine.DeleteSubKeyTree(key);
            }
        }
    }
}
