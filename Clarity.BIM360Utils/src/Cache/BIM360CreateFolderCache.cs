/*
 * Caches folder IDs for one project, keyed by a normalized path, so repeated folder checks skip
 * the folder utility. FolderExists and both GetFolderId overloads check the shared concurrent map
 * first. Only on a miss do they ask the lazily created folder utility, which can also create the
 * folder, and any non-empty ID it returns is stored. ForceFolderCreateIfNotExists always goes to
 * the utility, and AddFolderId seeds the map with IDs that are already known.
 */
using System;
using System.Collections.Concurrent;
using Clarity.SkyScraperApiProxy;

namespace Clarity.BIM360Utils.Cache
{
    public class BIM360CreateFolderCache
    {
        readonly BIM360Api _api;
        readonly SkyScraperApiProject _project;
        readonly Action<string, bool> _logF;
        BIM360Folders _folderUtil;
        /// <summary>
        /// Maps the key from getFolderKey to a folder ID; entries are only ever added with TryAdd,
        /// never replaced or removed.
        /// </summary>
        readonly ConcurrentDictionary<string, string> _foldersFound = new ConcurrentDictionary<string, string>();
        public BIM360CreateFolderCache(BIM360Api api, SkyScraperApiProject project, Action<string, bool> logF)
        {
            _api = api;
            _project = project;
            _logF = logF;
            if (api == null || project == null)
                throw new NullReferenceException("BIM360FolderHelper is not initialized!");
        }

        public static bool IsEmptyPath(string path)
        {
            return string.IsNullOrEmpty(path.Trim('/', '\\'));
        }

        public string CleanPath(string path)
        {
            return path.Trim('/', '\\');
        }

        public bool FolderExists(string folder, bool createIfNotExists = true)
        {
            // A cached key answers true without a call, even when createIfNotExists is false; an
            // empty ID from the utility means not found or not created, and it is not cached.
            string folderKey = getFolderKey(folder);
            if (_foldersFound.ContainsKey(folderKey))
                return true;
            var folderId = GetFolderUtil().FolderExists(_project, folder, createIfNotExists);
            if (string.IsNullOrEmpty(folderId))
                return false;
            _foldersFound.TryAdd(folderKey, folderId);
            return true;
        }

        public bool ForceFolderCreateIfNotExists(string folder)
        {
            string folderKey = getFolderKey(folder);
            // Skips the cache lookup and always asks the utility with creation on; TryAdd keeps
            // any ID already cached under the same key.
            var folderId = GetFolderUtil().FolderExists(_project, folder, true);
            if (string.IsNullOrEmpty(folderId))
                return false;
            _foldersFound.TryAdd(folderKey, folderId);
            return true;
        }

        public string GetFolderId(string folder)
        {
            // Passing false means this overload never creates the folder, so an unknown folder
            // yields an empty string.
            if (!FolderExists(folder, false))
                return "";
    
            if (!_foldersFound.ContainsKey(getFolderKey(folder)))
            {
                return "";
            }

            return _foldersFound[getFolderKey(folder)];
        }

        public string GetFolderId(string folder, bool createIfNotExists)
        {
            if (!FolderExists(folder, createIfNotExists))
                return "";

            if (!_foldersFound.ContainsKey(getFolderKey(folder)))
            {
                return "";
            }
            return _foldersFound[getFolderKey(folder)];
        }

        public bool AddFolderId(string folder, string id)
        {
            // Returns true in both cases; an existing entry keeps its original ID and the given id
            // is dropped.
            if (_foldersFound.ContainsKey(getFolderKey(folder)))
                return true;
            _foldersFound.TryAdd(getFolderKey(folder), id);
            return true;
        }

       
        string getFolderKey(string folder)
        {
            // Keys ignore case and leading or trailing slashes, so "/Plans/Level 1/" becomes
            // "PLANS/LEVEL 1"; inner separators stay as written. An empty path on a Teams project
            // maps to a fixed root key.
            if (IsEmptyPath(folder) && _project.IsTeams)
                return "TEAMS_ROOT";
            return folder.ToUpper().Trim('/', '\\');
        }

        public BIM360Folders GetFolderUtil()
        {
            if (_folderUtil == null)
                _folderUtil = _api.GetFolderUtil();
            return _folderUtil;
        }
    }
}
