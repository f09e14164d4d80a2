/*
 * Tracks folders by id so that each folder's details are logged only once. The first request for a
 * folder id stores a new entry with a count of zero, and later requests for the same id return
 * that same entry with its count raised.
 */
using System.Collections.Generic;
using System.Linq;


namespace Clarity.FileSync.Engine.Providers
{
    class FoldersMapped
    {
        IList<MappedDetails> _mappedDetails = new List<MappedDetails>();

        public MappedDetails GetFolderMappingDetails(string folderId, string folderName)
        {
            // Matches on id only; a later call with the same id and a different name keeps the
            // name stored first.
            var existingMatch = _mappedDetails.FirstOrDefault(x => x.FolderId == folderId);
            if(existingMatch != null)
            {
                // Example: three calls for one id leave ProcessedCount at 0, 1 and then 2, so only
                // the first returned state has ShouldLog true. The entry is shared, so a caller
                // holding it sees ShouldLog turn false after the next lookup.
                existingMatch.ProcessedCount++;
                return existingMatch;
            }

            var newMatch = new MappedDetails { FolderId = folderId, FolderName = folderName };
            _mappedDetails.Add(newMatch);

            return newMatch;
        }
    }

    class MappedDetails
    {
        public string FolderId { get; set; }
        public string FolderName { get; set; } = "";
        public int ProcessedCount { get; set; }
        /// <summary>
        /// True only before a second lookup of the same folder id.
        /// </summary>
        public bool ShouldLog => ProcessedCount == 0;

        public override string ToString()
        {
            return $"{FolderName} ({FolderId})";
        }
    }
}
