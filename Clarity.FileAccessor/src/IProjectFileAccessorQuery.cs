/*
 * Query contract: folder, file and name lookups fill a caller-supplied list and return a success
 * flag, while existence checks and metadata retrieval answer for a single path or entry.
 */
using System.Collections.Generic;

namespace Clarity.FileAccessor
{
    public interface IProjectFileAccessorQuery
    {
        bool GetFolders(string directoryRoot, bool searchSubFolders, List<FileAccessorModelData> modelData);
        bool GetFiles(string directoryRoot,bool searchSubFolders, List<FileAccessorModelData> modelData);
        string GetFileMetadata(FileAccessorModelData modelData);
        bool GetModelDataByName(IFileAccessorModelDataLookup fileLookup, List<FileAccessorModelData> modelData);
        bool FileExists(string file);
        bool FolderExists(string folder);
    }
}
