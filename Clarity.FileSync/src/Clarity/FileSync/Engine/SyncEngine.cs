/*
 * Runs a file synchronization between two ISyncProvider instances, either as a one-way backup or a
 * two-way sync, chosen by the options' Direction. Synchronize checks the providers and then calls
 * SyncOneWay or SyncBiDirectional. Once either has been called, its finally block finalizes and
 * logs the results, calls Cleanup on both providers and resets the state to Ready. Each direction
 * enumerates and filters files and may create folders first. It then has
 * SyncSnapshotController.DetermineSync give every file a Status against the last stored snapshot,
 * acts on each file one by one or through Parallel.ForEach, moves metadata for the changed files,
 * and writes new snapshots. The fields total and current feed Progress. _syncState is shared by
 * Cancel, IsCancelling and the poller started by startCancel, and the transfer loops stop once it
 * reads as cancelling.
 */
using Dalrafen.FileSync.Engine.Interfaces;
using Clarity.FileSync.Engine.Providers;
using Clarity.FileSync.Engine.SyncSnapshot;
using Clarity.FileSync.Filtering;
using Clarity.PluginAPI.TaskErrorCodes;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Clarity.FileSync.FileSyncLocationConsts;
using Dalrafen.FileSync.Engine;
using Dalrafen.FileSync;
using Task = System.Threading.Tasks.Task;

namespace Clarity.FileSync.Engine
{
    /// <summary>Main class controlling the Sync process over different providers. <Source, Dest , File type></summary>
    public class SyncEngine
    {
        // fields
        private SyncEngineState _syncState;
        /// <summary>
        /// Copied once in the constructor and used for dispatch and reporting; GetCompareString
        /// reads _syncOptions.Direction instead, so the two agree only while the options object
        /// keeps the same Direction.
        /// </summary>
        private SyncEngineDirection _syncDirection; // Flag for direction of sync - backup one way or bidirectional sync
        /// <summary>
        /// May be null: Synchronize only logs its absence, and every later use goes through ?. so
        /// snapshot reads and writes are then skipped.
        /// </summary>
        private SyncSnapshotStorageController _snapshotStorage; // store of the last comparison for the job
        /// <summary>
        /// The first argument is the message; the second is the flag that log() passes through as
        /// "ui", true for user-facing progress lines and false for detail lines.
        /// </summary>
        private Action<string, bool> _logF;
        private SyncOptions _syncOptions;
        /// <summary>
        /// May be null; IsCancelling calls it only when it is set, and a true result moves the
        /// engine into the Cancelling state.
        /// </summary>
        private Func<bool> _checkTaskKilled;        // a function that can check if  a stop job request was submitted
        private ISyncProvider _syncSource;
        private ISyncProvider _syncTarget;
        /// <summary>
        /// Denominator for Progress; it is reset by createFolders and by each transfer phase, so it
        /// always describes the phase currently running.
        /// </summary>
        private long total;
        /// <summary>
        /// Starts at 1 in every phase and is incremented after each item, with
        /// Interlocked.Increment in parallel loops so concurrent workers do not lose counts.
        /// </summary>
        private long current;
        /// <summary>
        /// Returns 0 when total is 0 so a phase that has not started never divides by zero; for
        /// example total 4 and current 3 give 0.75.
        /// </summary>
        public double Progress { get { if (total == 0) return 0d; return (double)current / total; } }
        /// <summary>
        /// Same ratio scaled to a percentage: total 4 and current 3 give 75.
        /// </summary>
        public double ProgressInPercentage { get { if (total == 0) return 0d; return ((double)current / total) * 100d; } }

        // constructor
        public SyncEngine(ISyncProvider syncSource, ISyncProvider syncTarget, SyncSnapshotStorageController metadataStorage, Func<bool> checkTaskKilled, SyncOptions syncOptions, Action<string, bool> logF)
        {
            // No argument is checked here; Synchronize rejects a null source or target later, but
            // syncOptions must not be null because Direction is read from it below.
            _syncOptions = syncOptions;
            _checkTaskKilled = checkTaskKilled;
            _syncSource = syncSource;
            _syncTarget = syncTarget;
            _syncDirection = syncOptions.Direction;
            _snapshotStorage = metadataStorage;
            _logF = logF;
        }

