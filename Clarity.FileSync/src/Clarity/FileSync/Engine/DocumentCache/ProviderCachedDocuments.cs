/*
 * Keeps a provider's documents in a concurrent dictionary keyed by each document's relative path
 * key, so lookups by path are direct. SetCache replaces the whole dictionary, while MergeCache and
 * PutDocument fold documents in through one merge that updates the cached object in place instead
 * of storing the new one. Lookups, puts and removes log their errors through the optional callback
 * and return null or do nothing rather than throwing. GetDocument logs a miss, while
 * GetDocumentIfExisting returns null quietly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Clarity.FileAccessor;
using Clarity.FileSync.Engine.CheckSumHashing;
using Clarity.FileSync.Engine.Validators;

namespace Clarity.FileSync.Engine.DocumentCache
{
    public class ProviderCachedDocuments
    {
        /// <summary>
        /// May be null; every log call goes through ?. so logging is optional.
        /// </summary>
        private Action<String, bool> _logF;

        /// <summary>
        /// SetCache swaps in a new dictionary, so references held to the old one stop seeing
        /// changes.
        /// </summary>
        protected ConcurrentDictionary<string, IFileSync> _cachedDocuments;

        //For source providers this may not be set as originally this was only for the target
        public ProviderCachedDocuments(Action<String, bool> logF)
        {
            _logF = logF;
            _cachedDocuments = new ConcurrentDictionary<string, IFileSync>();
        }

        internal bool HasDocuments()
        {
            return _cachedDocuments.Count > 0;
        }

        internal int DocumentCount()
        {
            return _cachedDocuments.Count;
        }

        internal void SetCache(IList<IFileSync> listOfDocuments)
        {
            // The whole list is validated before the current cache is dropped, so a throwing
            // validation leaves the old cache in place.
            ValidateSyncItem.Validate(listOfDocuments);

            _cachedDocuments = new ConcurrentDictionary<string, IFileSync>();
            foreach (IFileSync doc in listOfDocuments)
            {
                // For duplicate keys the first document wins and later ones are only logged, with
                // no merge as in MergeCache.
                if (_cachedDocuments.ContainsKey(doc.fileRelativePath.Key))
                {
                    _logF?.Invoke("Caching file " + doc.fileRelativePath.Key + " already exists. Skipping", false);
                }
                else
                {
                    _cachedDocuments.TryAdd(doc.fileRelativePath.Key, doc);
                }
            }
        }

        /// <summary>
        /// Unlike SetCache, existing entries are kept and merged, and documents not in the list
        /// stay cached.
        /// </summary>
        internal IList<IFileSync> MergeCache(IList<IFileSync> listOfDocuments)
        {
            foreach (IFileSync doc in listOfDocuments)
            {
                UpdateCacheObject(doc.fileRelativePath.Key, doc);
            }
            // Returns a snapshot of every cached document, not just those passed in.
            return _cachedDocuments.Values.ToList<IFileSync>();
        }

        internal IFileSync GetDocument(IFileSync doc)
        {
            try
            {
                if (_cachedDocuments == null)
                {
                    return null;
                }

                // An empty relative path throws into the catch below, so the caller gets null and
                // a log line.
                if (doc.fileRelativePath.IsEmpty())
                {
                    throw new ApplicationException("Unable to find a file with an invalid relative path!");
                }

                IFileSync checkDocument;
                if (_cachedDocuments.TryGetValue(doc.fileRelativePath.Key, out checkDocument))
                {
                    return checkDocument;
                }

                // A miss is also routed through the catch, so it is logged and null is returned.
                throw new ApplicationException(String.Format("Unable to find the document in cache with relative path: {0}!", doc.fileRelativePath));
            }
            catch (Exception e)
            {
                _logF?.Invoke(String.Format("Caching file {0} failed to be found with error {1} : {2}",
                                        doc.fileRelativePath.Path, e.GetType(), e.Message), false);
            }

            return null;
        }

        /// <summary>
        /// Same lookup as GetDocument, but without the empty-path check, and a miss returns null
        /// without logging.
        /// </summary>
        internal IFileSync GetDocumentIfExisting(IFileSync doc)
        {
            try
            {
                if (_cachedDocuments == null)
                {
                    return null;
                }

                IFileSync checkDocument;
                if (_cachedDocuments.TryGetValue(doc.fileRelativePath.Key, out checkDocument))
                {
                    return checkDocument;
                }

                return null;
            }
            catch (Exception e)
            {
                _logF?.Invoke(String.Format("Caching file {0} failed to be found with error {1} : {2}",
                                        doc.fileRelativePath.Path, e.GetType(), e.Message), false);
            }
            return null;
        }

        /// <summary>
        /// The merge keeps the cached object and copies fields from newValue onto it, so callers
        /// holding the cached object see the changes.
        /// </summary>
        private void UpdateCacheObject(String key, IFileSync newValue)
        {
            _cachedDocuments.AddOrUpdate(key,
                        // if the key does not exist, just add the new value
                        newValue,
                        // if the key exists, merge the meta data of the updated version
                        (existingKey, existingValue) =>
                        {
                            //Out of date check. This has a scenario where the remote store has removed the prodDocId during 
                            // a connectionInProgress event, but the version is the same, and the id is left as empty
                            if (existingValue.id != newValue.id)//if newValue.id is empty then refresh
                            {
                                // The id is taken whenever it differs, even when the new one is
                                // empty and the new version is lower.
                                existingValue.id = newValue.id;
                            }

                            //This means we prefer to not switch to a lower version
                            if ((existingValue.version != newValue.version) && (existingValue.version < newValue.version))
                            {
                                existingValue.version = newValue.version;
                            }

                            // Checked after the version step, so when the new version is higher
                            // the cached version now equals it and the check passes; e.g. cached 3
                            // and new 2 keep versionId 3 and its modified_at, while cached 3 and
                            // new 4 take both.
                            if ((existingValue.versionId != newValue.versionId) && (existingValue.version <= newValue.version))
                            {
                                existingValue.versionId = newValue.versionId;
                            }

                            if ((existingValue.modified_at != newValue.modified_at) && (existingValue.version <= newValue.version))
                            {
                                existingValue.modified_at = newValue.modified_at;
                            }

                            // Attached metadata is replaced whenever it differs, regardless of
                            // version.
                            if (existingValue.AttachedMetadata != newValue.AttachedMetadata)
                            {
                                existingValue.AttachedMetadata = newValue.AttachedMetadata;
                            }

                            //Update checksums
                            if (newValue.hashes != null)
                            {
                                if (existingValue.hashes == null)
                                {
                                    existingValue.hashes = new Engine.CheckSumHashing.HashCollection();
                                }

                                // Only the metadata hash is copied; the cached document's other
                                // hashes stay as they were.
                                if (existingValue.hashes.metadataHash != newValue.hashes.metadataHash)
                                {
                                    existingValue.hashes.metadataHash = newValue.hashes.metadataHash;
                                }
                            }

                            return existingValue;
                        });
        }

        internal void PutDocument(IFileSync doc)
        {
            try
            {
                if (_cachedDocuments == null)
                {
                    _cachedDocuments = new ConcurrentDictionary<string, IFileSync>();
                }

                // A missing compare path is filled from the relative path before validation, so
                // the document can pass the check.
                if (doc.fileRelativePathCompare == null)
                {
                    doc.fileRelativePathCompare = new FileSyncRelativeFilePath(doc.fileRelativePath.Path);
                }

                ValidateSyncItem.Validate(doc);
                // Goes through the same merge as MergeCache, so an existing entry keeps its object
                // and only takes the new fields.
                UpdateCacheObject(doc.fileRelativePath.Key, doc);
            }
            catch (Exception e)
            {
                _logF?.Invoke(String.Format("Caching file {0} failed with error {1} : {2}",
                                            doc.fileRelativePath.Path, e.GetType(), e.Message), false);
            }
        }

        internal void RemoveDocument(IFileSync doc)
        {
            try
            {
                if (_cachedDocuments == null)
                {
                    return;
                }

                string key = doc.fileRelativePath.Key;
                // An empty key throws into the catch, so it is logged and nothing is removed.
                if (key == "")
                {
                    throw new ApplicationException("Unable to remove a file from the provider Document cache with an invalid key!");
                }

                IFileSync checkDocument;
                // A key not in the cache is ignored without a log line.
                _cachedDocuments.TryRemove(key, out checkDocument);
            }
            catch (Exception e)
            {
                _logF?.Invoke(String.Format("Caching file {0} failed to be removed with error {1} : {2}",
                                        doc.fileRelativePath.Path, e.GetType(), e.Message), false);
            }
        }
    }
}
