using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Clarity.SkyScraperApiProxy
{
    public interface ISearchParameters
    {
        /// <summary>
        /// Extensions to find, without the dot; none for every file.
        /// </summary>
        string[] FileTypes { get; }

        SearchParameters.SearchFolderDetails Folder { get; }

        /// <summary>
        /// Folder to search, ahead of <see cref="Folder"/>.
        /// </summary>
        string FolderId { get; }

        bool IncludeSubfolders { get; }

        /// <summary>
        /// Reads the full path of a folder given by id alone, so that the files carry their full folder paths.
        /// </summary>
        bool FullFolderPathScanning { get; }

        /// <summary>
        /// Walks the folders' contents instead of using the store's search.
        /// </summary>
        bool ForceContentsSearch { get; }

        bool Matches(string fileName);
    }

    public class SearchParameters : ISearchParameters
    {
        public class SearchFolderDetails
        {
            public string Id { get; set; }

            /// <summary>
            /// Folder path from the top folder.
            /// </summary>
            public string Name { get; set; }
        }

        private SearchParameters()
        {
        }

        public string[] FileTypes { get; private set; } = new string[0];

        public SearchFolderDetails Folder { get; private set; }

        public string FolderId { get; set; }

        public bool IncludeSubfolders { get; set; } = true;

        public bool FullFolderPathScanning { get; set; }

        public bool ForceContentsSearch { get; set; }

        /// <summary>
        /// Files whose extension is one of <paramref name="fileTypes"/> (comma separated, "rvt" or "*.rvt"; empty for all).
        /// </summary>
        public static SearchParameters getFilterByFileTypeContent(string fileTypes, SearchFolderDetails folder, bool fullFolderPathScanning)
        {
            return new SearchParameters
            {
                FileTypes = (fileTypes ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim().TrimStart('*').TrimStart('.').ToLower()).Where(t => t.Length > 0 && t != "*").ToArray(),
                Folder = folder,
                FullFolderPathScanning = fullFolderPathScanning
            };
        }

        /// <summary>
        /// Every file of the project, all folders down.
        /// </summary>
        public static SearchParameters getBIM360Search()
        {
            return getFilterByFileTypeContent("", null, true);
        }

        /// <summary>
        /// Every file of the project, read folder by folder.
        /// </summary>
        public static SearchParameters getBIM360Content()
        {
            var search = getBIM360Search();
            search.ForceContentsSearch = true;
            return search;
        }

        public bool Matches(string fileName)
        {
            return FileTypes.Length == 0 || FileTypes.Contains(Path.GetExtension(fileName ?? "").TrimStart('.').ToLower());
        }
    }

    /// <summary>
    /// The files already found, so that a file reached twice is listed once.
    /// </summary>
    public class CurrentSkyscraperModels
    {
        private readonly HashSet<string> _urns = new HashSet<string>();

        internal bool Add(string urn)
        {
            return _urns.Add(urn ?? "");
        }
    }
}
