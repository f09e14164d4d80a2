/*
 * One class serves as both a file and a folder item, filled from a BoxItemResultFileItem in a
 * folder listing. The converting constructor copies id, name, size, type, sha1 and modified time,
 * and stores the etag as versionId.
 */
using Clarity.FileAccessor;
using Clarity.FileSync.Engine.CheckSumHashing;
using Dalrafen.FileSync;

namespace Clarity.FileSync.SyncModels
{
        internal class BoxFolderFile : BoxItem, IFolderSync
        {
                public BoxFolderFile()
                {
                        hashes = new HashCollection();
                        this.version = -1;
                }
                public BoxFolderFile(BoxItemResultFileItem item)
                {
                        this.hashes = new HashCollection();
                        this.modified_at = item.modified_at;
                        this.id = item.id;
                        this.name = item.name;
                        this.hashes.sha1 = item.sha1 == null ? item.sha1 : item.sha1;
                        this.size = item.size;
                        this.type = item.type;
                        this.versionId = item.etag;
                        // The etag becomes the version only when it parses as a long. "3" gives 3,
                        // while "abc" or null leaves the -1 set by the base constructor.
                        long vn = -1;
                        if (long.TryParse(item.etag, out vn))
                        {
                                this.version = vn;
                        }
                }
                public int childCount { get; set; }

                public FileSyncRelativeDirectoryPath folderRelativePath { get; set; }
        }
}
