using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Clarity.FileAccessor
{
    public class DownloadedFile
    {
        public DownloadedFile(string name, string fullPath, bool success)
        {
            Name = name;
            FullPath = fullPath;
            Success = success;
        }

        /// <summary>
        /// The name the file was requested under (e.g. the project path of a model)
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Where the file was downloaded to
        /// </summary>
        public string FullPath { get; private set; }

        public bool Success { get; private set; }
    }

    /// <summary>
    /// The files a download brought down (or failed to), keyed by their upper case file name.
    /// </summary>
    public class FilesDownloaded
    {
        private string _firstKey;

        public Dictionary<string, DownloadedFile> Files { get; } = new Dictionary<string, DownloadedFile>();

        public int Count => Files.Count;

        public int Failed => Files.Values.Count(f => !f.Success);

        public bool AllFailed => Count > 0 && Failed == Count;

        /// <summary>
        /// The full path of the first file added, which is the file that was asked for.
        /// </summary>
        public string First => _firstKey == null ? null : Files[_firstKey].FullPath;

        public void Add(string fullPath, bool success)
        {
            Add(fullPath, fullPath, success, false);
        }

        public void Add(string name, string fullPath, bool success, bool isMetadata)
        {
            add(Path.GetFileName(name).ToUpper(), new DownloadedFile(name, fullPath, success));
        }

        /// <summary>
        /// Adds the files of another download and returns how many of them succeeded.
        /// </summary>
        public int AddRange(FilesDownloaded other)
        {
            foreach (var file in other.Files)
            {
                add(file.Key, file.Value);
            }
            return other.Files.Values.Count(f => f.Success);
        }

        public bool ContainsKey(string upperFileName) => Files.ContainsKey(upperFileName);

        public bool ContainsFullFile(string name) => Files.Values.Any(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase));

        public bool FileFailed(string name) => Files.TryGetValue(Path.GetFileName(name).ToUpper(), out var file) && !file.Success;

        public IEnumerable<string> GetFullPaths() => Files.Values.Where(f => f.Success).Select(f => f.FullPath);

        private void add(string key, DownloadedFile file)
        {
            if (_firstKey == null)
            {
                _firstKey = key;
            }
            Files[key] = file;
        }
    }
}
