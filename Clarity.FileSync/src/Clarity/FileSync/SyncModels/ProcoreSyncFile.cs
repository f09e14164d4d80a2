/*
 * Procore file record, filled from JSON inside a folder's files list. Its modified_at is mapped
 * onto updated_at, and its version is taken from the first listed file version.
 * PopulateUploadedDocument copies these values onto another IFileSync.
 */
using Clarity.FileAccessor;
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrafen.FileSync;

namespace Clarity.FileSync.SyncModels
{
        public class ProcoreSyncFile : ProcoreItem, IFileSync
        {
                /// <summary>
                /// modified_at and updated_at share one value, so setting either changes both.
                /// Because the class relists IFileSync, the interface sees this member rather than
                /// the base one.
                /// </summary>
                public DateTime modified_at { get => updated_at; set => updated_at = value; }

                /// <summary>
                /// Gives -1 when there are no versions, otherwise the first entry's number.
                /// Assignments are ignored.
                /// </summary>
                public long version { get => (file_versions != null && file_versions.Any()) ? file_versions.First().number : -1;  set { } }

                public DateTime created_at { get; set; }
                public string name_with_path { get; set; }
                public long parent_id { get; set; }
                public object description { get; set; }
                public List<ProcoreFileVersion> file_versions { get; set; }
                public string file_type { get; set; }
                public bool is_deleted { get; set; }
                public object checked_out_by { get; set; }
                public object checked_out_until { get; set; }
                public bool is_tracked { get; set; }
                public object tracked_folder { get; set; }
                public bool @private { get; set; }
                public long legacy_id { get; set; }
                /// <summary>
                /// A long id declared beside the inherited string id. PopulateUploadedDocument
                /// passes its decimal text on.
                /// </summary>
                public long id { get; set; }
                public DateTime updated_at { get; set; }

                /// <summary>
                /// Overwrites id, modified_at, version, size, fileRelativePath and fullPath of
                /// toUpload, with both paths taken from name_with_path.
                /// </summary>
                internal void PopulateUploadedDocument(IFileSync toUpload)
                {
                        toUpload.id = id.ToString();
                        toUpload.modified_at = modified_at;
                        toUpload.version = version;
                        toUpload.size = size;
                        toUpload.fileRelativePath = new FileSyncRelativeFilePath(name_with_path);
                        toUpload.fullPath = name_with_path;
                }
        }
}
