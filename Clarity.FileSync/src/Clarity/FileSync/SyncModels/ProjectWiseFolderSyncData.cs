/*
 * ProjectWise folder as a sync folder. create fills it from FileAccessorModelData and keeps the
 * connection with it.
 */
using Clarity.FileAccessor;
using Clarity.FileAccessor.Models;
using Clarity.FileSync.Engine.CheckSumHashing;
using Clarity.ProjectWiseUtils;
using Dalrafen.FileSync;
using System;

namespace Clarity.FileSync.SyncModels
{
        internal class ProjectWiseFolderSyncData : BaseSyncItem, IFolderSync
        {
                public int childCount { get; set; }

                public FileSyncRelativeDirectoryPath folderRelativePath { get; set; }

                public ProjectWiseConnection connection { get; set; }

                /// <summary>
                /// The relative path loses its leading backslashes as in the file version.
                /// fullPath, however, is taken from md.FullPath as given rather than joined with
                /// BasePath.
                /// </summary>
                internal static IFolderSync create(FileAccessorModelData md, ProjectWiseConnection projectWiseConnection)
                {
                        ProjectWiseFolderSyncData ret = new ProjectWiseFolderSyncData();
                        ret.name = md.Name;
                        ret.folderRelativePath = new FileSyncRelativeDirectoryPath(md.RelativePath.Path.TrimStart(new char[] { '\\' }));
                        ret.fullPath = md.FullPath;
                        ret.modified_at = md.ModificationDate;
                        ret.connection = projectWiseConnection;
                        ret.childCount = md.ChildCount;
                        return ret;
                }
        }
}
