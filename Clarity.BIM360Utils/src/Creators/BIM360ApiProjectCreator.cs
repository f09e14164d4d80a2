/*
 * Resolves a SkyScraperApiProject from project details. When ID, hub ID, hub name, region and name
 * are all given, the project is built directly with no lookup. Otherwise candidates are gathered
 * from the named hub, or from every hub, and matched first by ID and then by name. Whichever path
 * produced the project, its scopes are fetched from the API when it has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clarity.BIM360Utils.Models;
using Clarity.SkyScraperApiProxy;
using Clarity.SysUtils;

namespace Clarity.BIM360Utils.Creators
{
    public class BIM360ApiProjectCreator
    {
        readonly BIM360Api _bim360Api;
        readonly BIM360ProjectDetails _projectDetails;
        readonly Action<string,bool> _addToLog;
        public BIM360ApiProjectCreator(BIM360Api bim360Api,BIM360ProjectDetails projectDetails, Action<string, bool> addToLog)
        {
            _bim360Api = bim360Api;
            _projectDetails = projectDetails;
            _addToLog = addToLog;
        }

        public SkyScraperApiProject Get()
        {
            var project = createBIM360ProjectNoRoot();
            if (project == null)
            {
                IList<SkyScraperApiProject> allProjInHub = new List<SkyScraperApiProject>();
                // A hub name or ID first tries a single-project query and falls back to listing
                // every project in that hub.
                if (!string.IsNullOrEmpty(_projectDetails.HubName) || !string.IsNullOrEmpty(_projectDetails.HubId))
                {
                    var proj = _bim360Api.GetOneProjectInHub(_projectDetails.HubId, _projectDetails.HubName, _projectDetails.ProjLookupInfo.Region, _projectDetails.Name, _projectDetails.ProjLookupInfo.Id);
                    if(proj != null)
                        allProjInHub.Add(proj);
                    else
                        allProjInHub = _bim360Api.GetProjectsInHub(_projectDetails.HubId, _projectDetails.HubName, _projectDetails.ProjLookupInfo.Region);
                }
                // With no hub given, or nothing found in it, all projects across hubs are
                // requested into the same list.
                if (allProjInHub == null || allProjInHub.Count == 0)
                {
                    _addToLog("HubName = " + _projectDetails.HubName + ", HubId = " + _projectDetails.HubId, false);
                    _bim360Api.GetAllProjects(allProjInHub, true);
                }
                if (allProjInHub.Count == 0)
                    throw new ApplicationException("No BIM360 Projects found in any hubs.  Check oAuth token status.");
                
                // An ID match wins; the name match is a case-insensitive fallback, so "tower a"
                // matches "Tower A".
                if (!string.IsNullOrEmpty(_projectDetails.ProjLookupInfo.Id))
                {
                    project = allProjInHub.FirstOrDefault(p => p.Id == _projectDetails.ProjLookupInfo.Id);
                }
                if (project == null)
                {
                    if (!string.IsNullOrEmpty(_projectDetails.Name))
                        project = allProjInHub.FirstOrDefault(p => p.Name.ToUpper() == _projectDetails.Name.ToUpper());
                    // The message lists every candidate project through its string form.
                    if(project == null)
                        throw new ApplicationException($"Unable to find BIM360 project {_projectDetails} in the list of all projects!  Projects Found: " +
                                        string.Join(", ", allProjInHub.Select(x => x).ToList()));
                }
            }
            // Applies to both the directly built project and the looked-up one.
            if (project.Scopes == null)
                project.Scopes = _bim360Api.GetProjectScopes(project.Id, project.HubId);
            return project;
        }

        /// <summary>
        /// Needs all five of these values; any missing one returns null, and Get then falls back to
        /// the lookup.
        /// </summary>
        SkyScraperApiProject createBIM360ProjectNoRoot()
        {
            if (string.IsNullOrEmpty(_projectDetails.ProjLookupInfo.Id))
                return null;
            if (string.IsNullOrEmpty(_projectDetails.HubId))
                return null;
            if (string.IsNullOrEmpty(_projectDetails.HubName))
                return null;
            if (string.IsNullOrEmpty(_projectDetails.ProjLookupInfo.Region))
                return null;
            if (string.IsNullOrEmpty(_projectDetails.Name))
                return null;
            // An empty HubType defaults to the BIM 360 project type string shown here.
            return new SkyScraperApiProject(_projectDetails.ProjLookupInfo.Id, 
                                            _projectDetails.HubId, _projectDetails.HubName,
                                            _projectDetails.ProjLookupInfo.Region,
                                            _projectDetails.Name,
                                            "",
                                            string.IsNullOrEmpty(_projectDetails.HubType) ? "projects:autodesk.bim360:Project" : _projectDetails.HubType,
                                            "",
                                            null,
                                               false);
        }
    }
}
