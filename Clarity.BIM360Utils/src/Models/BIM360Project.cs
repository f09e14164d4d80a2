/*
 * Wraps one cloud project and fetches its API representation and model lists on demand, keeping
 * both for reuse. BIM360ApiProjectCreator builds the SkyScraperApiProject the first time it is
 * needed, and RootFolder, GetID and the model queries then share it. Model searches are stored per
 * top folder in a ModelsCacheLookup, so repeat calls for the same folder skip the API until
 * CleanModels clears them. When a BIM360ProjectCache is supplied and marks the id as visited and
 * invalid, the model queries return null or an empty list, and GetAsApiProject throws.
 */
namespace Clarity.BIM360Utils.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BIM360Utils.Cache;
    using BIM360Utils.Creators;
    using Clarity.SkyScraperApiProxy;


    public class BIM360Project
    {
        private readonly BIM360ProjectDetails _projectDetails;
        /// <summary>
        /// Holds model search results for this project only. They persist until CleanModels is
        /// called.
        /// </summary>
        private readonly ModelsCacheLookup _modelsCacheLookup = new ModelsCacheLookup();
        /// <summary>
        /// Starts as the lookup id from the constructor. It is filled from the API project only by
        /// GetID, and only when it starts empty.
        /// </summary>
        private string _id;
        private string _rootFolder;
        private readonly BIM360ProjectCache _cache;
        private readonly BIM360Api _bim360Api;
        private readonly Action<string> _log;
        /// <summary>
        /// Stays null until initApiProject creates the project. GetAsApiProject returns it directly
        /// once set.
        /// </summary>
        private SkyScraperApiProject _apiProject;

        public string Name
        {
            get
            {
                return _projectDetails.Name;
            }
        }

        public string HubName
        {
            get
            {
                return _projectDetails.HubName;
            }
        }

        public string HubId
        {
            get
            {
                return _projectDetails.HubId;
            }
        }

        public string Id
        {
            get
            {
                return _id;
            }
        }

        public string Region
        {
            get
            {
                // Falls back to US when the lookup has no region. ProjLookupInfo must be non-null
                // here.
                if (!string.IsNullOrEmpty(_projectDetails.ProjLookupInfo.Region))
                {
                    return _projectDetails.ProjLookupInfo.Region;
                }
                return "US";
            }
        }

        public string RootFolder
        {
            get
            {
                // The root folder is fetched once through GetAsApiProject, which throws if the
                // project cannot be loaded. An empty result is fetched again on the next read.
                if (string.IsNullOrEmpty(_rootFolder))
                {
                    _rootFolder = GetAsApiProject().RootFolder;
                }
                return _rootFolder;
            }
        }

        public BIM360Project(BIM360ProjectDetails projectData, BIM360Api bim360Api, BIM360ProjectCache projectCache, Action<string> log)
        {
            if (projectData == null)
            {
                throw new ApplicationException("Null project data passed into bim360 file accessor!");
            }

            if (projectData.Name == null)
            {
                throw new ApplicationException("Null project name data passed into bim360 file accessor!");
            }

            // ProjLookupInfo is required, because its Id is read here directly.
            _id = projectData.ProjLookupInfo.Id;
            _projectDetails = projectData;
            _cache = projectCache;
            _bim360Api = bim360Api;
            _log = log;
        }

        public SkyScraperApiProject GetAsApiProject()
        {
            if (_apiProject != null)
            {
                return _apiProject;
            }

            // A failed load throws ApplicationException, and so does a cache mark of visited and
            // invalid.
            if (!getProjectFromAPI())
            {
                throw new ApplicationException("Unable to get project from BIM360 Api!");
            }

            return _apiProject;
        }

        public string GetID()
        {
            if (!string.IsNullOrEmpty(_id))
            {
                return _id;
            }

            // An empty _id forces the project to be created even if one is already loaded. The id
            // is then copied from the API project.
            if (!getProjectFromAPI())
            {
                throw new ApplicationException("Unable to get project from BIM360 Api!");
            }

            _id = GetAsApiProject().Id;
            if (!string.IsNullOrEmpty(_id))
            {
                return _id;
            }

            // Also reached when the API project itself has no id.
            throw new ApplicationException("Unable to get project from BIM360 Api!");
        }

        public SkyScraperApiModel GetModelTipVersion(string urn)
        {
            try
            {
                if (_cache != null && _cache.VistedAndInvalid(_id))
                {
                    return null;
                }

                SkyScraperApiModel foundModel = null;
                // The API is asked only when the URN is absent from every cached search. A model
                // found this way is returned directly and is not stored.
                if (!_modelsCacheLookup.HasUrnInLookup(urn))
                {
                    SkyScraperApiProject project = GetAsApiProject();
                    foundModel = _bim360Api.GetModelUtil().GetModelTipVersion(project.Id, urn, project.Region);
                    if (foundModel != null)
                    {
                        return foundModel;
                    }
                }

                // If a whole-project search is cached and does not contain the URN, the model is
                // treated as absent and the miss is logged. This also applies after the API call
                // above returned null.
                if (_modelsCacheLookup.HasRootSearchWithNoUrn(urn))
                {
                    _log(string.Format("No models matching URN '{0}' found to in project {1}", urn, GetAsApiProject()));
                    return null;
                }

                // Returns the cached model when the URN was in an earlier search. It returns null
                // when the API found nothing and no whole-project search is cached.
                foundModel = _modelsCacheLookup.GetByUrn(urn);

                return foundModel;
            }
            catch (Exception ex)
            {
                // Any failure, including GetAsApiProject throwing, is logged and reported as null.
                _log("Model id " + urn + " was not found in project " + Name + " details : " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A null topFolderLookup means the whole project, cached under the root key; a folder is
        /// cached under its KEY. The extension filter is not part of the key, so a second call for
        /// the same folder with other extensions returns the first call's list.
        /// </summary>
        public IList<SkyScraperApiModel> GetModelsInProjectWithExtensions(string modelExtensionsToFind = "rvt", BIM360FolderLookup topFolderLookup = null)
        {
            try
            {
                if (_cache != null && _cache.VistedAndInvalid(_id))
                {
                    return new List<SkyScraperApiModel>();
                }

                if (!_modelsCacheLookup.HasFolderLookup(topFolderLookup))
                {
                    var modelsInProject = new List<SkyScraperApiModel>();
                    var filter = SearchParameters.getFilterByFileTypeContent(
                        modelExtensionsToFind,
                        topFolderLookup == null ? 
                            (SearchParameters.SearchFolderDetails)null 
                            : new SearchParameters.SearchFolderDetails
                            {
                                Id = topFolderLookup.FolderId,
                                Name = topFolderLookup.FolderPath,
                            }, 
                        false);

                    // GetModelsInProject fills modelsInProject in place. Add stores a copy of it,
                    // and Lookup returns that stored copy.
                    _bim360Api.GetModelsInProject(modelsInProject, 
                        GetAsApiProject(), new CurrentSkyscraperModels(), filter);

                    _modelsCacheLookup.Add(modelsInProject, topFolderLookup);
                }

                return _modelsCacheLookup.Lookup(topFolderLookup);
            }
            catch (Exception ex)
            {
                _log("No models found to in project " + Name + " details : " + ex.Message);
                // An exception yields null, whereas an invalid cached project yields an empty
                // list.
                return null;
            }
        }



        /// <summary>
        /// Returns false only when the cache marks the id invalid. Every other failure throws
        /// ApplicationException.
        /// </summary>
        private bool getProjectFromAPI()
        {
            if (_cache != null && _cache.VistedAndInvalid(_id))
            {
                return false;
            }

            if (string.IsNullOrEmpty(_id) && string.IsNullOrEmpty(_projectDetails.Name))  
            {
                throw new ApplicationException("No project id or Project name passed into the file accessor!"); 
            }

            if (!initApiProject())
            {
                throw new ApplicationException($"Unable to find BIM360 project with API for {_projectDetails}!");  
            }

            return _apiProject != null;
        }

        /// <summary>
        /// Decides from _id and _apiProject rather than from the argument. A project counts as new
        /// unless one is loaded whose Id equals a non-empty _id.
        /// </summary>
        private bool isNewProject(string projectId)
        {
            if (_apiProject != null && !string.IsNullOrEmpty(_id) && _apiProject.Id == _id)
            {
                return false;
            }

            return true;
        }

        private bool initApiProject()
        {
            if (!isNewProject(_id)) 
            {
                // For an already loaded project, the result comes only from the cache: true when a
                // cache is present and does not mark the id invalid.
                return (_cache != null && !_cache.VistedAndInvalid(_id));
            }

            // The creator's log callback forwards only the message to _log and drops its second
            // argument.
            var creator = new BIM360ApiProjectCreator(
                _bim360Api,
                _projectDetails, 
                (m, b) => { _log?.Invoke(m);  });
                _apiProject = creator.Get();
            if (_apiProject == null)
            {
                // The cache receives the id, the name and whether creation succeeded, both on
                // failure here and on success below.
                _cache?.LogIfVisitedBefore(_id, _projectDetails.Name, false, msg => _log(msg));
                return false;
            }

            _cache?.LogIfVisitedBefore(_id, _projectDetails.Name, true, msg => _log(msg));

            return true;
        }

        /// <summary>
        /// Empties the model cache, so the next search or tip lookup queries the API again.
        /// </summary>
        public void CleanModels()
        {
            _modelsCacheLookup.RemoveAll();
        }
    }
}
