/*
 * One version of a Procore file. PopulateUploadedDocument copies the file id, version number, size
 * and creation time onto another IFileSync and leaves its paths untouched.
 */
using System;

namespace Clarity.FileSync.SyncModels
{
        internal class ProcoreSyncFileVersion
        {
                public long file_id { get; set; }
                public long id { get; set; }
                public long size { get; set; }
                public long number { get; set; }
                public DateTime created_at { get; set; }

                internal void PopulateUploadedDocument(IFileSync toUpload)
                {
                        toUpload.id = file_id.ToString();
                        toUpload.version = number;
                        toUpload.size = size;
                        toUpload.modified_at = created_at;
                }
        }
}
