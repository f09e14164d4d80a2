using System;

namespace Clarity.FileSync
{
    // This is an experimental feature and subject to change
    public interface IFileSyncPreOps
    {
        Tuple<bool, string> DownloadLocal(IFileSync file, string localFile, bool includeMetadata);

    }
}
