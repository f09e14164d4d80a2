namespace Clarity.FileAccessor
{
    public interface IFileAccessorModelDataLookup
    {
        /// <summary>
        /// This is the name of the file to look up.  It can be a file name or a key, it will
        /// look for both.
        /// </summary>
        string FileName { get; set; }

        /// <summary>
        /// This controls whether to include folders "Shared" and "Consumed" (with files in either folders)
        /// </summary>
        bool IncludeSharedConsumed { get; set; }
        IFileAccessorFolderDetails FileAccessorParentFolderDetails { get; set; }

    }
}

namespace Clarity.FileAccessor.Models
{
    public class FileAccessorModelDataLookup : IFileAccessorModelDataLookup
    {


        private FileAccessorModelDataLookup()
        {

        }

        public static IFileAccessorModelDataLookup getLookupByFilename(string filename, bool includeSharedConsumed, IFileAccessorFolderDetails fileAccessorParentFolderDetails = null )
        {
            return new FileAccessorModelDataLookup
            {
                FileName = filename,
                FileAccessorParentFolderDetails = fileAccessorParentFolderDetails,
                IncludeSharedConsumed = includeSharedConsumed
            };
        }

        /// <summary>
        /// This is the name of the file to look up.  It can be a file name or a key, it will
        /// look for both.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// This controls whether to include folders "Shared" and "Consumed" (with files in either folders)
        /// </summary>
        public bool IncludeSharedConsumed { get; set; }
        public IFileAccessorFolderDetails FileAccessorParentFolderDetails { get; set; }
    }
}
