/*
 * ProjectWise document as a sync item that can fetch itself to local disk. create copies name,
 * size, id, date and version from FileAccessorModelData and builds the relative and full paths
 * against the connection's base path. DownloadLocal asks the connection's file accessor for the
 * file, retrying, and copies it to the requested local path when it landed elsewhere. It can also
 * bring a matching metadata XML file along and record its path in AttachedMetadata.
 */
using Clarity.FileAccessor;
using Clarity.FileAccessor.Models;
using Clarity.FileSync.Engine.CheckSumHashing;
using Clarity.ProjectWiseUtils;
using System;
using System.IO;

namespace Clarity.FileSync.SyncModels
{
    internal class ProjectWiseFileSyncData : BaseSyncItem, IFileSyncPreOps
    {
        public FileAccessorModelData modelData { get; set; }

        public string type { get { return "ProjectWise"; } }

        public ProjectWiseConnection connection { get; set; } = null;

        /// <summary>
        /// Leading backslashes are trimmed from the relative path and a trailing one from BasePath,
        /// so exactly one joins them. For example, BasePath "P:\Proj\" with relative "\Sub\A.dwg"
        /// gives the relative path "Sub\A.dwg" and fullPath "P:\Proj\Sub\A.dwg".
        /// fileRelativePathCompare stays null.
        /// </summary>
        internal static IFileSync create(FileAccessorModelData md, ProjectWiseConnection projectWiseConnection, string metadata = "")
        {
            ProjectWiseFileSyncData ret = new ProjectWiseFileSyncData();
            ret.name = md.Name;
            ret.fileRelativePath = new FileSyncRelativeFilePath(md.RelativePath.Path.TrimStart(new char[] { '\\' }));
            ret.fullPath = projectWiseConnection.BasePath.TrimEnd(new char[] { '\\' }) + "\\" + md.RelativePath.Path.TrimStart(new char[] { '\\' });
            ret.size = md.Size;
            ret.id = md.Id;
            ret.modified_at = md.ModificationDate;
            ret.modelData = md;
            ret.version = md.Version;
            ret.connection = projectWiseConnection;
            ret.AttachedMetadata = metadata;
            ret.hashes = new HashCollection();
            return ret;
        }

        /// <summary>
        /// Downloads the file to local. 
        /// </summary>
        /// <param name="file"></param>
        /// <param name="local"></param>
        public Tuple<bool, string> DownloadLocal(IFileSync file, string local, bool includeMetadata)
        {
            // Without model data, a connection or its file accessor, nothing is attempted and
            // (false, "") is returned instead of an exception.
            if (modelData == null)
            {
                return new Tuple<bool, string>(false, "");
            }

            if (connection == null)
            {
                return new Tuple<bool, string>(false, "");
            }

            if (connection.fileAccessor == null)
            {
                return new Tuple<bool, string>(false, "");
            }

            string dl = "";

            // Makes up to three attempts. An attempt is repeated only when Download returns no
            // paths or the first returned path is not on disk.
            for (int i = 1; i <= 3; i++)
            {
                DownloadData dd = new DownloadData(file.fullPath, local, includeMetadata, false, connection.fileAccessor.DefaultLogFunction, !Path.HasExtension(file.fullPath));
                var res = connection.fileAccessor.Download(dd);

                if (res.Count > 0)
                {
                    if (!File.Exists(res.First))
                    {
                        continue;
                    }

                    connection.fileAccessor.DefaultLogFunction?.Invoke("Copying Downloaded: " + res.First + " to expected: " + local, false);
                    // Paths are compared case-insensitively. When the download already sits at
                    // local, nothing is copied and metadata is not handled.
                    if (res.First.ToUpper() != local.ToUpper())
                    {
                        // File.Copy without overwrite throws if local already exists, and that
                        // exception leaves the method.
                        File.Copy(res.First, local);
                        dl = local;
                        // Even with includeMetadata set, a missing metadata file still counts as a
                        // successful download.
                        if (!includeMetadata)
                        {
                            break;
                        }
                        string metaDataFile = copyMetadata(Path.GetDirectoryName(res.First), Path.GetDirectoryName(local), Path.GetFileName(local), connection.fileAccessor.DefaultLogFunction);
                        if (string.IsNullOrEmpty(metaDataFile))
                        {
                            break;
                        }
                        AttachedMetadata = metaDataFile;
                        break;
                    }
                    else
                    {
                        dl = res.First;
                    }
                    break;
                }
            }

            // All attempts failed, and the accessor's LastErrorMsg is added to the message.
            if (String.IsNullOrEmpty(dl))
            {
                throw new ApplicationException("Unable to download ProjectWise file " + file.fullPath + ". Details: " + connection.fileAccessor.LastErrorMsg + ".");
            }

            if (!File.Exists(dl))
            {
                new ApplicationException("Umable to find Downloaded: " + dl + " on disk");
            }

            return new Tuple<bool, string>(true, dl);
        }

        /// <summary>
        /// For expectedFile "A.dwg", looks in sourceDir for "A.dwg.xml", then "A.xml", then
        /// "A.dwg_.xml". The first one found is copied into targetFolder with overwrite, always
        /// under the name "A.dwg.xml". Returns that target path, or an empty string after logging a
        /// note when none exists.
        /// </summary>
        private string copyMetadata(string sourceDir, string targetFolder, string expectedFile, Action<string, bool> log)
        {
            string metaDataSource = Path.Combine(sourceDir, expectedFile + ".xml");
            string metaDataSourceIn = metaDataSource;
            if (!File.Exists(metaDataSourceIn))
            {
                metaDataSourceIn = Path.Combine(sourceDir, Path.GetFileNameWithoutExtension(expectedFile) + ".xml");
                if (!File.Exists(metaDataSourceIn))
                {
                    metaDataSourceIn = Path.Combine(sourceDir, expectedFile + "_.xml");
                    if (!File.Exists(metaDataSourceIn))
                    {
                        log?.Invoke("NOTE: Unable to find the expected metadata file for: " + expectedFile, false);
                        metaDataSourceIn = null;
                    }
                }
            }

            if (metaDataSourceIn != null)
            {
                var metaDataTarget = Path.Combine(targetFolder, Path.GetFileName(metaDataSource));
                log?.Invoke("Copying ProjectWise Metadata file: " + Path.GetFileName(metaDataSource), false);
                File.Copy(metaDataSourceIn, metaDataTarget, true);
                return metaDataTarget;
            }
            return String.Empty;
        }
    }
}
