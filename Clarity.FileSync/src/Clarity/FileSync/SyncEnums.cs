using System;
using System.Collections.Generic;
using Telsavia.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;

namespace Clarity.FileSync
{
    public class SyncEnums
    {
        /// <summary>
        /// List of possible sync states when syncing individual files
        /// </summary>
        public enum SyncStatus
        {
            /// <summary>
            /// Default
            /// </summary>
            Unknown,
            /// <summary>
            /// The files are the same
            /// </summary>
            Same,
            /// <summary>
            /// The file is unique to this folder, it should be copied to the other target folder
            /// </summary>
            CopyFromThis,

            /// <summary>
            /// The file has been updated (Is newer) and the corresponding (previous, earlier or older) file in the other target folder should be updated.
            /// </summary>
            UpdateFromThis,

            /// <summary>
            /// The file has been updated in the other target folder and is newer 
            /// or is unique to the other target folder.
            /// This file should be updated or coppied from the other target folder.
            /// </summary>
            UpdateFromOther,

            /// <summary>
            /// When not to copy
            /// </summary>
            NoCopy,

            /// <summary>
            /// Both files have been changed, but do not compare
            /// </summary>
            BothChangedConflict,

            /// <summary>
            /// File has been deleted.
            /// </summary>
            Deleted,

            /// <summary>
            /// Custom name for file has been changed -- often occurs in file flatten
            /// </summary>
            Updated,

            /// <summary>
            /// File not copied as it would have had the same name.
            /// </summary>
            FlattenedDuplicate,

            // The names the integration plug-ins give these states, each seen from the file's own side.
            DoDownload = CopyFromThis,
            DoUpload = CopyFromThis,
            NewFile = CopyFromThis,
            Missing = CopyFromThis,
            NEWONLOCAL = CopyFromThis,
            SyncPullNeeded = CopyFromThis,
            SyncPushNeeded = CopyFromThis,
            add = CopyFromThis,
            ReplaceTarget = UpdateFromThis,
            Outdated = UpdateFromThis,
            NewerLocally = UpdateFromThis,
            NEVERSION = UpdateFromThis,
            SyncVersionNeeded = UpdateFromThis,
            upVersion = UpdateFromThis,
            RetainTarget = Same,
            AlreadyType = Same,
            Ok = Same,
            AMALGAMATED = Same,
            SyncOK = Same,
            synched = Same,
        }

        public enum SyncChangeType
        {
            FileVersion,
            DateModified,
            Metadata,
            FileSize,
            Unknown,
            OtherFileDoesNotExist,
            FlattenedDuplicate,
        }


        public enum MetadataState
        {
            Newer, // The file system version is newer than the metadata version
            Older, // The metadata version is newer than the file system version
            Same,
            Undetermined,
        }

        internal static string SyncEnumToString(SyncStatus status)
        {
            switch (status)
            {
                case SyncStatus.CopyFromThis: return "Is Newer";
                case SyncStatus.BothChangedConflict: return "Both Have Changed Conflict";
                case SyncStatus.UpdateFromThis: return "Is Newer";
                case SyncStatus.Same: return "Same";
                case SyncStatus.Deleted: return "Removed";
                case SyncStatus.FlattenedDuplicate: return "Already copied one";
                case SyncStatus.Unknown:
                default:
                    return "Unknown";
            }
        }

        internal static string SyncStatusChangeTypeEnumToString(SyncChangeType status)
        {
            switch (status)
            {
                case SyncChangeType.FileVersion: return "File Version is Newer";
                case SyncChangeType.DateModified: return "Modification Date Is Newer";
                case SyncChangeType.Metadata: return "Metadata is Newer";
                case SyncChangeType.FileSize: return "File Size has Changed";
                case SyncChangeType.OtherFileDoesNotExist: return "Other File Does Not Exist";
                case SyncChangeType.FlattenedDuplicate: return "Already copied";
                default:
                    return "N/A";
            }
        }

        /// <summary>
        /// After sync, will folders be created when creating destination file. ie. 1\ZZZ maintained as 1\ZZZ or flattened to 1_ww
        /// Note: need to carefully understand folder hierarchy that is coming from external apps like Microsoft 365 (SharePoint) and Dropbox and the file system and Aconex
        /// </summary>
        public enum CreateSubFolderOption
        {
            /// <summary>
            /// do not create sub folders needed to create file. This will flatten the subbranch. Not impacting full branch.
            /// </summary>
            NoSubFolders = -1,

            /// <summary>
            /// create as a directory path (if not already existing)
            /// </summary>
            CreateAsDirectory = 0,

            /// <summary>
            /// create as a file name
            /// </summary>
            CreateAsFileDirectory = 1,

            // The names the integration plug-ins give these options for the zip of files to upload.
            DontCreateSubfolders = NoSubFolders,
            None = NoSubFolders,
            CreateSubfolderTree = CreateAsDirectory,
            Subfolders = CreateAsDirectory,
            StoreDirectoryNameInZip = CreateAsDirectory,
            // ProjectWise documents: the folders below the ProjectWise folder that was searched
            CreateFolderBasedOnProjectWiseDocuments = CreateAsDirectory,
            SwapProjectWiseDocSequenceParents = CreateAsDirectory,
            StripPWPath = CreateAsDirectory,
        }
    }
}
