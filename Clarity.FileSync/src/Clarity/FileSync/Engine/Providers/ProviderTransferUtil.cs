/*
 * Copies one file from a source provider to a target provider and records the outcome in the
 * shared SyncEngineResults. Transfer and Update take the same path: getSupportedFormat picks byte
 * or file mode, and the byte route reads the whole file into memory and hands it to the target.
 * When byte mode is not chosen, or its download or upload yields nothing, the file-based route
 * gets the file as a string and puts it, with metadata in the same call if the target implements
 * the metadata-on-transfer interface and metadata is wanted. A produced output file is marked
 * Updated, linked to its source and reported as a success; otherwise a failure is recorded and
 * false is returned.
 */
using Dalrafen.FileSync.Engine.Interfaces;
using Dalrafen.FileSync.Engine.Providers;
using Clarity.PluginAPI.TaskErrorCodes;
using Telsavia.PluginAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Clarity.FileSync.Engine.Providers
{
    internal static class ProviderTransferUtil
    {
        /// <summary>
        /// Returns true with an AddedFile result when either route produced an output file, and
        /// false with a null result otherwise. Exceptions thrown by getSupportedFormat or by the
        /// providers' put calls are not caught here and leave the method.
        /// </summary>
        internal static bool Transfer(ISyncProvider syncTarget, ISyncProvider syncSource, IFileSync file, TransferOptions options,
            SyncEngineResults syncEngineResults, out FileTransferResults fileTransferResults)
        {
            // Stays null until some route produces the target file. A null value is what sends
            // control on to the file-based route and, at the end, to the failure branch.
            IFileSync outputfile = null;

            // Example: a 600 MB file gets FILE here even when both sides support bytes, because it
            // is over the 512 MiB limit, so this whole block is skipped.
            if (getSupportedFormat(syncTarget, syncSource, file.size, options.ForceFileBasedTransfer) == ScanFileFormats.Format.BYTE)
            {
                ISyncProviderBytes providerTransfer = syncTarget.GetProviderBytes();
                ISyncProviderBytes providerSource = syncSource.GetProviderBytes();
                // A null from either byte provider skips straight to the file-based route, with no
                // byte failure recorded.
                if ((providerSource != null) && (providerTransfer != null))
                {
                    byte[] bytes = providerSource.GetBytes(file);
                    if (bytes == null)
                    {
                        syncEngineResults.AddByteDownloadFailure(file.name);
                        //Continue with file based wen have a download issue
                    }

                    // PutBytes is only tried with downloaded bytes. A failed download leaves
                    // outputfile null, so both a download failure and an upload failure are
                    // recorded before the fallback runs.
                    outputfile = bytes != null ? providerTransfer.PutBytes(bytes, file, file.modified_at, options) : null;

                    if (outputfile == null)
                    {
                        syncEngineResults.AddByteUploadFailure(file.name);
                        //continue with file based wen have an upload issue
                    }
                }
            }

            if (outputfile == null)//byte level not supported or transfer Failed
            {
                string fileStr = "";
                try
                {
                    // A null or empty string from GetFile skips the put entirely, so the transfer
                    // ends in the failure branch below.
                    fileStr = syncSource.GetFile(file);
                }
                catch (ProviderMetadataReadException readException)
                {
                    // A metadata read failure is reported, but the file still moves without
                    // metadata. Turning IncludeMetadata off steers the put below to plain PutFile.
                    options.IncludeMetadata = false;
                    syncEngineResults.AddFailureToReadMetdataFile(syncSource.ProviderLocation, readException.Message);
                }

                if (!string.IsNullOrEmpty(fileStr))
                {
                    var metadataFileMover = GetMetadataProviderOnTransfer(syncTarget);
                    // Targets that take metadata with the file get both in one call. For such
                    // targets getSupportedFormat always returns FILE, so they only ever reach this
                    // route.
                    if ((metadataFileMover != null) && options.IncludeMetadata)
                    {
                        // this is sort of a bespoke implementation for ProWorkspace so that we can include the metadata at the same time
                        // as putting the file into the folder.
                        try
                        {
                            outputfile = metadataFileMover.PutFileWithMetadataXML(fileStr, file, file.AttachedMetadata, file.modified_at, options);
                        }
                        catch (ProviderMetadataWriteException metadataWriteException)
                        {
                            // We can fail to write metadata but file has been transferred, in this case we need to just log this rather then treat as a fail
                            syncEngineResults.AddFailureToUpdateMetdataFile(syncSource.ProviderLocation, metadataWriteException.Message, false);
                        }

                    }
                    else
                    {
                        // Used when the target has no metadata-on-transfer support, or when
                        // metadata is not wanted or could not be read.
                        outputfile = syncTarget.PutFile(fileStr, file, file.modified_at, options);
                    }

                }
            }

            if (outputfile != null)
            {
                // Transfer and Update both set Updated here; the added-versus-updated distinction
                // lives only in the FileTransferResults action.
                outputfile.Status = SyncEnums.SyncStatus.Updated;

                // An output file without a relative path raises a transient ClarityException after
                // the target already holds the file, rather than returning false.
                if (outputfile.fileRelativePath == null || outputfile.fileRelativePath.IsEmpty())
                {
                    throw new ClarityException("No Relative path specified for update file: " + outputfile.name + "!",
                        ClarityErrorCode.ETLDataSourceProviderError_502, Telsavia.PluginAPI.Task.TargetErrorType.Transient);
                }
                outputfile.CorrespondingFile = file;//For Metadata updates we need to have a reference between the both files as we create a new one for the target
                fileTransferResults = FileTransferResults.GetResults(FileTransferResults.FileTransferAction.AddedFile, outputfile, file.AttachedMetadata);
                // Success and failure entries are keyed by the source file's relative path and the
                // target's location.
                syncEngineResults.AddSuccess(file.fileRelativePath.Path, syncTarget.ProviderLocation, SyncEngineResults.SyncActionNotificationType.Add);
                return true;
            }

            fileTransferResults = null;
            syncEngineResults.AddFailure(file.fileRelativePath.Path, syncTarget.ProviderLocation, SyncEngineResults.SyncActionNotificationType.Add);
            return false;
        }

        /// <summary>
        /// Same flow as Transfer, step for step, except that the result carries the UpdatedFile
        /// action. A change to the fallback logic in one of the two methods has to be made in the
        /// other as well.
        /// </summary>
        internal static bool Update(ISyncProvider syncTarget, ISyncProvider syncSource, IFileSync file, TransferOptions options,
                SyncEngineResults syncEngineResults, out FileTransferResults fileTransferResults)
        {
            IFileSync outputfile = null;

            if (getSupportedFormat(syncTarget, syncSource, file.size, options.ForceFileBasedTransfer) == ScanFileFormats.Format.BYTE)
            {
                ISyncProviderBytes providerTransfer = syncTarget.GetProviderBytes();
                ISyncProviderBytes providerSource = syncSource.GetProviderBytes();
                if ((providerSource != null) && (providerTransfer != null))
                {
                    byte[] bytes = providerSource.GetBytes(file);
                    if (bytes == null)
                    {
                        syncEngineResults.AddByteDownloadFailure(file.name);
                        //Continue with file based wen have a download issue
                    }

                    outputfile = bytes != null ? providerTransfer.PutBytes(bytes, file, file.modified_at, options) : null;

                    if (outputfile == null)
                    {
                        syncEngineResults.AddByteUploadFailure(file.name);
                        //continue with file based wen have an upload issue
                    }
                }
            }

            if (outputfile == null)//byte level not supported or transfer Failed
            {
                //pull file from source
                string fileStr = "";
                try
                {
                    fileStr = syncSource.GetFile(file);
                }
                catch (ProviderMetadataReadException readException)
                {
                    options.IncludeMetadata = false;
                    syncEngineResults.AddFailureToReadMetdataFile(syncSource.ProviderLocation, readException.Message);
                }

                if (!string.IsNullOrEmpty(fileStr))
                {
                    var metadataFileMover = GetMetadataProviderOnTransfer(syncTarget);
                    if ((metadataFileMover != null) && options.IncludeMetadata)
                    {
                        // this is sort of a bespoke implementation for ProWorkspace so that we can include the metadata at the same time
                        // as putting the file into the folder.
                        try
                        {
                            outputfile = metadataFileMover.PutFileWithMetadataXML(fileStr, file, file.AttachedMetadata, file.modified_at, options);
                        }
                        catch (ProviderMetadataWriteException metadataWriteException)
                        {
                            // We can fail to write metadata but file has been transferred, in this case we need to just log this rather then treat as a fail
                            syncEngineResults.AddFailureToUpdateMetdataFile(syncSource.ProviderLocation, metadataWriteException.Message, false);
                        }
                    }
                    else
                    {
                        outputfile = syncTarget.PutFile(fileStr, file, file.modified_at, options);
                    }
                }
            }

            if (outputfile != null)
            {
                outputfile.Status = SyncEnums.SyncStatus.Updated;

                if (outputfile.fileRelativePath == null || outputfile.fileRelativePath.IsEmpty())
                {
                    throw new ClarityException("No Relative path specified for update file: " + outputfile.name + "!",
                        ClarityErrorCode.ETLDataSourceProviderError_502, Telsavia.PluginAPI.Task.TargetErrorType.Transient);
                }

                outputfile.CorrespondingFile = file;//For Metadata updates we need to have a reference between the both files as we create a new one for the target

                fileTransferResults = FileTransferResults.GetResults(FileTransferResults.FileTransferAction.UpdatedFile, outputfile,file.AttachedMetadata);
                syncEngineResults.AddSuccess(file.fileRelativePath.Path, syncTarget.ProviderLocation, SyncEngineResults.SyncActionNotificationType.Add);

                return true;
            }

            fileTransferResults = null;
            syncEngineResults.AddFailure(file.fileRelativePath.Path, syncTarget.ProviderLocation, SyncEngineResults.SyncActionNotificationType.Add);

            return false;
        }

        /// <summary>
        /// Precedence of the checks: forced file mode wins, then either side supporting metadata on
        /// transfer forces FILE. Next comes BYTE, which needs source byte download, target byte
        /// upload, a target that is not a Network location, a size of at most 512 MiB and both byte
        /// providers present. After that comes FILE if both sides support files; otherwise a
        /// transient ClarityException is thrown.
        /// </summary>
        internal static ScanFileFormats.Format getSupportedFormat(this ISyncProvider syncTarget, ISyncProvider syncSource, long size, bool forceFileBased=false)
        {
            if (forceFileBased)
            {
                return ScanFileFormats.Format.FILE;
            }

            //if either of the products support transfer meta file in bulk then force file based
            if ((GetMetadataProviderOnTransfer(syncTarget) != null) || (GetMetadataProviderOnTransfer(syncSource) != null))
                return ScanFileFormats.Format.FILE;
            
            if (syncSource.DownloadScanFileFormatsSupported().HasFlag(ScanFileFormats.Format.BYTE) &&
                syncTarget.UploadScanFileFormatsSupported().HasFlag(ScanFileFormats.Format.BYTE) &&
                syncTarget.LocationType != FileSyncLocationConsts.LocationType.Network)
            {
                // 512 * 1024 * 1024 is 536,870,912 bytes and fits in an int. A file of exactly
                // that size still goes by bytes, and one byte more goes by file.
                if (size > 512 * 1024 * 1024) // > 512 Mb
                    return ScanFileFormats.Format.FILE;

                ISyncProviderBytes providerTransfer = syncTarget.GetProviderBytes();
                ISyncProviderBytes providerSource = syncSource.GetProviderBytes();
                // If either byte provider is missing, the method falls through to the FILE check
                // instead of failing.
                if ((providerSource != null) && (providerTransfer != null))
                {
                    return ScanFileFormats.Format.BYTE;
                }
            }

            if (syncSource.DownloadScanFileFormatsSupported().HasFlag(ScanFileFormats.Format.FILE) &&
                syncTarget.UploadScanFileFormatsSupported().HasFlag(ScanFileFormats.Format.FILE))
            {
                return ScanFileFormats.Format.FILE;
            }

            throw new ClarityException(string.Format("NO valid sync format found: {0}, {1}", syncSource.UploadScanFileFormatsSupported(), 
                syncTarget.UploadScanFileFormatsSupported()), ClarityErrorCode.ETLDataSourceProviderError_502, Telsavia.PluginAPI.Task.TargetErrorType.Transient);

        }

        /// <summary>
        /// Asks the provider to find and delete the file, and records a Remove success or failure
        /// keyed by the file's relative path.
        /// </summary>
        internal static bool RemoveFromProvider(this ISyncProvider provider, IFileSync file, ref SyncEngineResults syncEngineResults)
        {
            if (provider.FindFileAndRemove(file))
            {
                syncEngineResults.AddSuccess(file.fileRelativePath.Path, provider.ProviderLocation,
                    SyncEngineResults.SyncActionNotificationType.Remove);

                return true;
            }

            syncEngineResults.AddFailure(file.fileRelativePath.Path, provider.ProviderLocation,
                    SyncEngineResults.SyncActionNotificationType.Remove);

            return false;
        }

        /// <summary>
        /// For each lookup file, takes the first entry in findInFileList with an equal relative
        /// path key, using a case-sensitive string compare. When nothing matches it logs and adds
        /// null, so the result has exactly one entry per lookup file, in the same order. Each
        /// lookup scans the whole list.
        /// </summary>
        internal static IList<IFileSync> GetRelatedFiles(IList<IFileSync> lookupFiles, IList<IFileSync> findInFileList, Action<string, bool> logF)
        {
            IList <IFileSync> related = new List<IFileSync>();
            foreach (var f in lookupFiles)
            {
                IFileSync match = findInFileList.FirstOrDefault(x => x.fileRelativePath.Key == f.fileRelativePath.Key);
                if (match == null)
                {
                    logF(string.Format("Unable to find related file to {0}", f.fileRelativePath), false);
                }
                related.Add(match);
            }
            return related;
        }

        /// <summary>
        /// These three helpers detect optional provider capabilities with an as-cast and yield null
        /// when the provider does not implement the interface; callers treat null as the capability
        /// being absent.
        /// </summary>
        internal static ISyncMetadataProviderReadBulk GetMetadataProviderReadBulk(ISyncProvider syncTarget)
        {
            return syncTarget as ISyncMetadataProviderReadBulk;
        }

        internal static ISyncMetadataProviderWriteBulk GetMetadataProviderWriteBulk(this ISyncProvider syncTarget)
        {
            return syncTarget as ISyncMetadataProviderWriteBulk;
        }

        internal static ISyncMetadataProviderOnTransfer GetMetadataProviderOnTransfer(ISyncProvider syncTarget)
        {
            return syncTarget as ISyncMetadataProviderOnTransfer;
        }
    }
}
