/*
 * Gives the sync engine read and write access to a folder on a local or network file system. The
 * constructor checks the base directory in a fixed order, creates it only for a destination, and
 * then obtains a NetworkApi for it. Each Put method maps the file's relative path through
 * TransferOptions and writes beneath the base directory. It then applies the requested time with
 * setWriteTime, builds a DiskFile with size, UTC write time and hashes, and stores it in Cache.
 * The Put and Get methods log failures and return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;
using Clarity.FileAccessor;
using Dalrafen.FileSync.Engine.Interfaces;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SysUtils;
using Dalrafen.FileSync.Engine.Providers;

namespace Clarity.FileSync.Engine.Providers
{
    public class NetworkProvider : BaseProvider, ISyncProvider, ISyncProviderTest, ISyncProviderBytes
    {
        /// <summary>
        /// Set once at the end of the constructor, after every directory check has passed;
        /// GetProviderApi and RemoveFolder use it.
        /// </summary>
        private readonly NetworkApi _networkApi;
        /// <summary>
        /// Root that every relative path is combined with; it keeps the constructor argument as
        /// given, not a normalised full path.
        /// </summary>
        private string _baseDirectory = "";
        protected override IFileSyncProviderApi GetProviderApi() { return _networkApi; }

        public override FileSyncLocationConsts.LocationType LocationType => FileSyncLocationConsts.LocationType.Network;
        public override string BaseFolder => _baseDirectory;

        /// <summary>
        /// True here, unlike the Office 365 provider, because the Put methods set the file's last
        /// write time themselves through setWriteTime.
        /// </summary>
        public bool OverrideModificationDate { get { return true; } }

        /// <summary>
        /// The checks run in order: non-empty path, then existence (with a mapped-drive check and
        /// creation for Dest), then rooted path, blocked-folder test, and a write test for Dest
        /// only. Any failure throws, so a constructed provider always points at an existing
        /// directory.
        /// </summary>
        public NetworkProvider(string baseDirectory, ProviderLocation location, Action<string, bool> logF) : base(location, new ProviderOptions(), logF)
        {
            if (string.IsNullOrEmpty(baseDirectory))
            {
                throw new ClarityException("No base network directory specified!", ClarityErrorCode.FileSystem_DirectoryInvalid, TargetErrorType.Source);
            }
            _baseDirectory = baseDirectory;
            // A missing directory only ends in failure for a source. A destination directory is
            // created further down.
            if (!Directory.Exists(baseDirectory))
            {
                // Matches drive-letter paths such as "Z:\data" (rooted, at least three characters,
                // colon second). "\\server\share" fails the check because UNC paths start with a
                // double backslash.
                bool IsDrivePath(string path)
                {
                    return Path.IsPathRooted(path) &&
                           path.Length >= 3 &&
                           path[1] == ':' &&
                           !path.StartsWith(@"\\");
                }
                
                if (IsDrivePath(baseDirectory))
                {
                    var driveLetter = char.ToUpper(baseDirectory[0]);
                    var drives = DriveInfo.GetDrives();
                    // The drive must both exist and report IsReady. A mapped letter that is listed
                    // but disconnected still counts as missing and raises the DriveNotFound error.
                    var driveExists = drives.Any(drive => drive.Name[0] == driveLetter && drive.IsReady);
                    if (!driveExists)
                    {
                        // The domain-qualified account is put in the message so the user can see
                        // which identity could not reach the drive.
                        var userName = Environment.UserDomainName + "\\" + Environment.UserName;
                        var errorMsg = GetNetworkDriveError(driveLetter.ToString(), userName);
                        throw new ClarityException(errorMsg, ClarityErrorCode.FileSystem_DriveNotFound, TargetErrorType.Source);
                    }
                }

                if (location == ProviderLocation.Dest)
                {
                    logF?.Invoke("Sync directory " + baseDirectory + " does not exist. Creating an empty directory.", true);
                    // Runs before the rooted-path test below, so for a destination the folder is
                    // created first and the path is only checked for being absolute afterwards.
                    baseDirectory.ExistsOrCreateFolderThrow();
                }
                else
                {
                    throw new ClarityException("Network directory not found!", ClarityErrorCode.FileSystem_DirectoryInvalid, TargetErrorType.Source);
                }
            }

            // Runs for existing directories too, so a relative path that happens to resolve
            // against the process working directory is still rejected as a configuration error.
            if (!Path.IsPathRooted(baseDirectory))
            {
                throw new ClarityException("The Target Folder must be configured as a full file path.", ClarityErrorCode.FileSystem_DirectoryInvalid, TargetErrorType.Configuration);
            }

            // SecDefinition decides whether the folder is protected and can log through logF. A
            // blocked folder throws ApplicationException rather than ClarityException.
            if (SecDefinition.IsBlockedDir(baseDirectory,  m => logF?.Invoke(m, true)))
            {
                throw new ApplicationException("The destination folder: " + baseDirectory + " is protected. Tasks cannot run against protected folder locations.");
            }

            // Only destinations must be writable, so a read-only share still works as a source.
            if (location == ProviderLocation.Dest)
            {
                SysIOExtension.TestWritable(baseDirectory);
            }

            _networkApi = NetworkApi.GetNetworkApi(baseDirectory, logF);
        }


        /// <summary>
        /// Builds the mapped-drive help text with the drive letter and account. Because the string
        /// is verbatim, its line breaks and leading spaces are part of the message.
        /// </summary>
        public static string GetNetworkDriveError(string driveLetter, string userName)
        {
            var networkDriveError = $@"Could not find network folder target with user {userName}. Because we are running as a Windows Service, it may not be possible to access mapped drives. As such you may need to change ""{driveLetter}:\"" into the equivalent UNC path (i.e.  ""\\myServer\Share""). 
            Example:
            - Instead of: {driveLetter}:\folder\
            - Use: \\ServerName\ShareName\folder\. Ask your IT department for help with this if you do not know the full UNC path";
            return networkDriveError;
        }

        public ScanFileFormats.Format UploadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
        }

        public ScanFileFormats.Format DownloadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
        }
        
        /// <summary>
        /// Declares date, size and SHA1 reliable, which matches what the Put methods record:
        /// LastWriteTimeUtc, file length and a SHA1 of the written file.
        /// </summary>
        public ReliableSnapshotValues ReliableSnapshotValuesTypes => new ReliableSnapshotValues(ReliableSnapshotValues.TypesOfSnapshotValues.DateModified
                                                                                                 | ReliableSnapshotValues.TypesOfSnapshotValues.Size 
                                                                                                 | ReliableSnapshotValues.TypesOfSnapshotValues.SHA1);

        /// <summary>
        /// Overwrites any existing file at the mapped path. On success it returns the cached
        /// DiskFile; it returns null if setWriteTime fails, the path is too long, or any other
        /// exception occurs.
        /// </summary>
        public IFileSync PutStream(Stream streamData, IFileSync file, DateTime? modifiedDate, TransferOptions options)
        {
            // Flattening or mapping from options decides the final relative path. The same value
            // is stored as both FileRelativePath and fileRelativePathCompare below.
            var relativePath = options.GetFlattenedOrMappedFilePath(file.fileRelativePath);
            var fullPath = Path.Combine(_baseDirectory, relativePath.CleanAndFormatPathToSlashType());
            try
            {
                // Makes sure the parent folder exists before File.Create, which would otherwise
                // throw DirectoryNotFoundException for a new subfolder.
                CreateFolder(new FileSyncRelativeDirectoryPath(relativePath.PathWithoutFileName));
                using (var outStream = File.Create(fullPath))
                {
                    // Rewinds a seekable stream so the whole content is copied even if it was read
                    // earlier; a non-seekable stream is copied from its current position.
                    if (streamData.CanSeek)
                    {
                        streamData.Seek(0, SeekOrigin.Begin);
                    }
                    streamData.CopyTo(outStream);
                }

                // A false result means the file vanished or its time could not be set. The write
                // is then reported as a failure and nothing is cached, even though the file stays
                // on disk.
                if (setWriteTime(fullPath, modifiedDate))
                {
                    var diskFile = new DiskFile()
                    {
                        name = Path.GetFileName(fullPath),
                        fullPath = fullPath
                    };
                    diskFile.FileRelativePath = relativePath;
                    diskFile.fileRelativePathCompare = relativePath;
                    // Size and time are read back from disk after the write time is set, so the
                    // cached entry matches what a later scan would see.
                    var info = new FileInfo(fullPath);
                    diskFile.size = info.Length;
                    diskFile.modified_at = info.LastWriteTimeUtc;
                    diskFile.hashes.sha1 = ChecksumUtil.ComputeSHA1(fullPath);
                    // Both hashes are computed over the file as written, which reads it from disk
                    // again.
                    diskFile.hashes.clarityHash = ChecksumUtil.GetChecksum(HashingAlgoTypes.CLARITYHASH, fullPath);
                    Cache.PutDocument(diskFile);
                    return diskFile;
                }
                else
                {
                    return null;
                }
            }
            catch (PathTooLongException)
            {
                // A too-long path is logged as information rather than through LogAggregate, and
                // returns null like every other failure.
                LogInfo("Path is too long for network download: " + fullPath);
                return null;
            }
            catch (Exception ex)
            {
                LogAggregate(ex, "Error uploading: " + fullPath);
                return null;
            }
        }

        /// <summary>
        /// Follows the same steps as PutStream, but writes the byte array with File.WriteAllBytes,
        /// which replaces any existing file.
        /// </summary>
        public override IFileSync PutBytes(byte[] data, IFileSync file, DateTime? modifiedDate, TransferOptions options)
        {
            var relativePath = options.GetFlattenedOrMappedFilePath(file.fileRelativePath);

            var fullPath = Path.Combine(_baseDirectory, relativePath.CleanAndFormatPathToSlashType());
            try
            {
                LogInfo("Put Bytes in relative file " + relativePath.CleanAndFormatPathToSlashType());
                CreateFolder(new FileSyncRelativeDirectoryPath(relativePath.PathWithoutFileName));
                File.WriteAllBytes(fullPath, data);
                if (setWriteTime(fullPath, modifiedDate))
                {
                    var diskFile = new DiskFile()
                    {
                        name = Path.GetFileName(fullPath),
                        fullPath = fullPath
                    };
                    diskFile.FileRelativePath = relativePath;
                    diskFile.fileRelativePathCompare = relativePath;
                    var info = new FileInfo(fullPath);
                    diskFile.size = info.Length;
                    diskFile.modified_at = info.LastWriteTimeUtc;
                    diskFile.hashes.sha1 = ChecksumUtil.ComputeSHA1(fullPath);
                    // The clarity hash is computed from the in-memory array instead of re-reading
                    // the file; SHA1 above still reads the file from disk.
                    diskFile.hashes.clarityHash = ChecksumUtil.GetChecksum(HashingAlgoTypes.CLARITYHASH, data);
                    Cache.PutDocument(diskFile);
                    return diskFile;
                }
                else
                {
                    return null;
                }
            }
            catch (PathTooLongException)
            {
                LogInfo("Path is too long for network download: " + fullPath);
                return null;
            }
            catch (Exception ex)
            {
                LogAggregate(ex, $"Error saving bytes: {fullPath} : {ex.GetType()} - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Copies a local file into place, or only refreshes metadata when the file is already at
        /// its destination. Returns the cached DiskFile, or null on any failure.
        /// </summary>
        public override IFileSync PutFile(string fileName, IFileSync file, DateTime? modifiedDate, TransferOptions options)
        {
            var relativePath = options.GetFlattenedOrMappedFilePath(file.fileRelativePath);

            // The base directory is made absolute here so the case-insensitive comparison below
            // against Path.GetFullPath(fileName) compares like with like.
            var fullPath = Path.Combine(Path.GetFullPath(_baseDirectory), relativePath.CleanAndFormatPathToSlashType());
            try
            {
                if (File.Exists(fullPath) && string.Equals(Path.GetFullPath(fileName), fullPath, StringComparison.OrdinalIgnoreCase)) // downloaded in place: a forced overwrite would copy the file onto itself
                {
                    LogInfo("Direct Download " + relativePath.CleanAndFormatPathToSlashType() + ".");
                    // In place, a failed time update is only logged and the file is still cached
                    // and returned, unlike the copy path below, which returns null.
                    var isSetWriteTime = setWriteTime(fullPath, modifiedDate);
                    if (!isSetWriteTime)
                    {
                        LogInfo("Unable to set modification date on local file? " + fullPath);
                    }

                    var diskFile = new DiskFile()
                    {
                        name = Path.GetFileName(fullPath),
                        fullPath = fullPath
                    };
                    diskFile.FileRelativePath = relativePath;
                    diskFile.fileRelativePathCompare = relativePath;
                    var info = new FileInfo(fullPath);
                    diskFile.size = info.Length;
                    diskFile.modified_at = info.LastWriteTimeUtc;
                    diskFile.hashes.sha1 = ChecksumUtil.ComputeSHA1(fullPath);
                    diskFile.hashes.clarityHash = ChecksumUtil.GetChecksum(HashingAlgoTypes.CLARITYHASH, fullPath);
                    Cache.PutDocument(diskFile);
                    return diskFile;
                }

                // A missing source throws inside the try, so it is logged through LogAggregate and
                // the method returns null.
                if (!File.Exists(fileName))
                {
                    throw new InvalidOperationException(
                        "Network Provider: Error int Network-PutFile sync: Input file doesn't exist on disk '" + fileName +
                        "'");
                }

                CreateFolder(new FileSyncRelativeDirectoryPath(relativePath.PathWithoutFileName));
                // The third argument allows overwriting, so an existing destination file is
                // replaced.
                File.Copy(fileName, fullPath, true);
                if (setWriteTime(fullPath, modifiedDate))
                {
                    var diskFile = new DiskFile()
                    {
                        name = Path.GetFileName(fullPath),
                        fullPath = fullPath
                    };
                    diskFile.FileRelativePath = relativePath;
                    diskFile.fileRelativePathCompare = relativePath;
                    var info = new FileInfo(fullPath);
                    diskFile.size = info.Length;
                    diskFile.modified_at = info.LastWriteTimeUtc;
                    diskFile.hashes.sha1 = ChecksumUtil.ComputeSHA1(fullPath);
                    diskFile.hashes.clarityHash = ChecksumUtil.GetChecksum(HashingAlgoTypes.CLARITYHASH, fullPath);
                    Cache.PutDocument(diskFile);
                    return diskFile;
                }
                else
                {
                    return null;
                }
            }
            catch (PathTooLongException)
            {
                LogInfo("Path is too long for network download: " + fullPath);
                return null;
            }
            catch (Exception ex)
            {
                LogAggregate(ex, "Error uploading " + fullPath);
                return null;
            }
        }

        /// <summary>
        /// Reads by the file's own relative path, without TransferOptions mapping or slash cleanup.
        /// A file that is missing, too long or unreadable yields null.
        /// </summary>
        public override byte[] GetBytes(IFileSync file)
        {
            var fullPath = Path.Combine(_baseDirectory, file.fileRelativePath.Path);
            try
            {
                // The exception thrown here is caught just below, so callers never see it, only
                // the null result.
                if (!File.Exists(fullPath))
                {
                    throw new ApplicationException("Requesting network sync file: " + fullPath + " that does not exist!");
                }

                return File.ReadAllBytes(fullPath);
            }
            catch (PathTooLongException)
            {
                LogInfo("Path is too long for network download: " + fullPath);
                return null;
            }
            catch (Exception ex)
            {
                LogAggregate(ex, "Error getting file bytes: " + fullPath);
                return null;
            }
        }

        /// <summary>
        /// Returns the full path of the file where it already is, without copying it. A missing
        /// file or any error yields null.
        /// </summary>
        public string GetFile(IFileSync file)
        {
            var fullPath = Path.Combine(_baseDirectory, file.fileRelativePath.Path);
            try
            {
                if (!File.Exists(fullPath))
                {
                    throw new ApplicationException("Requesting network sync file: " + fullPath + " that does not exist!");
                }

                return fullPath;
            }
            catch (PathTooLongException)
            {
                LogInfo("Path is too long for network download: " + fullPath);
                return null;
            }
            catch (Exception ex)
            {
                LogAggregate(ex, "Error getting file: " + fullPath);
                return null;
            }
        }


        /// <summary>
        /// Returns true when no date is requested, when the existing time is within a minute, or
        /// once the time is set. It returns false when the file is missing or setting throws.
        /// </summary>
        private bool setWriteTime(string fullPath, DateTime? modifiedDate)
        {
            try
            {
                // A null date leaves the file's time as the write produced it and still counts as
                // success.
                if (!modifiedDate.HasValue)
                {
                    return true;
                }

                if (File.Exists(fullPath))
                {
                    // The difference is taken against the UTC write time, so modifiedDate is
                    // treated as UTC. For example, a target of 10:00:30 against a current 10:00:00
                    // gives 0.5 minutes, and nothing is written.
                    var diffInMinutes = Math.Abs((modifiedDate.Value - File.GetLastWriteTimeUtc(fullPath)).TotalMinutes);
                    if (diffInMinutes < 1d)
                    {
                        return true;
                    }

                    // Used only when the times differ by a minute or more, such as 10:02 against
                    // 10:00.
                    fullPath.SetLastWriteTimeUtcWithRetry(modifiedDate.Value);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception wex)
            {
                // Reads the current time again only to add it to the detailed log entry. The first
                // message goes out with true and the detailed one with false.
                var lastWriteTime = File.GetLastWriteTimeUtc(fullPath);
                _logF?.Invoke("Unable to set write time for network file: " + fullPath + " - " + wex.Message + "!", true);
                _logF?.Invoke($"Unable to set write time for network file: {fullPath} - {wex.Message}! CurrentTime: {lastWriteTime}, Setting Write Time: {modifiedDate.Value}", false);
                return false;
            }
        }
        
        /// <summary>
        /// Passes the base directory and the unmapped relative path to NetworkApi; nothing is
        /// caught here, so its exceptions reach the caller.
        /// </summary>
        public bool RemoveFolder(FileSyncRelativeDirectoryPath relativePath)
        {
            return _networkApi.DeleteFolder(_baseDirectory, relativePath.Path);
        }
    }
}
