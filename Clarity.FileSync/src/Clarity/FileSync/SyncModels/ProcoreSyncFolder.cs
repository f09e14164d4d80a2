/*
 * Procore folder node, deserialized from JSON by FromJson, whose folders and files lists hold the
 * child folders and files.
 */
using Clarity.FileAccessor;
using Newtonsoft.Json;
using System.Collections.Generic;
using Dalrafen.FileSync;

namespace Clarity.FileSync.SyncModels
{
        public class ProcoreSyncFolder : ProcoreItem, IFolderSync
        {
                /// <summary>
                /// The lists and folderRelativePath start null, not empty, and stay null when the
                /// JSON lacks them, so readers must check before iterating.
                /// </summary>
                public ProcoreSyncFolder()
                {
                        this.childCount = 0;
                        folderRelativePath = null;
                        folders = null;
                        files = null;
                }

                public int childCount { get; set; }

                public string name_with_path { get; set; }
                public object parent_id { get; set; }
                public bool is_deleted { get; set; }
                public bool is_recycle_bin { get; set; }
                public bool is_tracked { get; set; }
                public object tracked_folder { get; set; }
                public bool has_children { get; set; }
                public bool has_children_files { get; set; }
                public bool has_children_folders { get; set; }
                public List<ProcoreSyncFolder> folders { get; set; }
                public List<ProcoreSyncFile> files { get; set; }
                public bool @private { get; set; }
                public bool read_only { get; set; }
                public FileSyncRelativeDirectoryPath folderRelativePath { get; set; }

                /// <summary>
                /// Newtonsoft.Json maps the JSON names straight onto these snake_case properties.
                /// The JSON literal null gives a null result.
                /// </summary>
                public static ProcoreSyncFolder FromJson(string json)
                {
                        return JsonConvert.DeserializeObject<ProcoreSyncFolder>(json);
                }
        }
}
