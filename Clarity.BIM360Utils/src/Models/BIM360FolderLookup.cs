/*
 * Pairs a folder id with its path. KEY joins both into one string, such as ID:f1__PATH:a/b, which
 * ModelsCacheLookup uses to keep folder searches apart.
 */
namespace Clarity.BIM360Utils.Models
{
    public class BIM360FolderLookup
    {
        public string FolderId { get; set; }

        public string FolderPath { get; set; }

        public string KEY
        {
            get
            {
                return "ID:" + FolderId + "__PATH:" + FolderPath;
            }
        }
    }
}
