/*
 * Resolves a cloud project's GUID by reaching into an installed collaboration assembly entirely
 * through reflection. LookupProjectGuid hands off to GetBIM360ProjectGUIDViaReflection, which
 * calls getProject. getProject loads the assembly and gets the cloud resource manager singleton.
 * It lists hubs with getHubs, then lists projects per hub with getProjects, and matches the
 * requested project by id first and then by name. When no usable GUID comes back, a project id
 * with a two-character "b." prefix is trimmed and used instead. Every step reports through Log,
 * which always writes to the Revit journal and only optionally to the caller's callback.
 */
using DalviVia;
using Clarity.BIM360Utils;
using Clarity.SysUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Telsavia.RevitTaskPlugins.BIM360_Helpers
{
    /// <summary>
    /// Holds no cache: each lookup repeats the whole reflection walk and rebuilds the hub and
    /// project lists from scratch.
    /// </summary>
    class BIM360ProjectGuidLookup : IProjectGuidLookup
    {
        /// <summary>
        /// Optional callback for messages meant for the user; it may be null, which Log tolerates.
        /// </summary>
        private Action<string> _log;
        /// <summary>
        /// Receives every journal comment written by Log, which calls it unconditionally, so it
        /// must be set.
        /// </summary>
        private DalviVia.RevitApplication _revitApp;
        /// <summary>
        /// Optional hub hint: its Id is tried first and its Name second when choosing which hub to
        /// search, and null means every hub is searched.
        /// </summary>
        HubInfo _hubInfo;

        /// <summary>
        /// Reflection-free copy of one project read by getProjects. Name is stored upper-cased,
        /// missing properties leave empty strings, and Guid stays Guid.Empty when the project
        /// exposes no guid property.
        /// </summary>
        internal class CollaborateDBProject
        {
            public string Name { get; set; }
            public string Id { get; set; }
            public string RootFolderUrn { get; set; }
            public Guid Guid { get; set; }
        }

        /// <summary>
        /// Only stores its collaborators; no reflection or lookup work happens until a GUID is
        /// requested.
        /// </summary>
        public BIM360ProjectGuidLookup(DalviVia.RevitApplication revitApp, Action<string> log, HubInfo hInfo)
        {
            _revitApp = revitApp;
            _log = log;
            _hubInfo = hInfo;
        }

        /// <summary>
        /// The id serves both for matching the project and for the prefix-trimming fallback.
        /// </summary>
        public bool LookupProjectGuid(string name, string id, out string guid)
        {
            return GetBIM360ProjectGUIDViaReflection(name, id, out guid);
        }

        /// <summary>
        /// Returns true with the reflected GUID when one is found, otherwise tries the id fallback.
        /// Throws ApplicationException when the project is not found and a non-empty id lacks the
        /// "b." prefix, and returns false with an empty string when neither path yields a value.
        /// </summary>
        public bool GetBIM360ProjectGUIDViaReflection(string projectName, string projectId, out string projectGuid)
        {
            Log($"No parameter project guid for project {projectName} - {projectId}  look up via reflection");
            CollaborateDBProject foundProject = null;
            if (getProject(projectName, projectId, out foundProject))
            {
                if (foundProject != null)
                {
                    // An empty Guid means the matched project supplied no guid, so the id fallback
                    // below is tried instead.
                    if (foundProject.Guid != Guid.Empty)
                    {
                        projectGuid = foundProject.Guid.ToString();
                        Log($"Found project Guid {projectGuid} through look up via reflection for  {projectName}", true);
                        return true;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(projectId) && projectId.StartsWith("b."))
                        {
                            Log($"Empty Project GUID found with reflection for {projectName}, Using id {projectId}", true);
                            // Drops the first two characters, e.g. "b.12ab" becomes "12ab", and
                            // returns that as the GUID.
                            projectGuid = projectId.Remove(0, 2);
                            return true;
                        }
                    }
                }
            }
            else
            {
                // The lookup failed outright, including through any exception caught inside
                // getProject. A non-empty id without the prefix is thrown as fatal, while an empty
                // id falls through to the false result.
                if (!string.IsNullOrEmpty(projectId))
                {
                    if (projectId.StartsWith("b."))
                    {
                        Log($"No Project GUID found with reflection for  {projectName}, Using id {projectId}");
                        projectGuid = projectId.Remove(0, 2);
                        return true;

                    }
                    else
                    {
                        throw new ApplicationException($"Unable to find the project guid for project {projectName} in BIM360 Docs.  Check the logged in user has access to this project and that the files being uploaded to it are the correct version!");
                    }
                }
            }
            projectGuid = "";
            return false;
        }

        /// <summary>
        /// Finds the project in the collaboration data and hands it out through collabDbProject,
        /// returning true as soon as a match is found. Every exception, including the empty-input
        /// one below, is caught, logged to the user and turned into false.
        /// </summary>
        internal bool getProject(string projectName, string projId, out CollaborateDBProject collabDbProject)
        {
            collabDbProject = null;
            try
            {
                Log(($"Using inputted project info {projectName} : {projId}"));
                // Both inputs empty can match nothing; the throw lands in this method's own catch,
                // so the caller just sees false.
                if (string.IsNullOrEmpty(projId) && string.IsNullOrEmpty(projectName))
                {
                    throw new ApplicationException("Empty collaboration project input!");
                }

                // Prefers the copy of the assembly already loaded in the process and loads the
                // file from the collaboration install directory only when none is found.
                string cdbDll = System.IO.Path.Combine(BIM360Utils.GetCollaborationForRevitDirectory(), "CollaborateDB.dll");
                var cdbAssembly = AssemblyHelper.GetLoadedAssemblyByName("COLLABORATEDB");
                if (cdbAssembly == null)
                {
                    cdbAssembly = ReflectionUtils.getAssemblyByFilename(cdbDll);
                }
                if (cdbAssembly == null)
                {
                    throw new ApplicationException("Unable to get collaborate db instance!");
                }

                // Type and method names are compared after lowering, so the lookup ignores their
                // casing.
                var types = cdbAssembly.GetTypes().FirstOrDefault(x => x.Name.ToLower() == "cloudresourcemanager");
                var cldResMgrInstanceMeth = types.GetMethods().FirstOrDefault(x => x.Name.ToLower() == "getinstance");
                if (cldResMgrInstanceMeth == null)
                {
                    throw new ApplicationException("Unable to get cloud resource manager instance!");
                }
                // GetInstance is invoked as a static method with no arguments, yielding the
                // manager that every later reflected call runs against.
                var cldResMgr = cldResMgrInstanceMeth.Invoke(null, null);
                if (cldResMgr == null)
                {
                    throw new ApplicationException("Unable to get cloud resource manager instance!");
                }

                var hubs = new Dictionary<string, HubInfo>();
                // No hubs, or a failure listing them, ends the lookup with false before any
                // project search.
                if (!getHubs(cldResMgr, hubs))
                {
                    return false;
                }

                Log("Found " + hubs.Count + " hubs.");

                // Starts from the hint's id and region. When the hint matches a listed hub, by
                // exact id first and case-insensitive name second, both are replaced with that
                // hub's values; with no hint both stay empty.
                var inputHubId = _hubInfo != null ? _hubInfo.Id : "";
                var inputRegion = _hubInfo != null ? _hubInfo.Region : "";
                HubInfo matchHubInfo = null;
                if (_hubInfo != null)
                {
                    if (!string.IsNullOrEmpty(_hubInfo.Id))
                    {
                        matchHubInfo = hubs.Values.FirstOrDefault(x => x.Id == inputHubId);
                    }

                    if ((matchHubInfo == null) && !string.IsNullOrEmpty(_hubInfo.Name))
                    {
                        matchHubInfo = hubs.Values.FirstOrDefault(x => x.Name.ToUpper() == _hubInfo.Name.ToUpper());
                    }

                    if (matchHubInfo != null)
                    {
                        inputHubId = matchHubInfo.Id;
                        inputRegion = matchHubInfo.Region;
                    }
                }

                Log("Found " + hubs.Count + " hubs from cloud resource manager.");
                Log($"Looking for Project {projectName}id {projId} .");

                IList<CollaborateDBProject> projectInHub = new List<CollaborateDBProject>();
                // An empty hub id means every hub is searched in dictionary order, and the first
                // hub holding a match wins.
                if (string.IsNullOrEmpty(inputHubId))
                {
                    Log("No hub id specified, looking through all hubs for our project.");

                    foreach (var hubKvp in hubs)
                    {
                        // getProjects clears projectInHub before filling it, so each pass sees
                        // only this hub's projects. Its return value is not needed because an
                        // empty list simply yields no match.
                        getProjects(cldResMgr, hubKvp.Value.Id, hubKvp.Value.Region, projectInHub);
                        Log("Found  " + projectInHub.Count + " projects from cloud resource manager. " + string.Join(",", projectInHub.Select(x => x.Name)));

                        // Matches on id first, ignoring case, so "B.12AB" finds "b.12ab". The name
                        // is compared only when that fails or no id was given, also ignoring case.
                        CollaborateDBProject foundHub = string.IsNullOrEmpty(projId) ? null : projectInHub.FirstOrDefault(x => x.Id.ToUpper() == projId.ToUpper());
                        if (foundHub == null && !string.IsNullOrEmpty(projectName))
                        {
                            foundHub = projectInHub.FirstOrDefault(x => x.Name.ToUpper() == projectName.ToUpper());
                        }

                        if (foundHub != null)
                        {

                            collabDbProject = foundHub;
                            Log("Found collabDbProject project: " + foundHub.Name + " : " + foundHub.Guid.ToString());
                            return true;
                        }
                        else
                        {
                            Log("Did not find collabDbproject: " + projectName + " in hub " + hubKvp.Key);
                        }
                    }

                    if (collabDbProject == null)
                    {
                        Log(
                            "Unable to find project " + projectName + " via reflection: CollabdbProject is null! Looked in hubs: " + string.Join(",",
                            hubs.Select(x => x.Value)));
                    }
                }
                else
                {
                    Log($"Looking in specified hub {inputHubId} for our project.");

                    // With a known hub only that hub is queried, and its region is passed so
                    // getProjects can pick the two-argument call.
                    getProjects(cldResMgr, inputHubId, inputRegion, projectInHub);
                    Log("Found  " + projectInHub.Count + " projects from cloud resource manager. " + string.Join(",", projectInHub.Select(x => x.Name)));

                    CollaborateDBProject foundHub = string.IsNullOrEmpty(projId) ? null : projectInHub.FirstOrDefault(x => x.Id.ToUpper() == projId.ToUpper());
                    if (foundHub == null && !string.IsNullOrEmpty(projectName))
                    {
                        foundHub = projectInHub.FirstOrDefault(x => x.Name.ToUpper() == projectName.ToUpper());
                    }
                    if (foundHub != null)
                    {

                        collabDbProject = foundHub;
                        Log("Found collabDbProject project: " + foundHub.Name + " : " + foundHub.Guid.ToString());
                        return true;
                    }
                    else
                    {
                        Log($"Did not find collabDbproject: {projectName} in hub ({inputHubId} via reflection. Projects Found: {string.Join(",", projectInHub.Select(s => s.Name))}", true);

                    }
                }
            }
            catch (Exception e)
            {
                Log("Unable to find project information for " + projId + " via Reflection.  Details: " + e.Message, true);
                return false;
            }

            // Reached only when no project matched, so the result here is false; a true return
            // needs a non-empty Guid.
            if (collabDbProject == null)
            {
                Log("Uanble to find project via reflection: CollabdbProject is null!");
            }
            else if (collabDbProject.Guid == Guid.Empty)
            {
                Log("Project " + projectName + " found via reflection but the associated id is null.");
            }
            else
            {
                Log("CollabdbProject guid :" + collabDbProject.Guid.ToString());
            }

            return collabDbProject != null ? collabDbProject.Guid != Guid.Empty : false;
        }

        /// <summary>
        /// Fills projectsInHub with one hub's projects read through the manager's GetProjects
        /// method and returns true only when at least one was collected. Returns false on any
        /// exception, on a signature with other than one or two parameters, or on a null result.
        /// </summary>
        private bool getProjects(object cloudResourceMgr, string hubId, string hubRegion, IList<CollaborateDBProject> projectsInHub)
        {
            try
            {
                // Clearing first lets the caller reuse one list across hubs without mixing
                // results.
                projectsInHub.Clear();

                // Searches both public and non-public instance methods, matched by lowered name.
                var getProjectsMeth = (cloudResourceMgr.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)).FirstOrDefault(x => x.Name.ToLower() == "getprojects");
                if (getProjectsMeth == null)
                {
                    return false;
                }


                object projectsObject = null;
                var parms = getProjectsMeth.GetParameters();
                Log("Hub Region " + hubRegion);

                if (parms.Length != 1 && parms.Length != 2)
                {
                    Log("Unable to find projects with Reflection. Are parameters incorrect?");

                    foreach (var parm in parms)
                    {
                        Log("=> Parameter " + parm.Name);
                    }
                    return false;
                }
                else
                {
                    try
                    {
                        // A one-parameter method or no region selects the one-argument form;
                        // otherwise hub id and region are passed as two arguments.
                        if (parms.Length == 1 || string.IsNullOrEmpty(hubRegion))
                        {
                            projectsObject = getProjectsMeth.Invoke(cloudResourceMgr, new object[] { hubId  });
                        }
                        else
                        {
                            projectsObject = getProjectsMeth.Invoke(cloudResourceMgr, new object[] { hubId, hubRegion });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure of the first call triggers one retry with two arguments and
                        // a "US" region. If that also throws, the outer catch returns false.
                        Log("Unable to find projects with Reflection. Defaulting to 'US' Region.");
                        projectsObject = getProjectsMeth.Invoke(cloudResourceMgr, new object[] { hubId, "US" });
                    }

                }

                if (projectsObject == null)
                {
                    Log("Unable to find projects with Reflection (null object returned)");
                    return false;
                }

                // A result that is not enumerable makes this cast throw, which the outer catch
                // turns into false.
                var projects = (System.Collections.IEnumerable)projectsObject;

                if (projects == null)
                {
                    return false;
                }

                {
                    foreach (var project in projects)
                    {
                        try
                        {
                            // Writes every property name of each project to the journal for
                            // diagnosis; failures are swallowed so this logging never stops the
                            // read.
                            var allVisibleProperties = project.GetType().GetProperties();
                            Log($"All Properties for Project : " + string.Join(",", allVisibleProperties.Select(x => x.Name)));

                        }
                        catch { }
                        try
                        {
                            var allInvisibleProperties = project.GetType().GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
                            Log($"All Hidden properties Project : " + string.Join(",", allInvisibleProperties.Select(x => x.Name)));

                        }
                        catch { }
                        var name = "";
                        // Each value is read by lowered property name. A missing property leaves
                        // an empty string, while a non-string value becomes null through the as
                        // cast.
                        var nameProp = project.GetType().GetProperties().FirstOrDefault(x => x.Name.ToLower() == "name");
                        if (nameProp != null)
                        {
                            name = nameProp.GetValue(project) as string;
                        }

                        var id = "";
                        nameProp = project.GetType().GetProperties().FirstOrDefault(x => x.Name.ToLower() == "id");
                        if (nameProp != null)
                        {
                            id = nameProp.GetValue(project) as string;
                        }
                        var rootFolderUrn = "";
                        nameProp = project.GetType().GetProperties().FirstOrDefault(x => x.Name.ToLower() == "rootfolderurn");
                        if (nameProp != null)
                        {
                            // Builds the URN as namespace, colon, resource name, e.g. namespace
                            // "a" and resource "b" give "a:b". It stays empty unless both
                            // properties exist.
                            var rootFolder = nameProp.GetValue(project);
                            var rootFolderNamespace = rootFolder.GetType().GetProperties().FirstOrDefault(x => x.Name.ToLower() == "namespaceid");
                            var rootFolderResourceName = rootFolder.GetType().GetProperties().FirstOrDefault(x => x.Name.ToLower() == "resourcename");
                            if (rootFolderNamespace != null && rootFolderResourceName != null)
                            {
                                var ns = rootFolderNamespace.GetValue(rootFolder) as string;
                                var resourceName = rootFolderResourceName.GetValue(rootFolder) as string;

                                rootFolderUrn = ns + ":" + resourceName;
                            }
                        }

                        // Defaults to Guid.Empty, which GetBIM360ProjectGUIDViaReflection reads as
                        // no guid.
                        var projGuid = new Guid();

                        var guidInfo = project.GetType().GetProperties().FirstOrDefault(x => x.Name.ToLower() == "guid");
                        if (guidInfo != null)
                        {
                            Log("Found project guid for " + name+ " : " + guidInfo.GetValue(project)?.ToString());
                            // Unboxes directly, so a guid property of another type throws and
                            // aborts the whole hub through the outer catch.
                            projGuid = (Guid)guidInfo.GetValue(project);
                        }
                        else
                        {
                            Log("Unable to find project guid for " + name);
                        }
                        // Name is upper-cased here, so a null name throws and the hub yields
                        // false.
                        projectsInHub.Add(new CollaborateDBProject()
                        {
                            Guid = projGuid,
                            Id = id,
                            Name = name.ToUpper(),
                            RootFolderUrn = rootFolderUrn
                        });                    
                    }
                }
            }
            catch (Exception e)
            {
                Log("Unable to find all project information via Reflection for hub " + hubId + ".  Details: " + e.Message);
                return false;
            }

            return projectsInHub.Count != 0;
        }

        /// <summary>
        /// Fills hubNameToInfo with every hub the manager reports, keyed by upper-cased hub name,
        /// and returns true only when at least one hub was added.
        /// </summary>
        private bool getHubs(object cloudResourceMgr, Dictionary<string, HubInfo> hubNameToInfo)
        {
            try
            {
                hubNameToInfo.Clear();

                // Only non-public instance methods are searched here, unlike getProjects, which
                // also accepts public ones.
                var getHubsMeth = cloudResourceMgr.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).ToList().FirstOrDefault(i => i.Name.ToLower() == "gethubs");
                if (getHubsMeth == null)
                {
                    return false;
                }
            
                object hubsObject = null;
                try
                {
                    if (getHubsMeth.GetParameters().Length == 0)
                    {
                        hubsObject = getHubsMeth.Invoke(cloudResourceMgr, null);

                    }
                    else if (getHubsMeth.GetParameters().Length == 1)
                    {
                        // The one-parameter form receives a single null argument.
                        object[] array = new object[1];
                        hubsObject = getHubsMeth.Invoke(cloudResourceMgr, array);
                    }
                    else
                    {
                        Log("Unable to find hubs with Reflection. Are parameters incorrect?");
                        foreach (var parm in getHubsMeth.GetParameters())
                        {
                            Log("=> Parameter " + parm.Name);
                        }
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // An invocation failure is only logged; hubsObject stays null and the check
                    // below returns false.
                    Log("Unable to find all hubs information via Reflection.  Details: " + e.Message);
                }

                if (hubsObject == null)
                {
                    Log("Unable to find all hubs information via Reflection (null object returned).");
                    return false;
                }

                var hubs = (System.Collections.IEnumerable)hubsObject;

                if (hubs == null)
                {
                    Log("Unable to find all hubs information via Reflection.");
                    return false;
                }

                foreach (var hub in hubs)
                {
                    var name = "";
                    var nameProp = hub.GetType().GetProperties().FirstOrDefault(x => x.Name.ToLower() == "name");
                    if (nameProp != null)
                    {
                        name = nameProp.GetValue(hub) as string;
                    }

                    var id = "";
                    nameProp = hub.GetType().GetProperties().FirstOrDefault(x => x.Name.ToLower() == "id");
                    if (nameProp != null)
                    {
                        id = nameProp.GetValue(hub) as string;
                    }

                    var region = "";
                    nameProp = hub.GetType().GetProperties().FirstOrDefault(x => x.Name.ToLower() == "region");
                    if (nameProp != null)
                    {
                        region = nameProp.GetValue(hub) as string;
                    }

                    // Dictionary.Add throws on a second hub with the same upper-cased name, and
                    // the outer catch then turns the whole listing into false.
                    hubNameToInfo.Add(name.ToUpper(), new HubInfo() { Id = id, Name = name, Region = region });
                    Log($"Found hub {name}, {id}, {region}");
                }
            }
            catch (Exception e)
            {
                Log("Unable to find all hub information via Reflection. Details: " + e.Message);
                return false;
            }

            return hubNameToInfo.Count != 0;
        }

        /// <summary>
        /// Always writes m to the Revit journal; when toUI is set it also sends m to the caller's
        /// callback, if one was supplied.
        /// </summary>
        private void Log(string m, bool toUI = false)
        {
            if (toUI) _log?.Invoke(m);
            _revitApp.WriteJournalComment(m, false);
        }
    }
}
