/*
 * Presents a Procore folder, or a file inside one, as a single IFileSync item. It wraps a
 * ProcoreSyncFolder and an optional ProcoreSyncFile. When a file is present, name, description,
 * size, date, version and full path are read live from it; otherwise folder or default values are
 * returned. Setters of those derived properties discard the value, while id, versionId, sha1,
 * hashes, paths, status and metadata are stored normally.
 */
using Clarity.FileAccessor;
using Clarity.FileSync.Engine.CheckSumHashing;
using System;
using System.Linq;

namespace Clarity.FileSync.SyncModels
{
        public class ProcoreFolderFile : IFileSync
        {
                /// <summary>
                /// _file is null for a folder-only entry, and every derived getter branches on it.
                /// </summary>
                private ProcoreSyncFolder _folder;
                private ProcoreSyncFile _file;
                public ProcoreSyncFolder Folder { get { return _folder; } }
                public ProcoreSyncFile File { get { return _file; } }

                public FileSyncRelativeFilePath fileRelativePath
                {
                        get;
                        set;
                }
                public FileSyncRelativeFilePath fileRelativePathCompare
                {
                        get;
                        set;
                }
                /// <summary>
                /// Folder-only entries have no full path, and setting fullPath has no effect.
                /// </summary>
                public string fullPath
                {
                        get
                        {
                                if (_file == null)
                                {
                                        return null;
                                }
                                return _file.name_with_path;
                        }
                        set
                        {
                        }
                }

                /// <summary>
                /// Computed on each read by getDownloadURL. It is null unless a file with at least
                /// one version is wrapped.
                /// </summary>
                public string DownloadURL
                {
                        get
                        {
                                return getDownloadURL();
                        }
                }

                /// <summary>
                /// Stored on its own and not linked to hashes.
                /// </summary>
                public string sha1
                {
                        get;
                        set;
                }

                public SyncEnums.SyncStatus Status { get; set; }

                public IFileSync CorrespondingFile { get; set; }

                /// <summary>
                /// Falls back to the folder's name when no file is wrapped, so a folder-only entry
                /// needs a non-null folder. Assignments are ignored.
                /// </summary>
                public string name
                {
                        get
                        {
                                if (_file != null)
                                {
                                        return _file.name;
                                }
                                return _folder.name;
                        }
                        set
                        {
                        }
                }

                /// <summary>
                /// description is an object on both Procore types. It is turned into a string with
                /// ToString, and null stays null.
                /// </summary>
                public string description
                {
                        get
                        {
                                if (_file != null)
                                {
                                        return _file.description == null ? null : _file.description.ToString();
                                }
                                return _folder.description == null ? null : _folder.description.ToString();
                        }
                        set
                        {
                        }
                }

                /// <summary>
                /// Folder-only entries report size 0.
                /// </summary>
                public long size
                {
                        get
                        {
                                if (_file != null)
                                {
                                        return _file.size;
                                }
                                return 0;
                        }
                        set
                        {
                        }
                }

                /// <summary>
                /// Folder-only entries report DateTime.MinValue, which sorts before any real date.
                /// </summary>
                public DateTime modified_at
                {
                        get
                        {
                                if (_file != null)
                                {
                                        return _file.modified_at;
                                }
                                return DateTime.MinValue;
                        }
                        set
                        {
                        }
                }
                /// <summary>
                /// Unlike version, versionId is a plain stored value and is not derived from the
                /// file's versions.
                /// </summary>
                public string versionId
                {
                        get;
                        set;
                }

                public HashCollection hashes { get; set; }

                /// <summary>
                /// Reads the number of the first entry in file_versions, in list order, so versions
                /// numbered 5 then 4 give 5. No file or a null list gives -1, an empty list gives
                /// 0, and assignments are ignored.
                /// </summary>
                public long version
                {
                        get
                        {
                                if (_file == null)
                                {
                                        return -1;
                                }
                                if (_file.file_versions == null)
                                {
                                        return -1;
                                }
                                if (_file.file_versions.Count == 0)
                                {
                                        return 0;
                                }
                                return _file.file_versions.FirstOrDefault().number;
                        }
                        set
                        {
                        }
                }

                public string id
                {
                        get;
                        set;
                }

                public string AttachedMetadata { get; set; }

                public SyncEnums.SyncChangeType SyncStatusChangeType { get; set; } = SyncEnums.SyncChangeType.Unknown;

                /// <summary>
                /// Folder-only entry, so every file-derived value falls back.
                /// </summary>
                internal ProcoreFolderFile(ProcoreSyncFolder folder)
                {
                        _folder = folder;
                        _file = null;
                        hashes = new HashCollection();
                }

                /// <summary>
                /// Folder-and-file entry. The folder is kept so that name and description can fall
                /// back if file is null.
                /// </summary>
                internal ProcoreFolderFile(ProcoreSyncFolder folder, ProcoreSyncFile file)
                {
                        _folder = folder;
                        _file = file;
                        hashes = new HashCollection();
                }

                public override string ToString()
                {
                        return name;
                }

                /// <summary>
                /// Makes the same checks as version. It returns null for no file or for a null or
                /// empty version list, and otherwise the url of the first listed version.
                /// </summary>
                private string getDownloadURL()
                {
                        if (_file == null)
                        {
                                return null;
                        }
                        if (_file.file_versions == null)
                        {
                                return null;
                        }
                        if (_file.file_versions.Count == 0)
                        {
                                return null;
                        }
                        return _file.file_versions.FirstOrDefault().url;
                }
        }
}
