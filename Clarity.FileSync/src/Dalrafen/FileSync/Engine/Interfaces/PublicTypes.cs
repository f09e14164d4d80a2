using System;
using System.Collections.Generic;
using Dalrafen.FileSync.Engine.Providers;
using Clarity.FileAccessor;
using Clarity.FileSync;
using Clarity.FileSync.Engine.Providers;

namespace Dalrafen.FileSync.Engine.Interfaces
{
    /// <summary>
    /// The provider interface allows accessing the data through a provider - using the data in an abstract form.
    ///  The provider can retrieve and put files and enumerate the files and folders of its location
    /// </summary>
    public interface ISyncProvider
    {
        // ######################## Data Members ############################
        FileSyncLocationConsts.LocationType LocationType { get; }
        ProviderLocation ProviderLocation { get; }
        string BaseFolder { get; }
        string GetRequests { get; }
        bool OverrideModificationDate { get; }

        // ######################## Class Properties ########################
        string Url { get; }
        ReliableSnapshotValues ReliableSnapshotValuesTypes { get; }

        // ######################## Class Functions ##########################
        bool SupportsSyncDirection(SyncEngineDirection syncDirection);
        ScanFileFormats.Format UploadScanFileFormatsSupported();
        ScanFileFormats.Format DownloadScanFileFormatsSupported();
        IList<IFileSync> EnumerateItemsFromCache(IList<IFileSync> existingItems);
        IList<IFolderSync> EnumerateFolderItems(bool recurse);
        IList<IFileSync> EnumerateItems(bool recurse);
        string GetFile(IFileSync file);
        IFileSync PutFile(string fileName, IFileSync sourceFile, DateTime? modifiedDate, TransferOptions options);
        bool FindFileAndRemove(IFileSync file);
        bool CreateFolder(FileSyncRelativeDirectoryPath relativePath);
        void SetOverrideDirectory(string baseFolder, bool flat);
        void SetIdentityMapping(ProviderIdentifierMapping identityMapping);

        void Cleanup();
    }

    public interface ISyncProviderBytes
    {
        /// <summary>Returns the binary bytes of the path given</summary>
        /// <param name="file">The relative file path</param>
        byte[] GetBytes(IFileSync file);

        /// <summary>Uploads a file in binary format</summary>
        /// <param name="data">The binary file data</param>
        /// <param name="sourceFile">The source file's metadata - used to populate file modified date</param>
        /// <returns>The file information for the newly uploaded item</returns>
        IFileSync PutBytes(byte[] data, IFileSync sourceFile, DateTime? modifiedDate, TransferOptions options);
    }

    public interface ISyncProviderStream
    {
        /// <summary>Returns the file as a stream at the path given</summary>
        /// <param name="file">The relative file path</param>
        System.IO.Stream GetStream(IFileSync file);

        /// <summary>Uploads a file in stream format</summary>
        /// <param name="data">The stream of the file</param>
        /// <param name="sourceFile">The source file's metadata - used to populate file modified date</param>
        /// <returns>The file information for the newly uploaded item</returns>
        IFileSync PutStream(System.IO.Stream data, IFileSync sourceFile, DateTime? modifiedDate, TransferOptions options);
    }

    public interface ISyncProviderTest
    {
        /// <summary>Completely deletes a target folder</summary>
        bool RemoveFolder(FileSyncRelativeDirectoryPath relativePath);
    }

    public interface ISyncMetadataProviderOnTransfer
    {
        IFileSync PutFileWithMetadataXML(string fileName, IFileSync file, string xmlMetadata, DateTime? modifiedDate, TransferOptions options);
    }

    internal interface ISyncMetadataProviderReadBulk
    {
        System.Collections.Generic.IDictionary<string,string> GetMetadata(System.Collections.Generic.IList<IFileSync> changedFiles);
    }

    internal interface ISyncMetadataProviderWriteBulk
    {
        /// <summary>Sends updates in bulk in a single go</summary>
        /// <param name="filesToUpdate">A list of files which need the metadata (full file path)</param>
        /// <param name="sourceXMLData">A dictionary mapping the full file path to a string representation of the metadata</param>
        bool UpdateAttributes(System.Collections.Generic.IList<IFileSync> filesToUpdate, System.Collections.Generic.IDictionary<string,string> sourceXMLData);
    }

    public interface ISyncSnapshotStorage
    {
        bool IsEmpty();
        bool Read();
        string SerializeMetadata();
        bool Write(string metadata);

        bool ConfigHashChanged(string hash);
        void UpdateConfigFingerprint(string hash, bool invalidateMetadata);
        void UpdateConfigFingerprintLastSeen();

        IList<IFileSync> NotFoundIn(IList<IFileSync> files1);
        Clarity.FileSync.Engine.SyncSnapshot.SyncSnapshotStorage FindPath(string key);
        void UpdateFileSnapshot(IFileSync source, IFileSync target);
    }

    public interface IComparePathGenerator
    {
        string GetComparePath(IFileSync file);
    }

    public enum ProviderLocation
    {
        Source,
        Dest
    }
}
