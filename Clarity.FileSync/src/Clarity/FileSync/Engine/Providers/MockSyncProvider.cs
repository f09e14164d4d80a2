/*
 * Wraps another ISyncProvider and passes folder and file enumeration through to it, so the listing
 * reflects that provider's real contents. The read, write, delete and folder-creation members
 * return fixed values and never touch storage. GetMockProvider is the way an instance gets its
 * wrapped provider and location, because those fields are private and have no other setter. The
 * capability properties report fixed answers: a non-flat layout, no date override, and an Unknown
 * location type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Clarity.FileAccessor;
using Dalrafen.FileSync.Engine.Interfaces;
using Dalrafen.FileSync;
using Dalrafen.FileSync.Engine;
using Dalrafen.FileSync.Engine.Providers;


namespace Clarity.FileSync.Engine.Providers
{
    internal class MockSyncProvider : ISyncProvider, ISyncProviderBytes
    {
        /// <summary>
        /// Target of both enumeration calls, so it must be set through GetMockProvider before
        /// either call is made.
        /// </summary>
        private ISyncProvider _syncProvider;
        private ProviderLocation _source;

        /// <summary>
        /// Returns whatever location was handed to GetMockProvider, so the wrapper reports the same
        /// side as the caller chose.
        /// </summary>
        public ProviderLocation ProviderLocation => _source;

        public bool OverrideModificationDate => false;

        public bool DelayedPropertiesOnUpload => false;

        public FileSyncLocationConsts.LocationType LocationType => FileSyncLocationConsts.LocationType.Unknown;
        
        /// <summary>
        /// Each read builds a new default ReliableSnapshotValues, so no snapshot value type is
        /// declared reliable.
        /// </summary>
        public ReliableSnapshotValues ReliableSnapshotValuesTypes => new ReliableSnapshotValues();

        /// <summary>
        /// Private fields can only be set inside the class, so this factory is the path that
        /// assigns _syncProvider and _source. An instance made with a plain new keeps _syncProvider
        /// null, and either Enumerate method would then throw a NullReferenceException.
        /// </summary>
        internal static ISyncProvider GetMockProvider(ISyncProvider syncSource, ProviderLocation source)
        {
            var mockProvider = new MockSyncProvider()
            {
                _syncProvider = syncSource,
                _source = source
            };
            return mockProvider;
        }

        public bool IsFlatStructure => false;
        public string BaseFolder => "";
        public string GetRequests => "";

        public bool AlwaysCreateNew => false;

        public string Url => throw new NotImplementedException();

        /// <summary>
        /// Passes the recurse flag through unchanged and returns the wrapped provider's list as is.
        /// </summary>
        public IList<IFolderSync> EnumerateFolderItems(bool recurse)
        {
            return _syncProvider.EnumerateFolderItems(recurse);
        }

        public IList<IFileSync> EnumerateItems(bool recurse)
        {
            return _syncProvider.EnumerateItems(recurse);
        }

        /// <summary>
        /// Reports success for any file, including null, without removing anything.
        /// </summary>
        public bool FindFileAndRemove(IFileSync file)
        {
            return true;
        }

        /// <summary>
        /// All four read methods return null or an empty string rather than content, so callers
        /// that use the result must handle the empty case.
        /// </summary>
        public byte[] GetBytes(IFileSync file)
        {
            return null;
        }

        public string GetFile(IFileSync file)
        {
            return "";
        }

        public Stream GetStream(IFileSync file)
        {
            return null;
        }

        /// <summary>
        /// Each Put method returns null whatever data or options arrive, so nothing is written or
        /// cached.
        /// </summary>
        public IFileSync PutBytes(byte[] data, IFileSync fileLookup, DateTime? modifiedDate, TransferOptions options)
        {
            return null;
        }


        public IFileSync PutFile(string fileName, IFileSync fileLookup, DateTime? modifiedDate, TransferOptions options)
        {
            return null;
        }


        public IFileSync PutStream(Stream streamData, IFileSync fileLookup, DateTime? modifiedDate, bool newVersion)
        {
            return null;
        }

        public bool CreateFolder(FileSyncRelativeDirectoryPath relativePath)
        {
            return true;
        }

        /// <summary>
        /// Upload and download both advertise byte and file transfer, combined as flags.
        /// </summary>
        public ScanFileFormats.Format UploadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
        }

        public ScanFileFormats.Format DownloadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
        }

        /// <summary>
        /// Accepts every direction, so engine checks on direction never reject this provider.
        /// </summary>
        public bool SupportsSyncDirection(SyncEngineDirection syncDirection)
        {
            return true;
        }

        public IList<IFileSync> EnumerateItemsFromCache(IList<IFileSync> existingItems)
        {
            throw new NotImplementedException();
        }

        public bool UploadScanFileTypeSupported(string fileExtension)
        {
            throw new NotImplementedException();
        }

        public void SetOverrideDirectory(string baseFolder, bool flat)
        {
            throw new NotImplementedException();
        }

        public void SetIdentityMapping(ProviderIdentifierMapping identityMapping)
        {
            throw new NotImplementedException();
        }

        public void Cleanup()
        {
            throw new NotImplementedException();
        }
    }
}
