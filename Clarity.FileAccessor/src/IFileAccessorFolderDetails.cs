using System.Linq;

namespace Clarity.FileAccessor
{
    public interface IFileAccessorFolderDetails
    {
        bool HasId { get; }
        bool HasName { get; }

        string Id { get; set; }

        /// <summary>
        /// if the name is an id it will include "/" after it.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// returns true if any part of the name is "shared" or "consumed" (case insensitive)
        /// </summary>
        /// <returns></returns>
        bool IsSharedConsumed();
    }
}

namespace Clarity.FileAccessor.Models
{
    public class FileAccessorFolderDetails : IFileAccessorFolderDetails
    {
        public bool HasId => !string.IsNullOrEmpty(Id);

        public bool HasName => !string.IsNullOrEmpty(Name);

        public string Id { get; set; }

        /// <summary>
        /// if the name is an id it will include "/" after it.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// returns true if any part of the name is "shared" or "consumed" (case insensitive)
        /// </summary>
        /// <returns></returns>
        public bool IsSharedConsumed()
        {
            if (!HasName)
            {
                return false;
            }

            string[] lowerNameParts = Name.ToLower().Split(new char[] { '\\', '/' });

            return lowerNameParts.Contains("shared") || lowerNameParts.Contains("consumed");
        }
    }
}
