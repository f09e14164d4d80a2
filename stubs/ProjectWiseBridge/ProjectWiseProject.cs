// Stand-in for the bridge's ProjectWise folder (project): a directory under the datasource's local root.
using System;
using System.Collections.Generic;
using System.IO;

namespace ProjectWiseBridge
{
    public class ProjectWiseProject
    {
        internal ProjectWiseProject(string localPath, string fullPath)
        {
            LocalPath = localPath;
            FullPath = fullPath;
            Name = Path.GetFileName(fullPath);
            string parentPath = fullPath.Contains("\\") ? fullPath.Substring(0, fullPath.LastIndexOf('\\')) : "";
            ProjectGuid = LocalIds.GuidOf("P:" + fullPath);
            ParentProjectGuid = LocalIds.GuidOf("P:" + parentPath);
            ProjectID = LocalIds.IdOf(ProjectGuid);
            ParentID = LocalIds.IdOf(ParentProjectGuid);
            UpdateTime = Directory.GetLastWriteTime(localPath).ToString("s");
        }

        internal string LocalPath { get; }

        /// <summary>
        /// The folder's path inside the datasource, backslash separated, e.g. Documents\Project
        /// </summary>
        public string FullPath { get; }

        public string Name { get; }

        public int ProjectID { get; }

        public int ParentID { get; }

        public Guid ProjectGuid { get; }

        public Guid ParentProjectGuid { get; }

        public string UpdateTime { get; }

        /// <summary>
        /// Folders on disk have no versions
        /// </summary>
        public int VersionNo => 0;

        /// <summary>
        /// Fills children with the sub folders, at most maxCount of them (-1: all)
        /// </summary>
        public void GetChildren(int maxCount, ref SortedList<Guid, ProjectWiseProject> children)
        {
            foreach (string dir in Directory.GetDirectories(LocalPath))
            {
                if (maxCount >= 0 && children.Count >= maxCount)
                {
                    break;
                }
                if (Path.GetFileName(dir) == LocalIds.StateFolder)
                {
                    continue;
                }
                var child = new ProjectWiseProject(dir, LocalIds.Join(FullPath, Path.GetFileName(dir)));
                children[child.ProjectGuid] = child;
            }
        }
    }
}
