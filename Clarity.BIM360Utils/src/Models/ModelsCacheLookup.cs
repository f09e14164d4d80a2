/*
 * Caches lists of models found by project searches, one list per search scope. The whole project
 * is stored under a fixed root key and each folder under its BIM360FolderLookup KEY. Add stores a
 * copy and replaces any earlier list for the same scope. Lookup returns the stored list and throws
 * ApplicationException if that scope was never added. URN queries scan every stored list, so a
 * model found under any scope counts.
 */
namespace Clarity.BIM360Utils.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Clarity.SkyScraperApiProxy;

    internal class ModelsCacheLookup
    {
        private readonly string ROOT_LOOKUP = "ROOT_FOLDER_LOOKUP";
        private Dictionary<string, IList<SkyScraperApiModel>> _modelsInProject = new Dictionary<string, IList<SkyScraperApiModel>>();

        internal void Add(IList<SkyScraperApiModel> docs, BIM360FolderLookup topFolderLookup)
        {
            // A null docs list is stored as an empty list, so the scope still counts as searched.
            var modelsInCurrentProject = docs != null ? docs.ToList() : new List<SkyScraperApiModel>();
            if (topFolderLookup == null)
            {
                _modelsInProject[ROOT_LOOKUP] = modelsInCurrentProject;
                return;
            }

            _modelsInProject[topFolderLookup.KEY] = modelsInCurrentProject;
        }

        internal SkyScraperApiModel GetByUrn(string urn)
        {
            foreach (var kp in _modelsInProject)
            {
                var models = kp.Value;
                // Lists are scanned in dictionary order. The first model whose Urn equals the
                // argument exactly, case-sensitively, is returned, and null entries in the
                // dictionary are skipped.
                var found = models?.FirstOrDefault(j => j.Urn == urn);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        internal bool HasFolderLookup(BIM360FolderLookup topFolderLookup)
        {
            if (topFolderLookup == null)
            {
                return _modelsInProject.Any(x => x.Key == ROOT_LOOKUP);
            }

            return _modelsInProject.Any(x => x.Key == topFolderLookup.KEY);
        }

        internal bool HasRootSearchWithNoUrn(string urn)
        {
            // True only after a whole-project search has been cached and no cached list, whether
            // root or folder, holds the URN.
            return _modelsInProject.Any(x => x.Key == ROOT_LOOKUP) && !HasUrnInLookup(urn);
        }

        internal bool HasUrnInLookup(string urn)
        {
            return GetByUrn(urn) != null;
        }

        internal IList<SkyScraperApiModel> Lookup(BIM360FolderLookup topFolderLookup)
        {
            if (topFolderLookup == null)
            {
                if (!_modelsInProject.ContainsKey(ROOT_LOOKUP))
                {
                    throw new ApplicationException("No root folder lookup was found in model cache!");
                }
                return _modelsInProject[ROOT_LOOKUP];
            }

            if (!_modelsInProject.ContainsKey(topFolderLookup.KEY))
            {
                throw new ApplicationException($"No top folder lookup was found in model cache for key '{topFolderLookup.KEY}'!");
            }

            return _modelsInProject[topFolderLookup.KEY];
        }

        internal void RemoveAll()
        {
            _modelsInProject.Clear();
        }
    }
}