        /// <summary>Sync Task flow entry point function</summary>
        public SyncEngineResults Synchronize()
        {
            // A missing snapshot store is not an error: the sync goes on and DetermineSync
            // receives null as the previous snapshot.
            if (_snapshotStorage == null)
                log("No sync snapshot storage of last sync specified!", false);

            // These checks throw before the try block, so no finally cleanup runs and the state is
            // left unchanged.
            if (_syncSource == null)
                throw new InvalidOperationException("No sync source specified!");
            if (_syncTarget == null)
                throw new InvalidOperationException("No sync target specified!");
            // Only the source provider is asked whether it supports the direction; a refusal
            // becomes a ClarityException with INVALID_SYNC_CONFIG.
            if (!_syncSource.SupportsSyncDirection(_syncDirection))
                throw new ClarityException($"{_syncDirection} Synchronization option is supported for {_syncSource} settings!", ClarityErrorCode.INVALID_SYNC_CONFIG);
            // Sends the HTML header from GetCompareString as a user-facing message before any
            // enumeration starts.
            _logF?.Invoke(GetCompareString(), true);

            // Only a notice; the stored snapshot itself is fetched later inside the direction
            // methods.
            if (_snapshotStorage != null && !_snapshotStorage.IsEmpty())
            {
                log("Using sync snapshot storage comparison", true);
            }
            // Stays null if the direction method throws, and the finally block tests for null
            // before using it.
            SyncEngineResults engineResults = null;
            try
            {
                // Backup runs the one-way flow and Sync the two-way flow; any other enum value is
                // rejected as an invalid configuration.
                switch (_syncDirection)
                {
                    case SyncEngineDirection.Backup:
                        engineResults = SyncOneWay();
                        break;
                    case SyncEngineDirection.Sync:
                        engineResults = SyncBiDirectional();
                        break;
                    default:
                        throw new ClarityException($"Invalid sync direction input: {_syncDirection}!", ClarityErrorCode.INVALID_SYNC_CONFIG);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the OperationCanceledException thrown on cancellation,
                // is logged through the shared handler and then rethrown with "throw;", which
                // keeps the original stack trace.
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error in sync", ex,
                (m, v) =>
               {
                   log(m, v);
               });
                throw;
            }
            finally
            {
                // Runs on success and on failure, so partial results from a failed run are still
                // finalized and reported whenever a results object exists.
                engineResults?.FinalizeResults();


                // Result lines are sent as user-facing messages only when not in report-only mode;
                // in report-only mode they go to the detail log.
                if (engineResults != null)
                    foreach (var item in engineResults?.OutputResults())
                    {
                        log(item, !_syncOptions.ReportOnly);
                    }

                // Both providers are cleaned up even after an exception, and the state ends as
                // Ready even when the run was cancelled.
                _syncSource.Cleanup();
                _syncTarget.Cleanup();
                SetState(SyncEngineState.Ready);
            }

            // Falls back to an empty results object, with the same non-UI logging callback, when
            // no direction method produced one.
            return engineResults ?? new SyncEngineResults(msg =>
            {
                _logF.Invoke(msg, false);
            });
        }
        private SyncEngineResults SyncOneWay()
        {
            // Collects per-file transfer results, added under a lock by syncOneWayAction; it being
            // non-empty is what opens the metadata and snapshot steps in Phase 4.
            List<FileTransferResults> syncTransferResults = new List<FileTransferResults>();
            SetState(SyncEngineState.Scanning);
            // The results object writes its own messages to the detail log (ui = false).
            var engineResults = new SyncEngineResults(msg =>
            {
                _logF.Invoke(msg, false);
            });

            log("  ✓ Phase 1: Source and Destination Discovery", true);
            //enumerate items to be synced
            log("Enumerating source files", true);
            // Source files are enumerated first; an empty source ends the backup at once, before
            // the destination is read or any snapshot or fingerprint is written.
            IList<IFileSync> sourceFiles = _syncSource.EnumerateItems(_syncOptions.IncludeSubFolders);
            if (sourceFiles.Count == 0)
            {
                log($"No Source files exist in the {_syncSource.LocationType} source location to backup!", true);
                Thread.Sleep(100);
                // Returns the empty results; Synchronize's finally block still cleans up and
                // resets the state.
                return engineResults;
            }
            // Checks only the first file's required fields and throws a ClarityException if one is
            // missing.
            validateFiles(sourceFiles, _syncSource.LocationType.ToString());

            //enumerate items to be backedUp
            if (_syncOptions.FilterSchemaRules != null)
            {
                // The filter runs after validation; a file is kept when postFilter returns true,
                // and filter messages go to the detail log.
                sourceFiles = (sourceFiles.Where(f => FileSyncFilter.postFilter(f, _syncOptions.FilterSchemaRules, m => log(m, false)))).ToList();
            }
            // A second early exit for the case where files existed but every one was removed by
            // the filter rules.
            if (sourceFiles.Count == 0)
            {
                log($"All Source files were filtered in the {_syncSource.LocationType} source location to backup!", true);
                Thread.Sleep(100);
                return engineResults;
            }
            // Destination files are never filtered in a backup, so DetermineSync compares the
            // filtered source with the whole destination.
            IList<IFileSync> destFiles = _syncTarget.EnumerateItems(_syncOptions.IncludeSubFolders);
            validateFiles(destFiles, _syncTarget.LocationType.ToString());
            //throw if duplicate naming and no folders
            if (_syncOptions.IncludeSubFolders && !_syncOptions.CreateFolders && _syncTarget.LocationType == LocationType.Aconex)
            {
                // For this flat target, two source files with the same name (for example a/x.pdf
                // and b/x.pdf) would end up at the same place, so the run stops before any
                // transfer.
                if (ContainsDuplicates(sourceFiles, true))
                    throw new ClarityException($"Unable to sync files with duplicate names into a flat structure ({_syncTarget.LocationType})!", ClarityErrorCode.AConexEmptyResult);
            }
            if (_syncOptions.CreateFolders)
            {
                // Folders are created before statuses are decided and files move, so target
                // folders exist when transfers start; no destination file list is passed in the
                // one-way case.
                engineResults = createFolders(ref engineResults, sourceFiles);
            }


            log("  ✓ Phase 2: Determine Syncronization Rules", true);
            //assign sync status to all source and dest files comparing last snapshot to the source and destination locations
            var snapConfig = new SnapshotDetermineSyncOptions
            {
                //want to propegate deleted from source is safe to use
                IncludeSourceDeleted = _syncOptions.PropagateDeletes,
                CreateFolders = _syncOptions.CreateFolders,
                RemoveExtension = _syncTarget.LocationType == LocationType.Aconex,
                SourceReliableSnapshotValues = _syncSource.ReliableSnapshotValuesTypes,
                TargetReliableSnapshotValues = _syncTarget.ReliableSnapshotValuesTypes
            };
            // Sets Status on files in both lists, using the previous snapshot (or null), the
            // folder mappings and snapConfig; deletions on the source are handled only when
            // PropagateDeletes is on.
            SyncSnapshotController.DetermineSync(sourceFiles, destFiles, snapConfig, _snapshotStorage?.Get(), _syncOptions.FolderMappings, (msg) => log(msg, false));
            //if we are not creating folders and there are duplicate file names we need to keep track of them during the backup so as not to overwrite/sync files
            if (!_syncOptions.CreateFolders)
                CountAndMarkDuplicateFileNames(sourceFiles);

            // This count covers only CopyFromThis and UpdateFromThis; BothChangedConflict files
            // are still transferred by syncOneWayAction but are not included in the logged number.
            var copyStateCount = sourceFiles.Count(f => f.Status == SyncEnums.SyncStatus.CopyFromThis || f.Status == SyncEnums.SyncStatus.UpdateFromThis);
            if (copyStateCount > 0)
                log($"Backing up {copyStateCount} files to the destination location!", true);

            //sync files
            SetState(SyncEngineState.TransferingToDest);
            log("  ✓ Phase 3: Starting Backup", true);
            // Destination files that DetermineSync marked Deleted; syncOneWayAction removes them
            // from the target.
            var propagateDeletedFiles = destFiles.Where(x => x.Status == SyncEnums.SyncStatus.Deleted).ToList();
            // One progress step per source file plus one per deletion: for example, 10 source
            // files and 2 deleted targets give total 12.
            total = sourceFiles.Count + propagateDeletedFiles.Count;
            current = 1;
            //existing files
            if (_syncOptions.Parallel)
            {
                // The state must already be TransferingToDest here, because the poller started by
                // startCancel exits as soon as the state is anything else.
                var po = startCancel();
                try
                {
                    // Source files and deleted target files are combined into one list;
                    // syncOneWayAction chooses the action from each file's Status, so the order in
                    // the list does not matter.
                    Parallel.ForEach(
                        sourceFiles
                            .Select(sf => (sf, false))                     // tag as source
                            .Concat(                                      // + deleted target files
                                propagateDeletedFiles.Select(tf => (tf, false))
                            )
                            .ToList()                                     // materialize once, so Parallel.ForEach knows the Count
                        , po, (item) =>
                           {
                               try
                               {
                                   // engineResults and syncTransferResults are locals shared by
                                   // all workers; the list is locked inside syncOneWayAction when
                                   // results are added.
                                   syncOneWayAction(item.Item1, ref engineResults, ref syncTransferResults);
                               }
                               finally
                               {
                                   // The increment sits in finally, so progress advances even when
                                   // a file's action throws.
                                   Interlocked.Increment(ref current);
                               }
                           }
                        );

                }
                catch (OperationCanceledException)
                {
                    // Parallel.ForEach throws OperationCanceledException when the poller cancels
                    // the token; it is rethrown with a user-facing message after the state is set
                    // to Canceled.
                    log("Backup Cancelled", true);
                    SetState(SyncEngineState.Canceled);
                    throw new OperationCanceledException("Backup was cancelled by the user");
                }
            }
            else
            {
                // Sequential mode handles all source files first and deletions afterwards,
                // checking for cancellation after each file, so the file in progress always
                // finishes before the stop.
                foreach (var file in sourceFiles)
                {
                    syncOneWayAction(file, ref engineResults, ref syncTransferResults);
                    current++;
                    // IsCancelling also polls the kill callback and can itself switch the state to
                    // Cancelling.
                    if (IsCancelling() || _syncState == SyncEngineState.Canceled)
                    {
                        log("Backup Cancelled", true);
                        SetState(SyncEngineState.Canceled);
                        throw new OperationCanceledException("Backup was cancelled by the user");
                    }
                }

                //delete propagation
                if (propagateDeletedFiles.Count > 0)
                    _logF?.Invoke($"Propagating {propagateDeletedFiles.Count} deleted files.", true);

                // Deletions run only after every source file has been handled and are checked for
                // cancellation in the same way.
                foreach (var file in propagateDeletedFiles)
                {
                    syncOneWayAction(file, ref engineResults, ref syncTransferResults);
                    current++;
                    if (IsCancelling() || _syncState == SyncEngineState.Canceled)
                    {
                        log("Backup Cancelled", true);
                        SetState(SyncEngineState.Canceled);
                        throw new OperationCanceledException("Backup was cancelled by the user");
                    }
                }
            }

            //post-sync tasks to be performed such as metadata transfer, updating snapshots
            log("  ✓ Phase 4: Post Syncronization Operations", true);
            //metadata transfer                  
            if (syncTransferResults.Count > 0)
            {
                // After a transfer, CorrespondingFile points at the newly written destination
                // file, so this list holds destination-side objects for files that were copied,
                // updated or in conflict; files with no counterpart are left out.
                var changedFiles = sourceFiles.Where(x => x.CorrespondingFile != null && (x.Status == SyncEnums.SyncStatus.CopyFromThis || x.Status == SyncEnums.SyncStatus.UpdateFromThis || x.Status == SyncEnums.SyncStatus.BothChangedConflict)).Select(x => x.CorrespondingFile).ToList();
                var metatdataProviderWrite = _syncTarget.GetMetadataProviderWriteBulk();
                // Thanks to short-circuiting, metadata is moved only when TransferMetadata is on
                // and the target offers a bulk writer; a failure adds a result entry but does not
                // stop the run.
                if (_syncOptions.TransferMetadata && metatdataProviderWrite != null && !transferPropertyValues(changedFiles, metatdataProviderWrite, _syncSource))
                    engineResults.AddFailureToUpdateMetdataFile(ProviderLocation.Dest, "Some metadata properties failed to map to the destination!", true);
                //write snapshot
                log("  ✓  Phase 5: Updating Snapshots", true);
                // The destination is re-read from the provider cache after changes so the snapshot
                // records post-transfer values.
                if (changedFiles.Count > 0)
                    destFiles = _syncTarget.EnumerateItemsFromCache(destFiles);
                
                //don't write snapshot if anything failed, user will need to go into the metadata and manually resolve those issues before it will backup again
                if (engineResults.transferToDestinationChangesFailedCount == 0 && engineResults.transferToSourceChangesFailedCount == 0 && !_syncOptions.ReportOnly)
                    _snapshotStorage?.WriteFileSnapshots(sourceFiles, destFiles, !_syncOptions.CreateFolders);
            }
            log("  ✓  Updating Task Configuration Fingerprint", true);
            // The configuration fingerprint is written whether or not file snapshots were written,
            // but not after an early return or an exception.
            _snapshotStorage?.WriteConfigFingerprint();
            log("  >>> Final Phase: Complete Synchronization", true);
            return engineResults;
        }
        internal SyncEngineResults SyncBiDirectional()
        {
            // One result list per direction, each added to under its own lock by the matching
            // action method.
            List<FileTransferResults> syncTransferResultsToTarget = new List<FileTransferResults>();
            List<FileTransferResults> syncTransferResultsToSource = new List<FileTransferResults>();
            SetState(SyncEngineState.Scanning);
            var engineResults = new SyncEngineResults(msg =>
            {
                _logF.Invoke(msg, false);
            });
            // This method is internal and can be reached without Synchronize, so the provider
            // checks are repeated here.
            if (_syncSource == null)
                throw new InvalidOperationException("No sync source specified!");
            if (_syncTarget == null)
                throw new InvalidOperationException("No sync target specified!");
            log("  ✓ Phase 1: Source and Destination Discovery **", true);
            //enumerate items to be synced
            log("Enumerating source files", true);
            // Unlike the backup flow there is no early return on an empty side; both sides are
            // enumerated and validated before filtering.
            IList<IFileSync> sourceFiles = _syncSource.EnumerateItems(_syncOptions.IncludeSubFolders);
            validateFiles(sourceFiles, _syncSource.LocationType.ToString());
            //enumerate items in the destination provider
            log("Enumerating target files", true);
            IList<IFileSync> destFiles = _syncTarget.EnumerateItems(_syncOptions.IncludeSubFolders);
            validateFiles(destFiles, _syncTarget.LocationType.ToString());
            //filtering
            if (_syncOptions.FilterSchemaRules != null)
                sourceFiles = (sourceFiles.Where(f => FileSyncFilter.postFilter(f, _syncOptions.FilterSchemaRules, m => log(m, false)))).ToList();
            // Both sides are filtered with the same rules so that files excluded on one side are
            // not seen as missing on the other.
            if (_syncOptions.FilterSchemaRules != null)
                destFiles = (destFiles.Where(f => FileSyncFilter.postFilter(f, _syncOptions.FilterSchemaRules, m => log(m, false)))).ToList();

            //sync folders here- source folders to dest and dest folders to source (creation only)
            if (_syncOptions.IncludeSubFolders)
            {
                // Writes true into the shared options object, which changes snapConfig, the
                // TransferOptions built later and every later use of CreateFolders on this
                // instance.
                _syncOptions.CreateFolders = true;
                engineResults = createFolders(ref engineResults, sourceFiles, destFiles);
            }
            //assign sync status to all source and dest files comparing last snapshot to the source and destination locations
            log("  ✓ Phase 2: Determine Syncronization Rules", true);
            // Source deletions are never included in two-way mode, and no folder mappings or log
            // callback are passed to DetermineSync.
            var snapConfig = new SnapshotDetermineSyncOptions
            {
                IncludeSourceDeleted = false,
                CreateFolders = _syncOptions.CreateFolders,
                SourceReliableSnapshotValues = _syncSource.ReliableSnapshotValuesTypes,
                TargetReliableSnapshotValues = _syncTarget.ReliableSnapshotValuesTypes
            };
            SyncSnapshotController.DetermineSync(sourceFiles, destFiles, snapConfig, _snapshotStorage?.Get(), null);

            // Deleted destination files stay in destFiles too; they pass once through the
            // to-source handler, which takes no action for Deleted, and once through the deletion
            // step.
            var propagateDeletedFiles = destFiles.Where(x => x.Status == SyncEnums.SyncStatus.Deleted).ToList();
            //sync files
            log("  ✓ Phase 3: Starting Synchronization", true);
            log($"Syncing {sourceFiles.Count(f => f.Status == SyncEnums.SyncStatus.CopyFromThis || f.Status == SyncEnums.SyncStatus.UpdateFromThis)} files to the destination location", true);
            log($"Syncing {destFiles.Count(f => f.Status == SyncEnums.SyncStatus.CopyFromThis || f.Status == SyncEnums.SyncStatus.UpdateFromThis)} files to the source location!", true);
            SetState(SyncEngineState.TransferingToDest);
            // Because deleted files are counted in both destFiles and the deletion list, 5 source
            // files and 3 destination files with 1 deleted give total 9.
            total = sourceFiles.Count + destFiles.Count + propagateDeletedFiles.Count;
            current = 1;
            if (_syncOptions.Parallel)
            {
                try
                {
                    var allFilesList = sourceFiles
                        .Select(sf => (sf, false))                     // tag as source
                        .Concat(                                      // + tag as target
                            destFiles.Select(tf => (tf, true))
                        )
                        .Concat(                                      // + tag as deleted
                            propagateDeletedFiles.Select(df => (df, false))
                        )
                        .ToList();
                    // Recomputed from the combined list, which has the same size as the sum above.
                    total = allFilesList.Count;
                    var po = startCancel();
                    current = 1;
                    // A true tag sends a destination file to the source; a false tag sends a
                    // source file to the target, unless the item is in the deletion list.
                    Parallel.ForEach(allFilesList, po, (item) =>
                    {
                        try
                        {
                            // Each deleted destination file appears twice in allFilesList: tagged
                            // true it reaches the to-source handler, and tagged false it is caught
                            // by the Contains check below.
                            if (item.Item2)
                                syncBiDirectionalActionToSource(item.Item1, ref engineResults, ref syncTransferResultsToSource);
                            else if (propagateDeletedFiles.Contains(item.Item1)) // a deleted target file is removed from the target only
                            {
                                // Report-only mode lists deletions without removing anything from
                                // the target.
                                if (!_syncOptions.ReportOnly)
                                    _syncTarget.RemoveFromProvider(item.Item1, ref engineResults);
                            }
                            else
                                syncBiDirectionalActionToTarget(item.Item1, ref engineResults, ref syncTransferResultsToTarget);
                        }
                        finally
                        {
                            // In finally so a throwing item still advances progress.
                            Interlocked.Increment(ref current);
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                    // Token cancellation from the poller is turned into the user-facing
                    // cancellation message and the Canceled state.
                    log("Sync Cancelled", true);
                    SetState(SyncEngineState.Canceled);
                    throw new OperationCanceledException("Sync was cancelled by the user");
                }
            }
            else
            {
                // Sequential order is source to target, then destination to source, then target
                // deletions; the first two loops check for cancellation after each file.
                foreach (var sourceFile in sourceFiles)
                {
                    syncBiDirectionalActionToTarget(sourceFile, ref engineResults, ref syncTransferResultsToTarget);
                    current++;
                    if (IsCancelling() || _syncState == SyncEngineState.Canceled)
                    {
                        log("Sync Cancelled", true);
                        SetState(SyncEngineState.Canceled);
                        throw new OperationCanceledException("Sync was cancelled by the user");
                    }
                }
                foreach (var destFile in destFiles)
                {
                    syncBiDirectionalActionToSource(destFile, ref engineResults, ref syncTransferResultsToSource);
                    current++;
                    if (IsCancelling() || _syncState == SyncEngineState.Canceled)
                    {
                        log("Sync Cancelled", true);
                        SetState(SyncEngineState.Canceled);
                        throw new OperationCanceledException("Sync was cancelled by the user");
                    }
                }
                //delete propagation
                if (propagateDeletedFiles.Count > 0)
                    log($"Deleting {propagateDeletedFiles.Count} target files missing from metadata!", true);
                foreach (var file in propagateDeletedFiles)
                {
                    // Deletion touches only the target provider and is skipped in report-only
                    // mode.
                    if (!_syncOptions.ReportOnly)
                        _syncTarget.RemoveFromProvider(file, ref engineResults);
                    current++;
                }
            }
            //post-sync tasks to be performed such as metadata transfer, updating snapshots
            log("  ✓ Phase 4: Post Syncronization Operations", true);
            // Destination files copied, updated or in conflict, mapped to their source-side
            // counterparts, which were replaced with the written files after successful transfers.
            var changedFilesToSource = destFiles.Where(x => x.CorrespondingFile != null && (x.Status == SyncEnums.SyncStatus.CopyFromThis || x.Status == SyncEnums.SyncStatus.UpdateFromThis || x.Status == SyncEnums.SyncStatus.BothChangedConflict)).Select(x => x.CorrespondingFile).ToList();
            // The mirror list for files that went from source to target.
            var changedFilesToTarget = sourceFiles.Where(x => x.CorrespondingFile != null && (x.Status == SyncEnums.SyncStatus.CopyFromThis || x.Status == SyncEnums.SyncStatus.UpdateFromThis || x.Status == SyncEnums.SyncStatus.BothChangedConflict)).Select(x => x.CorrespondingFile).ToList();

            var metatdataProviderWriteSource = _syncSource.GetMetadataProviderWriteBulk();
            var metatdataProviderWriteTarget = _syncTarget.GetMetadataProviderWriteBulk();
            // Metadata for files written to the target is read from the source provider, and the
            // target is then re-read from cache for the snapshot.
            if (changedFilesToTarget.Count > 0)
            {
                if (_syncOptions.TransferMetadata && metatdataProviderWriteTarget != null && !transferPropertyValues(changedFilesToTarget, metatdataProviderWriteTarget, _syncSource))
                    engineResults.AddFailureToUpdateMetdataFile(ProviderLocation.Dest, "Some metadata properties failed to map to the destination!", true);
                if (changedFilesToTarget.Count > 0)
                    destFiles = _syncTarget.EnumerateItemsFromCache(destFiles);
            }
            // The reverse case: the target provider supplies the metadata written to the source,
            // and the source is re-read from cache.
            if (changedFilesToSource.Count > 0)
            {
                if (_syncOptions.TransferMetadata && metatdataProviderWriteSource != null && !transferPropertyValues(changedFilesToSource, metatdataProviderWriteSource, _syncTarget))
                    engineResults.AddFailureToUpdateMetdataFile(ProviderLocation.Source, "Some metadata properties failed to map to the destination!", true);
                if (changedFilesToSource.Count > 0)
                    sourceFiles = _syncSource.EnumerateItemsFromCache(sourceFiles);
            }
            //write snapshot
            log("  ✓ Phase 5: Updating Snapshots", true);
            // Unlike the backup flow, transfer failures do not block the snapshot write here; only
            // report-only mode or having no changes on either side skips it.
            if (changedFilesToTarget.Count > 0 || changedFilesToSource.Count > 0)
            {
                if (!_syncOptions.ReportOnly)
                {
                    //snapshot will ignore folders to enable full resync when folders are added
                    _snapshotStorage?.WriteFileSnapshots(sourceFiles, destFiles);
                }
            }
            log("  ✓  Updating Task Configuration Fingerprint", true);
            _snapshotStorage?.WriteConfigFingerprint();
            log("  >>> Final Phase: Complete Synchronization", true);
            // Synchronize's finally block sets Ready again, so the state ends as Ready either way.
            SetState(SyncEngineState.Ready);
            return engineResults;
        }
        /// <summary>Create the compare header for the user</summary>
        private string GetCompareString()
        {
            // With a Url the label becomes an HTML link opening in a new tab; without one the
            // plain LocationType name is used.
            string sourceHtml = !string.IsNullOrEmpty(_syncSource.Url) ? $"<a href=\"{_syncSource.Url}\" target=\"_blank\"  rel=\"noopener noreferrer\">{getLocationTypeText(_syncSource)}</a>" : $"{_syncSource.LocationType}";
            string destHtml = !string.IsNullOrEmpty(_syncTarget.Url) ? $"<a href=\"{_syncTarget.Url}\" target=\"_blank\" rel=\"noopener noreferrer\">{getLocationTypeText(_syncTarget)}</a>" : $"{_syncTarget.LocationType}";
            // For example, Sync gives "Syncing: A <===> B" and Backup gives "Backing Up: A ===>
            // B".
            string mirrorDirection = _syncOptions.Direction == SyncEngineDirection.Sync ? "<===>" : "===>";
            string includeSubText = _syncOptions.Direction == SyncEngineDirection.Sync ? "Syncing" : "Backing Up";
            return $"{includeSubText}: {sourceHtml} {mirrorDirection} {destHtml}";
        }
        private string getLocationTypeText(ISyncProvider syncData)
        {
            // One location type has a fixed display label; every other type shows its enum name.
            if (syncData.LocationType == LocationType.BIM360)
                return "BIM 360/ACC";
            else return syncData.LocationType.ToString();
        }
        /// <summary>Function to decide what to do with each file in the syncFilesList if we are backing up files from provider 1 to provider 2</summary>
        private void syncOneWayAction(IFileSync file, ref SyncEngineResults syncEngineResults, ref List<FileTransferResults> AllFileTransferResults)
        {
            // progressIncerment becomes the report line's SyncStatus; it stays empty for Same,
            // FlattenedDuplicate and unhandled statuses.
            FileTransferResults syncFileTransferResults = null;
            string progressIncerment = "";

            // Built before the early-return check so report-only runs still record the file; it is
            // null for UpdateFromOther, unhandled statuses, or if building it threw.
            SyncEngineResults.UnifiedSyncReportLine? reportLine = CreateFileReportLine(syncEngineResults, file);

            var fileTransferSource = _syncSource;
            var fileTransferTarget = _syncTarget;

            // Returns early in report-only mode (after adding the report line) or for a file of
            // size zero or less (after recording a zero-size failure, with no report line).
            if (!CheckForImmediateReturns(file, syncEngineResults, fileTransferTarget.ProviderLocation, reportLine))
                return;            

            switch (file.Status)
            {
                case SyncEnums.SyncStatus.CopyFromThis:
                case SyncEnums.SyncStatus.UpdateFromThis:
                case SyncEnums.SyncStatus.BothChangedConflict:
                    _logF.Invoke($"({current}/{total}) : {_syncTarget.getSupportedFormat(_syncSource, file.size, false)} TRANSFER - '{file.name}'", false);
                    // When folders are not created and the destination is being overridden, the
                    // relative path is reduced to the bare file name, so the transfer places the
                    // file with no subfolder part.
                    if (!_syncOptions.CreateFolders && _syncOptions.IsOverridingDestination())
                        file.fileRelativePath = new FileAccessor.FileSyncRelativeFilePath(file.name);
                    // Transfer reports success as a bool and hands back per-file results through
                    // the out parameter, which may be null.
                    progressIncerment = ProviderTransferUtil.Transfer(fileTransferTarget, fileTransferSource, file, new TransferOptions(_syncOptions, getForceOverwrite()), syncEngineResults, out syncFileTransferResults) ? "Successfully transferred" : "Failed to transfer";
                    _logF.Invoke($"{progressIncerment} '{file.name}' to destination ({Progress * 100:f0}%)", true);
                    if (syncFileTransferResults != null)
                    {
                        // Locked because Parallel.ForEach may call this method on several threads
                        // at once.
                        lock (AllFileTransferResults)
                            AllFileTransferResults.Add(syncFileTransferResults);
                        //update the corresponding file to the new remote file for mtadata update                        
                        file.CorrespondingFile = syncFileTransferResults.UpdatedFile;
                    }
                    break;
                case SyncEnums.SyncStatus.Deleted:
                    _logF.Invoke($"Removing unused file '{file.name}'  ({current}/{total})", false);
                    // Removes the file from the target only; the result text reflects the
                    // provider's return value.
                    progressIncerment = _syncTarget.RemoveFromProvider(file, ref syncEngineResults) ? "Successfully Removed" : "Failed to Remove";
                    _logF.Invoke($"Removed unused file '{file.name}' ({Progress * 100:f0}%)", true);
                    break;
                case SyncEnums.SyncStatus.Unknown:
                    // An Unknown status is counted as a failed transfer to the destination, using
                    // the full path as the key.
                    syncEngineResults.AddFailureTransferToDest(file.fullPath);
                    progressIncerment = "Unknown Failure";
                    log($"Invalid status for '{file.name}' in back up task: {file.Status}", true);
                    break;
                case SyncEnums.SyncStatus.Same:
                    log($"File '{file.name}' is the same, continue ({Progress * 100:f0}%). ", false);
                    break;
                case SyncEnums.SyncStatus.FlattenedDuplicate:
                    // A duplicate name in a flat target is counted as a skipped transfer, using
                    // its relative path.
                    syncEngineResults.AddSkippedTransferToDest(file.fileRelativePath.Path);
                    break;
                default:
                    log($"Not implemented status for '{file.name}' in back up task: {file.Status}", true);
                    break;
            }
            if (reportLine != null)
            {
                // The report line is completed only after the action, so its status shows the
                // outcome.
                reportLine.SyncStatus = progressIncerment;
                syncEngineResults.AddReportLine(reportLine);
            }
        }

        private bool CheckForImmediateReturns(IFileSync file, SyncEngineResults syncEngineResults, ProviderLocation providerLocation,  SyncEngineResults.UnifiedSyncReportLine? reportLine)
        {
            // Report-only mode is checked first, so zero-size files in a report-only run are
            // listed instead of being counted as failures.
            if (_syncOptions.ReportOnly)
            {
                syncEngineResults.AddReportLine(reportLine);
                return false;
            }

            if (file.size <= 0)
            {
                // Files of size zero or less are never transferred; the failure is recorded
                // against the provider location passed in, with the Add notification type.
                syncEngineResults.AddZeroFileSizeFailure(file.fileRelativePath.Path, providerLocation, SyncEngineResults.SyncActionNotificationType.Add);
                return false;
            }

            // true means the caller goes on to act on the file's status.
            return true;
        }

        /// <summary>Function to decide what to do with each file in the syncFilesList if we are syncing files between 2 providers</summary>
        private void syncBiDirectionalActionToTarget(IFileSync file, ref SyncEngineResults syncEngineResults, ref List<FileTransferResults> AllFileTransferResults)
        {
            FileTransferResults? syncFileTransferResults = null;
            // Defaults to "N/A", so statuses that need no action here show N/A in the report,
            // unlike the one-way handler's empty text.
            string progressIncerment = "N/A";

            SyncEngineResults.UnifiedSyncReportLine? reportLine = CreateFileReportLine(syncEngineResults, file);

            var fileTransferSource = _syncSource;
            var fileTransferTarget = _syncTarget;

            if (!CheckForImmediateReturns(file, syncEngineResults, fileTransferTarget.ProviderLocation, reportLine))
                return;

            switch (file.Status)
            {
                // New files use Transfer and changed files use Update; both replace
                // CorrespondingFile with the written file so later metadata steps address it.
                case SyncEnums.SyncStatus.CopyFromThis:
                    _logF.Invoke($"Transferring '{file.name}' from {fileTransferSource.GetType().Name} to {fileTransferTarget.GetType().Name} destination ({current}/{total}) : {fileTransferTarget.getSupportedFormat(fileTransferSource, file.size, false)} TRANSFER", false);
                    progressIncerment = ProviderTransferUtil.Transfer(fileTransferTarget, fileTransferSource, file, new TransferOptions(_syncOptions, getForceOverwrite()), syncEngineResults, out syncFileTransferResults) ? "Successfully transferred" : "Failed to transfer";
                    _logF.Invoke($"{progressIncerment} '{file.name}' to destination ({Progress * 100:f0}%) ", true);
                    if (syncFileTransferResults != null)
                    {
                        lock (AllFileTransferResults)
                            AllFileTransferResults.Add(syncFileTransferResults);
                        //update the corresponding file to the new remote file for mtadata update                        
                        file.CorrespondingFile = syncFileTransferResults.UpdatedFile;
                    }
                    break;
                case SyncEnums.SyncStatus.UpdateFromThis:
                    _logF.Invoke($"Updating '{file.name}' from {fileTransferSource.GetType().Name} to {fileTransferTarget.GetType().Name} destination ({current}/{total}) : {fileTransferTarget.getSupportedFormat(fileTransferSource, file.size, false)}TRANSFER", false);
                    progressIncerment = ProviderTransferUtil.Update(fileTransferTarget, fileTransferSource, file, new TransferOptions(_syncOptions, getForceOverwrite()), syncEngineResults, out syncFileTransferResults) ? "Successfully updated" : "Failed to update";
                    _logF.Invoke($"{progressIncerment} '{file.name}' to destination ({Progress * 100:f0}%)", true);
                    if (syncFileTransferResults != null)
                    {
                        lock (AllFileTransferResults)
                            AllFileTransferResults.Add(syncFileTransferResults);
                        //update the corresponding file to the new remote file for mtadata update                                            
                        file.CorrespondingFile = syncFileTransferResults.UpdatedFile;
                    }
                    break;
                case SyncEnums.SyncStatus.Deleted: // remove file from both providers
                    _logF.Invoke($"Removing unused file '{file.name}' from {fileTransferSource.GetType().Name}  ({current}/{total})", false);
                    // The source removal runs first and its result is stored, so the target
                    // removal is always attempted too; the file counts as removed only if both
                    // succeed.
                    bool removedFromSource = fileTransferSource.RemoveFromProvider(file, ref syncEngineResults);
                    progressIncerment = fileTransferTarget.RemoveFromProvider(file, ref syncEngineResults) && removedFromSource ? "Successfully Removed" : "Failed to Remove";
                    _logF.Invoke($"Removed unused file '{file.name}' from both sides ({Progress * 100:f0}%)", true);
                    break;
                case SyncEnums.SyncStatus.Unknown:
                    syncEngineResults.AddFailureTransferToDest(file.fullPath);
                    progressIncerment = "Unknown Failure";
                    log($"Invalid Sync status for '{file.name}' in sync task: {file.Status}", true);
                    break;
                case SyncEnums.SyncStatus.Same:
                    log($"File '{file.name}' is the same, continue ({Progress * 100:f0}%).", false);
                    break;
                case SyncEnums.SyncStatus.BothChangedConflict:
                    // A change on both sides is not settled: it is counted as a failure to the
                    // destination and nothing is transferred.
                    syncEngineResults.AddFailureTransferToDest(file.fullPath);
                    log($"Sync unresolvable conflict occurred! Both source and destination files are changed for '{file.name}'. Unable to sync!", true);
                    progressIncerment = "Unable to Determine Which Way to Sync";
                    break;
                // UpdateFromOther, NoCopy and FlattenedDuplicate need no action in this direction.
                case SyncEnums.SyncStatus.UpdateFromOther:
                    break;
                case SyncEnums.SyncStatus.NoCopy:
                    break;
                case SyncEnums.SyncStatus.FlattenedDuplicate:
                    break;
                default:
                    log($"Not implemented Sync status for '{file.name}' in sync task: {file.Status}", true);
                    break;
            }
            if (reportLine != null)
            {
                reportLine.SyncStatus = progressIncerment;
                syncEngineResults.AddReportLine(reportLine);
            }
        }

        /// <summary>Function to decide what to do with each file in the syncFilesList if we are syncing files between 2 providers</summary>
        private void syncBiDirectionalActionToSource(IFileSync file, ref SyncEngineResults syncEngineResults, ref List<FileTransferResults> AllFileTransferResults)
        {
            FileTransferResults? syncFileTransferResults = null;
            string progressIncerment = "";

            // Provider roles are swapped below: the target is read and the source is written, and
            // toSource labels the report line "To Left Side".
            SyncEngineResults.UnifiedSyncReportLine? reportLine = CreateFileReportLine(syncEngineResults, file, true);

            var fileTransferSource = _syncTarget;
            var fileTransferTarget = _syncSource;

            if (!CheckForImmediateReturns(file, syncEngineResults, fileTransferTarget.ProviderLocation, reportLine))
                return;                        

            switch (file.Status)
            {
                case SyncEnums.SyncStatus.CopyFromThis:
                    _logF.Invoke($"Transferring '{file.name}' from {fileTransferSource.GetType().Name} to {fileTransferTarget.GetType().Name} source ({current}/{total}) : {fileTransferTarget.getSupportedFormat(fileTransferSource, file.size, false)} TRANSFER", false);
                    // Same transfer call as the to-target path, but with the provider arguments
                    // reversed.
                    progressIncerment = ProviderTransferUtil.Transfer(fileTransferTarget, fileTransferSource, file, new TransferOptions(_syncOptions, getForceOverwrite()), syncEngineResults, out syncFileTransferResults) ? "Successfully transferred" : "Failed to transfer";
                    _logF.Invoke($"{progressIncerment} '{file.name}' to source ({Progress * 100:f0}%)", true);
                    if (syncFileTransferResults != null)
                    {
                        lock (AllFileTransferResults)
                            AllFileTransferResults.Add(syncFileTransferResults);
                        //update the corresponding file to the new remote file for mtadata update                        
                        file.CorrespondingFile = syncFileTransferResults.UpdatedFile;
                    }
                    break;
                case SyncEnums.SyncStatus.UpdateFromThis:
                    _logF.Invoke($"Updating '{file.name}' from {fileTransferSource.GetType().Name} to {fileTransferTarget.GetType().Name} source ({current}/{total}) : {fileTransferTarget.getSupportedFormat(fileTransferSource, file.size, false)} TRANSFER", false);
                    progressIncerment = ProviderTransferUtil.Update(fileTransferTarget, fileTransferSource, file, new TransferOptions(_syncOptions, getForceOverwrite()), syncEngineResults, out syncFileTransferResults) ? "Successfully updated" : "Failed to update";
                    _logF.Invoke($"{progressIncerment} '{file.name}' to source ({Progress * 100:f0}%) ", true);
                    if (syncFileTransferResults != null)
                    {
                        lock (AllFileTransferResults)
                            AllFileTransferResults.Add(syncFileTransferResults);
                        //update the corresponding file to the new remote file for mtadata update                        
                        file.CorrespondingFile = syncFileTransferResults.UpdatedFile;
                    }
                    break;
                case SyncEnums.SyncStatus.Unknown:
                    // An Unknown status is still recorded through AddFailureTransferToDest in this
                    // direction.
                    syncEngineResults.AddFailureTransferToDest(file.fullPath);
                    progressIncerment = "Unknown Failure";
                    log($"Invalid Sync status for '{file.name}' in sync task: {file.Status}", true);
                    break;
                // These statuses get no action in the to-source direction; they are left to the
                // to-target pass and the deletion step.
                case SyncEnums.SyncStatus.Same:
                    break;
                case SyncEnums.SyncStatus.UpdateFromOther:
                    break;
                case SyncEnums.SyncStatus.NoCopy:
                    break;
                case SyncEnums.SyncStatus.BothChangedConflict:
                    break;
                case SyncEnums.SyncStatus.Deleted:
                    break;
                case SyncEnums.SyncStatus.FlattenedDuplicate:
                    break;
                default:
                    log($"Not implemented Sync status for '{file.name}' in sync task: {file.Status}", true);
                    break;
            }
            if (reportLine != null)
            {
                reportLine.SyncStatus = progressIncerment;
                syncEngineResults.AddReportLine(reportLine);
            }
        }
        /// <summary>Validate the current list has no filename duplicates, faster than checking against the hashset</summary>
        public bool ContainsDuplicates(IList<IFileSync> files, bool flat)
        {
            // With flat set the key is the bare file name, otherwise fileRelativePath.Key; for
            // example, names a/x.txt and b/x.txt with flat true return true at the second file.
            HashSet<string> filesSet = new HashSet<string>();
            foreach (var file in files)
            {
                string key = flat ? file.name : file.fileRelativePath.Key;
                if (filesSet.Contains(key))
                {
                    // Stops at the first repeat; an empty list returns false.
                    return true;
                }
                filesSet.Add(key);
            }
            return false;
        }
        /// <summary>
        /// Marks every file after the first with the same FileNameKey as FlattenedDuplicate and
        /// returns how many were marked; it returns 0 at once when folders are created.
        /// </summary>
        private int CountAndMarkDuplicateFileNames(IList<IFileSync> sourceFiles)
        {
            //since but folders are unique it's not relevant if flat or not
            if (_syncOptions.CreateFolders)
                return 0;

            //we need to keep track of file names that are different in path, so as not to override an existing backed up file or over to the same destination location
            var dups = 0;
            HashSet<string> fileNames = new HashSet<string>();
            foreach (var item in sourceFiles)
            {
                // HashSet.Add returns false for a key already present, so one call both records
                // and tests: x.txt in folders a, b and c marks b and c and gives 2.
                var resFile = fileNames.Add(item.fileRelativePath.FileNameKey);
                //thru testing this, this is faster than checking Contains first. nice to know!
                if (!resFile)
                {
                    item.Status = SyncEnums.SyncStatus.FlattenedDuplicate;
                    dups++;
                }
            }
            if (dups > 0)
                log($"Found {dups} duplicate file names in the source location!. Only the first one will be used because we are not creating folders in the destination!", true);
            return dups;
        }
        private SyncEngineResults createFolders(ref SyncEngineResults seResults, IList<IFileSync> sourceFiles, IList<IFileSync> destinationFiles = null)
        {
            //get folder level information to create - enumerates deep copy of folders
            IList<IFolderSync> sourceFolders = _syncSource.EnumerateFolderItems(_syncOptions.IncludeSubFolders);
            // Both sides' folders are enumerated; only the source list is filtered, and only in
            // Backup mode, against the excluded-folder rules.
            IList<IFolderSync> destinationFolders = _syncTarget.EnumerateFolderItems(_syncOptions.IncludeSubFolders);

            //filtering of folders if task has file selection filter
            if (_syncOptions.FilterSchemaRules != null && _syncDirection == SyncEngineDirection.Backup)
            {
                sourceFolders = sourceFolders.Where(f => FolderSyncFilter.postFilter(f.folderRelativePath.Path, _syncOptions.FilterSchemaRules.ExcludedFolders, m => log(m, false))).ToList();
            }

            // Progress is logged in 10% steps only when there are more than 10 folders: with 35
            // folders multiplyStep is 3, so lines from 10% to 100% appear when current-1 reaches
            // 3, 6, …, 30.
            int step = 10;
            var progressStep = 1;
            // Overwrites the shared progress counters; the file phase resets them afterwards.
            total = sourceFolders.Count;
            current = 1;
            int multiplyStep = sourceFolders.Count / step;
            var folderTogether = new Tuple<IList<IFolderSync>, IList<IFolderSync>>(sourceFolders.ToList(), destinationFolders.ToList());
            // Assigns folder statuses using the folder mappings; the loop below reads each
            // folder's Status after this call.
            SyncController.DetermineSync(folderTogether.Item1, folderTogether.Item2, _syncOptions.FolderMappings);
            //source to destination creation
            log($"Iterating through {sourceFolders.Count} source folders", true);
            foreach (var sf in sourceFolders)
            {
                if ((current - 1) == (multiplyStep * progressStep) && ((step * progressStep) <= 100) && sourceFolders.Count > step)
                {
                    log($"Creation of source folders ({step * progressStep}%)", true);
                    progressStep++;
                }
                current++;

                // Only folders marked CopyFromThis are created; every other status is passed over
                // without a report line.
                if (sf.Status == SyncEnums.SyncStatus.CopyFromThis)
                {
                    if (_syncOptions.ExcludeEmptyFolders)
                    {
                        // A folder counts as non-empty only if some source file's
                        // PathWithoutFileName equals its path, so a folder holding only subfolders
                        // is also left out.
                        var firstFile = sourceFiles.FirstOrDefault(f => sf.folderRelativePath.Equals(f.fileRelativePath.PathWithoutFileName));
                        if (firstFile is null)
                        {
                            // The skip is still reported as a folder line so report-only and real
                            // runs both show it.
                            seResults.AddReportLine(new SyncEngineResults.UnifiedSyncReportLine { Type = SyncEngineResults.ReportEntryType.FOLDER.ToString(), Action = "Empty Folder Not Copied", Name = sf.name, CompareResult = "Contains 0 Files", Details = "To Right Side", Path = sf.folderRelativePath.Path });
                            log($"Source Folder '{sf.folderRelativePath} is filtered by the file selection or is empty and will not be created.", false);
                            continue;
                        }
                        log($"Source Folder '{sf.folderRelativePath} is needs to be created for file {firstFile.fileRelativePath.Path}.", false);
                    }

                    var seResultsLine = new SyncEngineResults.UnifiedSyncReportLine { Type = SyncEngineResults.ReportEntryType.FOLDER.ToString(), Action = _syncDirection.ToString() ?? "", Name = sf.name, CompareResult = "Is Newer", Details = "To Right Side", Path = sf.folderRelativePath.Path };
                    if (_syncOptions.ReportOnly)
                        seResults.AddReportLine(seResultsLine);
                    else
                    {
                        // The folder is created at its path remapped through FolderMappings;
                        // success is recorded under the remapped path and failure under the folder
                        // name.
                        var remappedPath = new FileAccessor.FileSyncRelativeDirectoryPath(sf.folderRelativePath.GetPath(_syncOptions.FolderMappings));
                        if (_syncTarget.CreateFolder(remappedPath))
                        {                            
                            seResults.AddSuccessFolderTransferToDest(remappedPath.Path);
                            seResultsLine.SyncStatus = "Successfully transferred";
                        }
                        else
                        {
                            log($"Failed creation of Source Folder '{sf.folderRelativePath}, Status = {sf.Status} ({ProgressInPercentage:f0}%)", false);
                            seResults.AddFailureFolderTransferToDest(sf.name);
                            seResultsLine.SyncStatus = "Failed to transfer";
                        }
                        seResults.AddReportLine(seResultsLine);
                    }

                }
            }
            if (seResults.transferToFolderDestinationChangesSucceededCount > 0)
                log($"Successfully created {seResults.transferToFolderDestinationChangesSucceededCount} folders in destination", true);
            if (seResults.transferToFolderDestinationChangesFailedCount > 0)
                log($"Failed to create {seResults.transferToFolderDestinationChangesFailedCount} folders in destination: {seResults.transferToFolderDestChangesList}", true);

            //for sync - create folders in source from dest
            if (_syncDirection == SyncEngineDirection.Sync)
            {
                // Only in Sync mode are destination folders created in the source, with the
                // progress counters and 10% steps reset for this second pass.
                total = destinationFolders.Count;
                current = 1;
                progressStep = 1;
                multiplyStep = destinationFolders.Count / step;
                log($"Iterating through {destinationFolders.Count} target folders", true);
                foreach (var tf in destinationFolders)
                {
                    log($"Testing creation of Target Folder '{tf.folderRelativePath}, Status = {tf.Status} ({ProgressInPercentage:f0}%)", false);
                    if ((current - 1) == (multiplyStep * progressStep) && ((step * progressStep) <= 100) && destinationFolders.Count > step)
                    {
                        log($"Creation of Target folders ({step * progressStep}%)", true);
                        progressStep++;
                    }
                    current++;
                    if (tf.Status == SyncEnums.SyncStatus.CopyFromThis)
                    {
                        // The empty-folder check applies only when a destination file list was
                        // passed in, which only the two-way flow does.
                        if (destinationFiles != null && _syncOptions.ExcludeEmptyFolders && destinationFiles.FirstOrDefault(f => tf.folderRelativePath.Equals(f.fileRelativePath.PathWithoutFileName)) is null)
                        {
                            seResults.AddReportLine(new SyncEngineResults.UnifiedSyncReportLine { Type = SyncEngineResults.ReportEntryType.FOLDER.ToString(), Action = "Empty Folder Not Copied", Name = tf.name, CompareResult = "Contains 0 Files", Details = "To Left Side", Path = tf.folderRelativePath.Path });
                            log($"Target Folder '{tf.folderRelativePath} is filtered by the file selection or is empty and will not be created.", false);
                            continue;
                        }

                        var seResultsLine = new SyncEngineResults.UnifiedSyncReportLine { Type = SyncEngineResults.ReportEntryType.FOLDER.ToString(), Action = _syncDirection.ToString() ?? "", Name = tf.name, CompareResult = "Is Newer", Details = "To Left Side", Path = tf.folderRelativePath.Path };
                        if (_syncOptions.ReportOnly)
                            seResults.AddReportLine(seResultsLine);
                        else
                        {
                            // Folders created in the source use the destination path as it is,
                            // with no folder mapping applied.
                            if (_syncSource.CreateFolder(tf.folderRelativePath))
                            {
                                seResults.AddSuccessFolderTransferToSource(tf.name);
                                seResultsLine.SyncStatus = "Successfully transferred";
                            }
                            else
                            {
                                seResults.AddFailureFolderTransferToSource(tf.name);
                                seResultsLine.SyncStatus = "Failed to transfer";
                            }
                            seResults.AddReportLine(seResultsLine);
                        }
                    }
                }
                if (seResults.transferToFolderSourceChangesSucceededCount > 0)
                    log($"Successfully created {seResults.transferToFolderSourceChangesSucceededCount} folders in source", true);
                if (seResults.transferToFolderSourceChangesFailedCount > 0)
                    log($"Failed to create {seResults.transferToFolderSourceChangesFailedCount} folders in source: {seResults.transferToFolderSourceChangesList}", true);
            }


            return seResults;
        }
        private bool getForceOverwrite()
        {
            // true only for one specific pairing of target and source location types; the value is
            // passed into every TransferOptions built by the action methods.
            return _syncTarget.LocationType == LocationType.Sharepoint && _syncSource.LocationType == LocationType.Network;
        }

        private SyncEngineResults.UnifiedSyncReportLine? CreateFileReportLine(SyncEngineResults syncEngineResults, IFileSync file, bool toSource = false)
        {
            try
            {
                // The Action text defaults to the direction name, "Backup" or "Sync", and is
                // replaced for statuses with a special meaning.
                var seResultsLine = (_syncDirection.ToString());
                switch (file.Status)
                {
                    case SyncEnums.SyncStatus.BothChangedConflict:
                        if (_syncDirection == SyncEngineDirection.Sync)
                            seResultsLine = "Unable To Determine";
                        break;
                    case SyncEnums.SyncStatus.Deleted:
                        // Two-way mode never deletes from this report's point of view; in backup
                        // mode the text depends on PropagateDeletes, for example "Delete
                        // Propagation" when it is on.
                        if (_syncDirection == SyncEngineDirection.Sync)
                            seResultsLine = "No Deletes Supported";
                        else
                        {
                            if (_syncOptions.PropagateDeletes)
                                seResultsLine = "Delete Propagation";
                            else
                                seResultsLine = "No Delete Supported";
                        }
                        break;
                    case SyncEnums.SyncStatus.Unknown:
                        seResultsLine = "Unable To Determine";
                        break;
                    case SyncEnums.SyncStatus.Same:
                    case SyncEnums.SyncStatus.NoCopy:
                    case SyncEnums.SyncStatus.FlattenedDuplicate:
                        seResultsLine = "None";
                        break;
                    case SyncEnums.SyncStatus.UpdateFromOther:
                        // Files waiting for an update from the other side get no report line;
                        // callers skip AddReportLine when the line is null.
                        return null;
                    default:
                        log($"Not implemented status for '{file.name}' in back up task: {file.Status}", true);
                        return null;
                    case SyncEnums.SyncStatus.CopyFromThis:
                    case SyncEnums.SyncStatus.UpdateFromThis:
                        break;
                }
                // A size of zero or less replaces whatever Action was chosen, matching the
                // zero-size rejection in CheckForImmediateReturns.
                if (file.size <= 0)
                    seResultsLine = "No File Size";
                return new SyncEngineResults.UnifiedSyncReportLine { Action = seResultsLine, Type = SyncEngineResults.ReportEntryType.FILE.ToString(), Name = file.name, Path = file.fileRelativePath.Path, Details = toSource ? "To Left Side" : "To Right Side", CompareResult = SyncEnums.SyncEnumToString(file.Status), CompareResultDetails = SyncEnums.SyncStatusChangeTypeEnumToString(file.SyncStatusChangeType) };
            }
            catch (Exception ex)
            {
                // A failure while building the line is only logged, and null is returned so
                // reporting never stops a transfer.
                log($"Error writing to report: {ex.GetType()} - {ex.Message}", false);
            }
            return null;
        }
        /// <summary>Get metadata attributes from source from files transfered and transfer metadata to destination for them.
        /// Does not do complete metadata transfer (all source files) as this would be too expensive for large volume sync (ACC does not support bulk retrival so each file needs checking
        /// </summary>
        /// <param name="changedFiles">list of files changed that need metadata uploaded</param>
        /// <param name="syncTargetSupportingAttributes">provider writing properties (e.g. Aconex)</param>
        /// <param name="syncSource">provider reading properties (e.g. ACC)</param>
        /// <returns></returns>
        private bool transferPropertyValues(IList<IFileSync> changedFiles, ISyncMetadataProviderWriteBulk syncTargetSupportingAttributes, ISyncProvider syncSource)
        {
            // The "is" test is false for a null writer, so a missing writer returns false at once.
            if (!(syncTargetSupportingAttributes is ISyncMetadataProviderWriteBulk))
                return false;
            try
            {
                // No changed files counts as success, so the caller records no metadata failure.
                if (changedFiles.Count == 0)
                {
                    _logF.Invoke($"No changed files to transfer metadata", true);
                    return true;
                }

                //extract attachment metadata (previoulsly collected from transfer) reading properties from the source files
                _logF.Invoke($"Aquiring metadata for {changedFiles.Count} changed files (BULK)", false);
                IDictionary<string, string> metadataAttributesDictionary = new Dictionary<string, string>();
                IList<IFileSync> missingMetadataFiles = new List<IFileSync>();
                foreach (var item in changedFiles)
                {
                    // The key is the corresponding file's relative path key; when two changed
                    // files share a key only the first one's metadata is kept.
                    var key = item.GetCorrespondingRelativePath().Key;
                    if (metadataAttributesDictionary.ContainsKey(key))
                    {
                        _logF.Invoke($"Metadata already acquired for {item.fileRelativePath}", false);
                        continue;
                    }
                    else if (string.IsNullOrEmpty(item.AttachedMetadata))
                    {
                        // Files without attached metadata are only listed and logged; they still
                        // reach UpdateAttributes below.
                        missingMetadataFiles.Add(item);
                        continue;
                    }
                    metadataAttributesDictionary[key] = item.AttachedMetadata;
                }
                if (missingMetadataFiles.Count > 0)
                {
                    _logF.Invoke($"{missingMetadataFiles.Count} changed files have mising associated metadata: {string.Join(",", missingMetadataFiles.Select(x => x.CorrespondingFile.name))}!", false);
                }
                // If no file at all had metadata, the exception is caught below and turned into a
                // false result; a partial match only logs, for example "3 changed files but only 2
                // metadata found".
                if (metadataAttributesDictionary.Count == 0)
                    throw new ApplicationException($"No metadata found for source files!");
                else if (metadataAttributesDictionary.Count != changedFiles.Count)
                    _logF.Invoke($"{changedFiles.Count} changed files but only {metadataAttributesDictionary.Count} metadata found!", true);

                //attach the metadata to the destination provider corresponding file
                _logF.Invoke($"Updating Metadata for {changedFiles.Count} changed files", true);
                // The whole changed list is passed together with the dictionary; a false result
                // from the writer becomes this method's result.
                if (!syncTargetSupportingAttributes.UpdateAttributes(changedFiles, metadataAttributesDictionary))
                    return false;
            }
            catch (Exception ex)
            {
                _logF.Invoke($"Unable to transfer metadata: " + ex.Message, true);
                return false;
            }
            return true;
        }
        /// <summary>Helper method to begin cancel requests - gives a delay to prevent deadlocks in hangfire</summary>
        private ParallelOptions startCancel()
        {
            // The token is cancelled only by the poller below; Parallel.ForEach then starts no new
            // items and throws OperationCanceledException.
            CancellationTokenSource cts = new CancellationTokenSource();
            var po = new ParallelOptions();
            po.CancellationToken = cts.Token;
            // Limits the worker count to the number of logical processors.
            po.MaxDegreeOfParallelism = System.Environment.ProcessorCount;
            // A long-running background task checks IsCancelling every 100 ms for as long as the
            // state is a transferring state, so the state must be set before this call.
            Task.Factory.StartNew(() =>
            {
                while (!cts.IsCancellationRequested)
                {
                    if (IsCancelling())
                    {
                        cts.Cancel();
                        log("Cancelling sync operation", true);
                        break;
                    }
                    // The poller ends by itself once the state leaves TransferingToDest or
                    // TransferingToSource, for example when Synchronize resets it to Ready.
                    if (_syncState != SyncEngineState.TransferingToDest && _syncState != SyncEngineState.TransferingToSource)
                        break;
                    Thread.Sleep(100);
                }
            }, TaskCreationOptions.LongRunning);
            return po;
        }
        /// <summary>Cancel the sync operation</summary>
        public void Cancel()
        {
            // Cancelling is accepted only while files are being transferred; calling it during
            // scanning or folder creation throws InvalidOperationException.
            if (_syncState != SyncEngineState.TransferingToDest && _syncState != SyncEngineState.TransferingToSource)
            {
                throw new InvalidOperationException($"{_syncState} is not a valid state for cancelling");
            }
            cancel();
        }
        private void cancel()
        {
            // Only sets the state; the sequential loops or the parallel poller detect it and throw
            // the cancellation exception.
            SetState(SyncEngineState.Cancelling);
        }
        /// <summary>Validate list of returned files from source/destination</summary>
        private void validateFiles(IList<IFileSync> fileList, string locationType)
        {
            // Null or empty lists are accepted without checks, so the early-return paths above
            // handle emptiness.
            if (fileList == null || fileList.Count == 0)
                return;

            // Only the first file is checked, on the basis that one provider fills every file the
            // same way; later files are not examined.
            var file = fileList.First();
            if (file.fileRelativePathCompare == null)
                throw new ClarityException($"{locationType} No File Relative Compare object exists");
            if (file.fileRelativePath == null)
                throw new ClarityException($"{locationType} No File Relative Compare object exists");
            if (string.IsNullOrEmpty(file.name))
                throw new ClarityException($"{locationType} No filename exists");
            if (string.IsNullOrEmpty(file.id))
                throw new ClarityException($"{locationType} No filename exists");
        }

        /// <summary>
        /// Wraps both providers as mock providers at the Source and Dest locations, with a kill
        /// check that is always false and options built by SyncOptions.getMockOptions.
        /// </summary>
        public static SyncEngine GetSyncEngineMock(ISyncProvider syncSource, ISyncProvider syncTarget, SyncSnapshotStorageController metadataStorage, SyncOptions syncOptions, Action<string, bool> logF)
        {
            bool isCancelling() { return false; }
            return new SyncEngine(MockSyncProvider.GetMockProvider(syncSource, ProviderLocation.Source), MockSyncProvider.GetMockProvider(syncTarget, ProviderLocation.Dest), metadataStorage, isCancelling, SyncOptions.getMockOptions(syncOptions), logF);
        }

        #region Helper Methods
        private void log(string m, bool ui)
        {
            // Null or empty messages are dropped and a null logger is tolerated, which direct
            // _logF.Invoke calls do not allow.
            if (string.IsNullOrEmpty(m)) return;
            _logF?.Invoke(m, ui);
        }

        public bool IsCancelling()
        {
            // Has a side effect: a true result from the kill callback moves the state to
            // Cancelling, so later checks see it even if the callback changes.
            if (_checkTaskKilled != null && _checkTaskKilled())
            {
                _syncState = SyncEngineState.Cancelling;
            }
            // Also returns true after Cancel() has set the state, without consulting the callback.
            return _syncState == SyncEngineState.Cancelling;
        }
        public bool IsCanceled()
        {
            // True only after a transfer loop has turned a cancel request into the Canceled state,
            // before Synchronize resets it to Ready.
            return _syncState == SyncEngineState.Canceled;
        }


        private void SetState(SyncEngineState newState)
        {
            // A plain field write with no locking; the parallel workers and the poller read
            // _syncState without synchronization.
            if (_syncState != newState)
            {
                _syncState = newState;
            }
        }
        #endregion

    }
}
