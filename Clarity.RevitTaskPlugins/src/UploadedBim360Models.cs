/*
 * Records, for each model uploaded or updated during a run, its cloud guid, its URN and optionally
 * its ModelPath, in three dictionaries keyed by the upper-cased file name. Adding a bare file name
 * with no directory first removes any entries in that dictionary with the same file name, whatever
 * their directory. Adding a name that has a directory sets SavedFullFilename and prunes nothing.
 * Lookups go through getMatchingFilenameInList, which keeps keys with the same file name and then
 * prefers a matching directory before falling back to the first name match. GetCloudFileIdAndUrn
 * combines the guid and URN lookups. GetUpdatedFilePath falls back to building a cloud path from
 * guids when no ModelPath was stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using DalviVia;
using Telsavia.RevitTaskPlugins;
using Clarity.SysUtils;

namespace Telsavia.RevitTaskPlugins
{
    class UploadedBim360Models
    {
        /// <summary>
        /// Maps upper-cased file name to URN. It is pruned and filled separately from the guid map.
        /// </summary>
        readonly Dictionary<string, string> _a360CloudModelsUpdatedOrExistingBeforeUrn = new Dictionary<string, string>();
        /// <summary>
        /// Maps upper-cased file name to cloud guid. UploadedModelCount and HasUpdatedModels count
        /// only this map.
        /// </summary>
        readonly Dictionary<string, Guid> _a360CloudModelsUpdatedOrExistingBefore = new Dictionary<string, Guid>();
        /// <summary>
        /// Maps upper-cased file name to ModelPath. No duplicate pruning applies here, and a stored
        /// null is treated as absent by GetUpdatedFilePath.
        /// </summary>
        Dictionary<string, ModelPath> _a360CloudModelsUpdatedFilePath = new Dictionary<string, ModelPath>();
        bool _verboseLogging = true;

        private ITaskLogger _tl;
        /// <summary>
        /// Becomes true once any added name has a directory part, and is never reset.
        /// </summary>
        private bool _savedFullFilename;

        internal bool SavedFullFilename => _savedFullFilename;

        internal int UploadedModelCount => _a360CloudModelsUpdatedOrExistingBefore.Count;

        public UploadedBim360Models(ITaskLogger tl)
        { 
            _tl = tl;
        }

        /// <summary>
        /// The pre-increment numbers entries from 1, so after the loop index equals the number of
        /// guid entries.
        /// </summary>
        internal void LogUploadedModels()
        {
            var index = 0;
            //print out the models that were published
            foreach (var model in _a360CloudModelsUpdatedOrExistingBefore)
            {
                _tl?.Log($"=> {++index} Uploaded/Updated Model: {model.Key} : {model.Value}", _verboseLogging);
            }

            _tl?.Log($"Total uploaded models logged: {index}", _verboseLogging);
        }

        public bool HasUpdatedModels
        {
            get { return _a360CloudModelsUpdatedOrExistingBefore.Count > 0; }
        }

        /// <summary>
        /// This function is called each time we upload or update a model.  We will remember the guid's of the models we've updated. 
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="guidReturned"></param>
        internal void AddOrReplaceFileGuid(string fileName, Guid guidReturned)
        {
            _tl?.Log("ADDorReplaceFileGuid: " + fileName);

            if (!String.IsNullOrEmpty(Path.GetDirectoryName(fileName)))
            {
                _savedFullFilename = true;
            }
            else
            {
                //lets see if we have other matching filenames saved 
                var sameFileNames = from x in _a360CloudModelsUpdatedOrExistingBefore.Keys
                                     where Path.GetFileName(x).ToLower() == fileName.ToLower()
                                     select x;
                _tl?.Log($"Found {sameFileNames.Count()} duplicates: {string.Join(",", sameFileNames)}");

                //if any exist delete them
                foreach (var sameName in sameFileNames.ToList())
                {
                    // sameFileNames is a deferred query over Keys. The ToList above takes a
                    // snapshot, so removing keys does not invalidate the enumeration.
                    _a360CloudModelsUpdatedOrExistingBefore.Remove(sameName); //delete the existing file so we will getting a clean save
                }
            }

            //Save the URN
            if (_a360CloudModelsUpdatedOrExistingBefore.ContainsKey(fileName.ToUpper()))
            {
                // The key is upper-cased, so "model.rvt" and "MODEL.RVT" share one entry and the
                // later guid wins.
                _tl?.Log($"Replacing guid saved for {fileName.ToUpper()} with {guidReturned}");
                _a360CloudModelsUpdatedOrExistingBefore[fileName.ToUpper()] = guidReturned; //replace the value
            }
            else
            {
                _a360CloudModelsUpdatedOrExistingBefore.Add(fileName.ToUpper(), guidReturned);
            }
        }

        /// <summary>
        /// Follows the same pruning and replacement rules as AddOrReplaceFileGuid, but only against
        /// the URN map. It logs duplicates only when some are found.
        /// </summary>
        internal void AddOrReplaceFileUrn(string fileName, string urn)
        {
            _tl?.Log("ADDorReplaceFileUrn: " + fileName);

            if (!String.IsNullOrEmpty(Path.GetDirectoryName(fileName)))
            {
                _savedFullFilename = true;
            }
            else
            {
                //lets see if we have other matching filenames saved 
                var sameFileNames = from x in _a360CloudModelsUpdatedOrExistingBeforeUrn.Keys
                                    where Path.GetFileName(x).ToLower() == fileName.ToLower()
                                    select x;
                
                if (sameFileNames.Count() > 0)
                {
                    _tl?.Log($"Found {sameFileNames.Count()} duplicates: {string.Join(",", sameFileNames)}");

                    //if any exist delete them
                    foreach (var sameName in sameFileNames.ToList())
                    {
                        _a360CloudModelsUpdatedOrExistingBeforeUrn.Remove(sameName); //delete the existing file so we will getting a clean save
                    }
                }
            }

            //Save the URN
            if (_a360CloudModelsUpdatedOrExistingBeforeUrn.ContainsKey(fileName.ToUpper()))
            {
                _tl?.Log($"Replacing guid saved for {fileName.ToUpper()} with {urn}");
                _a360CloudModelsUpdatedOrExistingBeforeUrn[fileName.ToUpper()] = urn; //replace the value
            }
            else
            {
                _a360CloudModelsUpdatedOrExistingBeforeUrn.Add(fileName.ToUpper(), urn);
            }
        }


        internal void AddOrReplaceFilePath(string fileName, ModelPath modelPath)
        {
            //Save the path to the file
            try
            {
                // The indexer overwrites any earlier path for the same upper-cased name. A null
                // fileName fails at ToUpper and is only logged.
                _a360CloudModelsUpdatedFilePath[fileName.ToUpper()] = modelPath;
            }
            catch (Exception ex)
            {
               _tl?.Log($"Unable to acquire model path from api: {fileName} : {ex.Message}. Using guid.");
            }
        }

        internal bool GetCloudFileId(string file, out Guid cloudFileId)
        {
            // Guid.Empty is returned alongside false when no key matches.
            cloudFileId = Guid.Empty;
            if (getMatchingFilenameInList(file, _a360CloudModelsUpdatedOrExistingBefore.Keys, out string fileKeyFound))
            {
                cloudFileId = _a360CloudModelsUpdatedOrExistingBefore[fileKeyFound];

                return true;
            }
            return false;
        }
        internal bool GetCloudUrn(string file, out string urn)
        {
            // An empty string is returned alongside false when no key matches.
            urn = "";
            if (getMatchingFilenameInList(file, _a360CloudModelsUpdatedOrExistingBeforeUrn.Keys, out string fileKeyFound))
            {
                urn = _a360CloudModelsUpdatedOrExistingBeforeUrn[fileKeyFound];

                return true;
            }
            return false;
        }

        internal ModelPath GetUpdatedFilePath(string key, string projectRegion, Guid projectGuid, Guid cloudFileId)
        {
            ModelPath cloudModelPath = null;
            // The key is looked up exactly as given, while keys are stored upper-cased, so callers
            // must pass the upper-cased name. A missing or null path is rebuilt from the region,
            // project guid and file guid.
            if (!_a360CloudModelsUpdatedFilePath.TryGetValue(key, out cloudModelPath) || cloudModelPath == null)
            {
                cloudModelPath = ModelPathUtils.ConvertCloudGUIDsToCloudPath(projectRegion, projectGuid, cloudFileId);
            }

            return cloudModelPath;
        }

        private bool getMatchingFilenameInList(string file, ICollection<string> allFiles, out string fileKeyFound)
        {
            fileKeyFound = null;
            // Matching is case-insensitive because both the requested name and each key are
            // upper-cased before comparison.
            var fileName = Path.GetFileName(file).ToUpper();

            _tl?.Log($"Find matching existing file '{file}' in existing list {string.Join(",", allFiles)}");

            // A bare file name has an empty directory, which skips both directory checks and goes
            // straight to the name-only match.
            string directory = Path.GetDirectoryName(file).ToUpper();

            //filename will always be the same So lets first filter the results
            var matchingFiles = allFiles.Where(x => Path.GetFileName(x).ToUpper() == fileName).ToList();

            // With no key sharing the file name, each key comparison is logged and the lookup
            // fails.
            if (matchingFiles == null || matchingFiles.Count == 0)
            {
                //error condition
                foreach (var existingFile in allFiles)
                {
                    _tl?.Log($"Existing file: '{existingFile.ToUpper()}'", true);
                    _tl?.Log($"Comparing to '{fileName.ToUpper()}'", true);
                    _tl?.Log($"EndsWith result: {existingFile.ToUpper().EndsWith(fileName.ToUpper()).ToString()}", true);
                }

                return false;
            }


            if(!String.IsNullOrEmpty(directory))
            {
                // A rooted or UNC directory must equal the key's directory exactly, after
                // upper-casing.
                if (Path.IsPathRooted(directory) || directory.IsUnc())
                {
                    _tl?.Log($"Find matching existing file by rooted path comparison for {file}");

                    foreach (var matchingFile in matchingFiles)
                    {
                        string matchingFileDirectory = Path.GetDirectoryName(matchingFile).ToUpper();

                        if (directory == matchingFileDirectory)
                        {
                            fileKeyFound = matchingFile;
                            return true;
                        }
                    }
                }
                else
                {
                    _tl?.Log($"Find matching existing file by sub directory path comparison for {file}");

                    foreach (var matchingFile in matchingFiles)
                    {
                        string matchingFileDirectory = Path.GetDirectoryName(matchingFile).ToUpper();

                        if (!String.IsNullOrEmpty(matchingFileDirectory))
                        {
                            //eg:  directory (book): 'PROJECT\Project Files\DWG\Source'
                            //     matchingFileDirectory (activeModel):  'PROJECT\Project Files\DWG\Source\0-Ref\MODELS'
                            //     return 'true;  Can process either sub directories or sub directories below root directory
                            //eg:  directory (book): 'PROJECT\Project Files\DWG\Source'
                            //     matchingFileDirectory (existingFile):  'PROJECT\Project Files\DWG\Reference\source\0-Ref\MODELS'
                            //     return 'false' because the directories are found further up the tree
                            if (Path.GetFullPath(matchingFileDirectory).StartsWith(Path.GetFullPath(directory)))
                            {
                                fileKeyFound = matchingFile;
                                return true;
                            }
                        }
                    }
                }
            }

            _tl?.Log($"Find matching existing file by filename ony comparison for {file}");

            //filename and directory didn't match, lets assume filename match is good enough
            var fileFoundByFileName = allFiles.FirstOrDefault(x => Path.GetFileName(x).ToUpper() == fileName);
            if (fileFoundByFileName != null)
            {
                fileKeyFound = fileFoundByFileName;
                return true;
            }

            return false;
        }

        /// <summary>
        /// linkedCloudFileId is overwritten whenever a guid is found, even if the URN is then
        /// missing and false is returned. linkedCloudFileUrn is changed only when both are found.
        /// </summary>
        internal bool GetCloudFileIdAndUrn(string name, ref Guid linkedCloudFileId, ref string linkedCloudFileUrn)
        {
            
            //only update the linked model if we've documented it has changed/been published by the task server
            //AND if it's different than what's already in the linked model record
            if (GetCloudFileId(name, out Guid myLinkedCloudFileId))
            {
                linkedCloudFileId = myLinkedCloudFileId;

                _tl?.Log($"GetCloudFileIdAndUrnInCache: Found Cloud File Id: {linkedCloudFileId} for file '{name}'");

                if (GetCloudUrn(name, out string myLinkedCloudFileUrn))
                {
                    linkedCloudFileUrn = myLinkedCloudFileUrn;
                    return true;
                }

                _tl?.Log($"GetCloudFileIdAndUrnInCache: No URN found for file '{name}', so we HAVE to search?");
            }

            return false;
        }
    }
}
