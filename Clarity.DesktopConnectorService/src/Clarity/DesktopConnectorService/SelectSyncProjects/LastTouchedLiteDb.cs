/*
 * Keeps a LiteDB file of recently used hub/project subscriptions ordered by SortOrder, with 0 the
 * most recently touched and the highest value next to be evicted. Init reconciles the stored list
 * with the valid subscriptions it is given and trims it to a capacity: the connector's maximum
 * project count minus the invalid subscriptions. GetTouchChanges previews a touch. SaveTouch
 * applies one, moving an existing entry to the top or inserting a new one at 0 after evicting the
 * last entry when full. Helpers open extra connections on the same file.
 */
using Clarity.DesktopConnectorService.DesktopConnector;
using LiteDB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Clarity.DesktopConnectorService.SelectSyncProjects
{
    class LastTouchedLiteDb
    {
        private Action<string, bool> logF;

        private static readonly string databaseName = "touched_dc_projects-cache.db";

        private readonly string _databaseLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeDor Technologies", "Clarity", databaseName);
        private readonly string _databaseDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelbeDor Technologies", "Clarity");
        private readonly string tableName = "touched_projects";
        /// <summary>
        /// Zero or below turns off every capacity check and eviction in this class.
        /// </summary>
        protected int capacity = -1;

        public LastTouchedLiteDb(Action<string, bool> logF)
        {
            // Provisional value; Init recomputes it after subtracting invalid subscriptions.
            capacity =  DesktopConnUtils.GetDesktopConnectorMaximumProjectCount();
            this.logF = logF;
            // A failure to create the folder is only logged, so construction never throws for it.
            try
            {
                if (!Directory.Exists(_databaseDirectory))
                {
                    logF?.Invoke("Creating Directory: " + _databaseDirectory, true);
                    Directory.CreateDirectory(_databaseDirectory);
                }
            }
            catch (Exception ex)
            {
                logF?.Invoke($"Unable to create touched projects database directory: {_databaseDirectory}. Error: {ex}", true);
            }
        }


        private LiteDatabase ConnectDb()
        {
            try
            {
                var db = new LiteDatabase(LiteDatabaseConnectionString.Create(_databaseLocation));

                if (db == null)
                {
                    logF?.Invoke("No valid Clarity Touched Projects database to read here: " + _databaseLocation + "!", true);
                }
                else
                {
                    logF?.Invoke("Read Clarity Touched Projects database: " + _databaseLocation, true);
                }

                return db;
            }
            catch (Exception ex)
            {
                logF?.Invoke($"Unable to open/create touched projects database: {_databaseLocation}. Error: {ex}", true);
                // Rethrows after logging, so callers see the open failure.
                throw;
            }
        }

        private ILiteCollection<AutodeskProjectSubscriptionModel> GetCollectionSubscriptions(LiteDatabase db)
        {
            return db.GetCollection<AutodeskProjectSubscriptionModel>(tableName, BsonAutoId.ObjectId);
        }

        private ILiteQueryable<AutodeskProjectSubscriptionModel> GetCollectionSubscriptionsOrdered(LiteDatabase db)
        {
            return db.GetCollection<AutodeskProjectSubscriptionModel>(tableName).Query().OrderBy(x => x.SortOrder);
        }

        private ILiteQueryable<AutodeskProjectSubscriptionModel> GetCollectionSubscriptionsOrderedDesc(LiteDatabase db)
        {
            return db.GetCollection<AutodeskProjectSubscriptionModel>(tableName).Query().OrderByDescending(x => x.SortOrder);
        }

        public void Init(AutodeskSubscriptionByStatus projectsByStatus)
        {
            // Example: a maximum of 50 with 3 invalid subscriptions gives a capacity of 47.
            capacity = DesktopConnUtils.GetDesktopConnectorMaximumProjectCount() - projectsByStatus.InvalidSubscriptions.Count;

            using (var db = ConnectDb())
            {
                var col = GetCollectionSubscriptions(db);

                if (col.Count() > 0)
                {
                    // Overflow cleanup runs on its own connection and transaction, so the
                    // collection handle is fetched again afterwards.
                    if (capacity > 0 && col.Count() > capacity)
                    {
                        //CAPACITY OVERFLOW
                        CapacityOverflowHandling(projectsByStatus);
                        col = GetCollectionSubscriptions(db);
                    }

                    // subscriptions that Autodesk identified as unsubscribed will be removed
                    mergeCollections(projectsByStatus.ValidSubscriptions);

                    // After merging, the list can still exceed capacity when more subscriptions
                    // were added than removed; this throws rather than trims.
                    if (capacity > 0 && col.Count() > capacity)
                    {
                        throw new IndexOutOfRangeException($"Unable to add new items to the list because the working capacity of {capacity} has been reached!");
                    }

                    var sb = new StringBuilder();
                    sb.AppendLine($"{col.Count()} valid projects found in touched projects database.");
                    foreach (var pi in col.FindAll())
                    {
                        sb.AppendLine($"Valid Project: {pi.HubName} - {pi.ProjectName}");
                    }

                    if (projectsByStatus.InvalidSubscriptions.Count > 0)
                    {
                        sb.AppendLine($"{projectsByStatus.InvalidSubscriptions.Count} invalid projects were found in touched projects database.");
                        foreach (var pi in projectsByStatus.InvalidSubscriptions)
                        {
                            sb.AppendLine($"Invalid Project: {pi.HubName} - {pi.ProjectName}");
                        }
                    }

                    logF?.Invoke(sb.ToString(), false);
                }
                else
                {
                    var size = col.Count();
                    int num = 0;
                    // An empty database is seeded in the given order with SortOrder 0, 1, 2 and so
                    // on, so the first valid subscription ranks as most recent.
                    foreach (var item in projectsByStatus.ValidSubscriptions)
                    {
                        item.SortOrder = size;
                        if (col.Upsert(item))
                        {
                            num++;
                        }
                        size++;
                    }

                    // No trimming happens in this branch, so too many valid subscriptions throws
                    // after they are already stored.
                    if (capacity > 0 && col.Count() > capacity)
                    {
                        throw new IndexOutOfRangeException($"Unable to add new items to the list because the working capacity of {capacity} has been reached!");
                    }

                    var sb = new StringBuilder();
                    sb.AppendLine($"{col.Count()} projects found in touched projects database.");
                    foreach (var pi in col.FindAll())
                    {
                        sb.AppendLine($"Project: {pi.HubName} - {pi.ProjectName}");
                    }

                    logF?.Invoke(sb.ToString(), false);
                }
            }
        }

        /// <summary>
        /// Runs four steps in one transaction, rolled back and rethrown on any error. It deletes
        /// entries found only among invalid subscriptions, matched by DbId. It deletes hub/project
        /// duplicates, keeping the lowest SortOrder. It deletes from the highest SortOrder until
        /// the count equals capacity. It then renumbers the rest from 0 with no gaps.
        /// </summary>
        private void CapacityOverflowHandling(AutodeskSubscriptionByStatus projectsByStatus)
        {
            using (var db = ConnectDb())
            {
                try
                {
                    db.BeginTrans();
                    var dbCol = GetCollectionSubscriptions(db);

                    logF?.Invoke("Removing excess entries from touched projects database.", false);
                    // Remove items from the DB which are only in the invalid subscriptions list 
                    var removed = dbCol.FindAll()
                        .Where(x => !projectsByStatus.ValidSubscriptions.Any(v => v.DbId == x.DbId) && projectsByStatus.InvalidSubscriptions.Any(v => v.DbId == x.DbId)).ToList();
                    foreach (var item in removed)
                    {
                        dbCol.Delete(item.DbId);
                    }

                    // Remove duplicates
                    var dups = dbCol.FindAll()
                                .ToList()
                                .GroupBy(x => new { x.HubName, x.ProjectName })
                                .Where(g => g.Count() > 1)
                                .ToList();
                    int duplicatesRemoved = 0;
                    foreach (var group in dups)
                    {
                        var keep = group.OrderBy(x => x.SortOrder).First();
                        foreach (var dup in group.Where(x => x != keep).ToList())
                        {
                            dbCol.Delete(dup.DbId);
                            duplicatesRemoved++;
                        }
                    }

                    // Remove from the end of the list whatever is needed to bring the total back in line
                    var projectsInDb = dbCol.FindAll().ToList();
                    // Example: capacity 5 with 8 rows left gives 3, so the three highest-SortOrder
                    // rows are deleted.
                    int totalToRemove = projectsInDb.Count() - capacity;
                    foreach (var item in projectsInDb.OrderByDescending(x => x.SortOrder).ToList())
                    {
                        if (totalToRemove <= 0)
                        {
                            break;
                        }

                        if (!removed.Contains(item))
                        {
                            dbCol.Delete(item.DbId);
                            totalToRemove--;
                        }
                    }

                    // Renumbering closes gaps left by deletions, so later shifting and eviction by
                    // highest SortOrder work on a contiguous 0..n-1 range.
                    var sortedList = dbCol.FindAll().OrderBy(x => x.SortOrder).ToList();
                    int sortOrder = 0;
                    foreach (var item in sortedList)
                    {
                        item.SortOrder = sortOrder;
                        dbCol.Update(item);
                        sortOrder++;
                    }

                    db.Commit();
                }
                catch
                {
                    db.Rollback();
                    throw;
                }
            }

        }

        /// <summary>
        /// Computes the effect of SaveTouch without writing. An entry matching hub and project
        /// case-insensitively is reported as moved to top. Otherwise the item is reported as added,
        /// and the highest-SortOrder entry is reported as removed when the list is exactly at
        /// capacity.
        /// </summary>
        public TouchChanges<AutodeskProjectSubscriptionModel> GetTouchChanges(AutodeskProjectSubscriptionModel item)
        {
            var changedItems = new TouchChanges<AutodeskProjectSubscriptionModel>();

            using (var db = ConnectDb())
            {
                var col = GetCollectionSubscriptions(db);
                var existingItem = GetExistingEntry(item.HubName, item.ProjectName, col);

                if (existingItem != null)
                {
                    changedItems.MovedToTop.Add(existingItem);
                }
                else
                {
                    //remove item from the DesktopConnector and add new to the top
                    if (capacity > 0 && col.Count() == capacity)
                    {
                        var last = GetCollectionSubscriptionsOrderedDesc(db).FirstOrDefault();
                        changedItems.RemovedItems.Add(last);
                    }

                    changedItems.AddedItems.Add(item);
                }
            }

            return changedItems;
        }

        /// <summary>
        /// Returns true whenever it finishes; failures surface as exceptions.
        /// </summary>
        public bool SaveTouch(AutodeskProjectSubscriptionModel item)
        {
            using (var db = ConnectDb())
            {
                var col = GetCollectionSubscriptions(db);
                // Check if the item already exists
                var existingItem = GetExistingEntry(item.HubName, item.ProjectName, col);
                if (existingItem != null)
                {
                    // moveToTop opens another connection and matches hub and project with exact
                    // case, so an entry found here only case-insensitively keeps its position.
                    moveToTop(item);
                }
                else
                {
                    //remove item from the DesktopConnector and add new to the top
                    if (capacity > 0 && col.Count() == capacity)
                    {
                        // Evicts the highest SortOrder, the least recently touched entry, before
                        // making room at the top.
                        var last = GetCollectionSubscriptionsOrderedDesc(db).FirstOrDefault();
                        col.Delete(last.DbId);
                    }

                    shiftCollectionForItem(col, item);

                    // Can still be over capacity when the list was already above it, since only
                    // one entry is evicted.
                    if (capacity > 0 && col.Count() > capacity)
                    {
                        throw new IndexOutOfRangeException($"Unable to add new items to the list because the working capacity of {capacity} has been reached!");
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Makes the stored list match items: stored entries not in items are deleted, and missing
        /// ones are inserted at the top. Except uses the model's default equality, so what counts
        /// as the same entry depends on AutodeskProjectSubscriptionModel.
        /// </summary>
        private void mergeCollections(IList<AutodeskProjectSubscriptionModel> items)
        {
            using (var db = ConnectDb())
            {
                var col = GetCollectionSubscriptions(db);
                var dbItems = col.FindAll().ToList();

                var itemsToDelete = dbItems.Except(items).ToList();
                // Reversed because each insert lands at SortOrder 0. For new A then B, B goes in
                // first, then A lands at 0 and pushes B to 1, keeping A ahead.
                var itemsToAdd = items.Except(dbItems).Reverse().ToList();

                foreach (var item in itemsToDelete)
                {
                    col.Delete(item.DbId);
                }

                foreach (var item in itemsToAdd)
                {
                    shiftCollectionForItem(col, item);
                }
            }
        }

        /// <summary>
        /// Reads a snapshot of all rows, then sets each matching stored row to its snapshot
        /// SortOrder plus one. Orders 0, 1, 2 become 1, 2, 3 whatever the update order, and the new
        /// item goes in at 0. Rows match on project name plus either equal hub ids, when both have
        /// one, or equal hub names.
        /// </summary>
        private void shiftCollectionForItem(ILiteCollection<AutodeskProjectSubscriptionModel> collection, AutodeskProjectSubscriptionModel item)
        {
            foreach (var projectInList in collection.FindAll().ToList())
            {
                var itemMatch = collection.FindOne(x => projectInList.ProjectName == x.ProjectName && ((projectInList.HasHubId && x.HasHubId && projectInList.HubId == x.HubId) || projectInList.HubName == x.HubName));
                itemMatch.SortOrder = projectInList.SortOrder + 1;
                collection.Update(itemMatch);
            }

            item.SortOrder = 0;
            collection.Insert(item);
        }

        private static AutodeskProjectSubscriptionModel GetExistingEntry(string hubName, string projectName, ILiteCollection<AutodeskProjectSubscriptionModel> col)
        {
            // Compares hub and project names case-insensitively and returns the first match, or
            // null.
            var list = col.Query().Where(x => x.HubName.Equals(hubName, StringComparison.InvariantCultureIgnoreCase) && x.ProjectName.Equals(projectName, StringComparison.InvariantCultureIgnoreCase));
            return list.FirstOrDefault();
        }

        /// <summary>
        /// Moves the exactly matching entry to SortOrder 0 and adds one to every entry ranked above
        /// it; entries below keep their values. Example: moving the entry at 3 among 0 to 4 turns
        /// 0, 1, 2 into 1, 2, 3, sets the moved entry to 0 and leaves 4 alone. An entry already at
        /// 0 is untouched.
        /// </summary>
        private void moveToTop(AutodeskProjectSubscriptionModel item)
        {
            using (var db = ConnectDb())
            {
                var col = GetCollectionSubscriptions(db);
                // Check if the item already exists
                var itemToMove = col.FindOne(x => item.ProjectName == x.ProjectName && item.HubName == x.HubName);
                if (itemToMove == null)
                {
                    return;
                }
                var startIndex = itemToMove.SortOrder;

                // Read before any update, so each shifted row gets its old value plus one.
                var listToShift = col.Find(x => x.SortOrder < startIndex).ToList();

                if (itemToMove != null)
                {
                    // Shift down
                    if (itemToMove.SortOrder != 0)
                    {
                        foreach (var projectInList in listToShift)
                        {
                            var itemMatch = col.FindOne(x => projectInList.ProjectName == x.ProjectName && projectInList.HubName == x.HubName);
                            itemMatch.SortOrder = projectInList.SortOrder + 1;
                            col.Update(itemMatch);
                        }
                        // Move to the top
                        itemToMove.SortOrder = 0;
                        col.Update(itemToMove);
                    }
                }
            }
        }
    }
}
