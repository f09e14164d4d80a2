/*
 * Decides which Revit versions to start for a batch of tasks and which tasks each started instance
 * should take. FindRevitToLaunch is the entry point. It can first cache a security manifest per
 * task. It then builds per-task resource and security details, which also refreshes the list of
 * tasks whose resources are in use. Next it drops child tasks and tasks whose resources or user
 * context cannot be met, and groups the rest by target in priority order. State carries across
 * calls: the previous result is kept so that an identical first launch moves on to another
 * version. GetRequirements, GetUniqueRequirementName and CanLaunch read what the last
 * FindRevitToLaunch call built.
 */
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Proxies;
using Clarity.SysUtils;
using Telsavia.RevitTaskPlugins;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClarityTaskService
{
    class RevitInstancesToLaunch
    {
        /// <summary>
        /// Source of the configured Revit versions, the upgrade switch and the PDF driver settings
        /// used throughout.
        /// </summary>
        private TaskConfiguration _config = null;
        /// <summary>
        /// Result of the previous FindRevitToLaunch call, mapping each task group to the Revit
        /// version chosen for it. List keys compare by reference, so lookups by an equal-looking
        /// list do not match; comparisons go through taskListEquals instead.
        /// </summary>
        private Dictionary<List<Task>, string> _tasksToLaunch = new Dictionary<List<Task>, string>();
        /// <summary>
        /// Manifest cache keyed by task id. An entry is only added when the id is absent, so a task
        /// keeps the manifest found on its first call for the life of this object.
        /// </summary>
        private IDictionary<int, RevitLaunchExtraDetails.SecurityManifestEx> _securityManifestForTasks = new Dictionary<int, RevitLaunchExtraDetails.SecurityManifestEx>();
        /// <summary>
        /// Replaced wholesale on every FindRevitToLaunch call. It holds entries only for top-level
        /// tasks, because child tasks are skipped when it is built.
        /// </summary>
        private IDictionary<int, RevitLaunchExtraDetails> _extraDetailsNeededForLaunch
            = new Dictionary<int, RevitLaunchExtraDetails>();
        /// <summary>
        /// Ids of top-level tasks whose needed resource was reported as in use. Each id is removed
        /// and possibly re-added on every pass of getAllResourcesNeededForTasks, so the list
        /// reflects the latest pass.
        /// </summary>
        private List<int> _resourcesNotApproved = new List<int>();
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public RevitInstancesToLaunch(TaskConfiguration c)
        {
            _config = c;
        }

        /// <summary>
        /// Returns null when no task survives filtering, and that null also replaces the remembered
        /// previous result. The order of steps matters: manifests must be cached before the details
        /// are built, and the details must exist before filtering reads them.
        /// </summary>
        public Dictionary<List<Task>, string> FindRevitToLaunch(IList<Task> tasksToRun, SecurityContextDetails securityContextDetails = null)
        {
            if (securityContextDetails != null)
            {
                foreach (var t in tasksToRun)
                {
                    // Manifests are looked up only once per task id, even when later calls pass
                    // different security details.
                    if (!_securityManifestForTasks.ContainsKey(t.Id))
                        _securityManifestForTasks.Add(t.Id, FindSecurityNeededForTask(securityContextDetails, t));
                }
            }

            // Must run before GetFilteredTasks, because RequiredToRunInUserSecurityContext reads
            // these details through GetRequirements.
            _extraDetailsNeededForLaunch = getAllResourcesNeededForTasks(tasksToRun);

            var results = new FilteredResults();
            // The user-context check is enabled only when security details were given and they
            // demand a security context user.
            var filteredTasks = GetFilteredTasks(tasksToRun, results, securityContextDetails != null && securityContextDetails.RequiresSecurityContextuser);
            results.Output();


            // Stored so the next call can detect that it is about to make the same first launch
            // again.
            _tasksToLaunch = FindRevitInstancesToLaunch(filteredTasks);

            return _tasksToLaunch;
        }

        /// <summary>
        /// Returns null for child tasks and for tasks absent from the last FindRevitToLaunch call.
        /// </summary>
        internal RevitLaunchExtraDetails GetRequirements(Task launchTask)
        {
            RevitLaunchExtraDetails details = null;
            if (_extraDetailsNeededForLaunch.TryGetValue(launchTask.Id, out details))
            {
                return details;
            }
            return null;
        }

        internal string GetUniqueRequirementName(Task launchTask)
        {
            var details = GetRequirements(launchTask);
            if (details == null)
            {
                // Tasks without details yield an empty name rather than null.
                return "";
            }
            return details.GetUniqueName();
        }

        internal bool CanLaunch(Task launchTask)
        {

            // Depends on the most recent resource pass; a task id never seen there is always
            // allowed.
            if (_resourcesNotApproved.Contains(launchTask.Id))
            {
                _log.Warn("Resource are in use for task " + launchTask + ". Unable to launch.  Resources not approved list: " + String.Join(",", _resourcesNotApproved));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determine which revit version to start based on the tasks to be run.
        /// </summary>
        /// <param name="tasks"></param>
        /// <returns>versions with the tasks in them.</returns>
        internal Dictionary<List<Task>, string> FindRevitInstancesToLaunch(IList<Task> tasks)
        {
            // Returns null, not an empty dictionary, so callers must handle both null and empty
            // results.
            if (tasks == null || tasks.Count == 0)
                return null;

            // Read once. A task's numeric version must be below this value for an upgraded launch
            // to be considered.
            int highestConfiguredRevitInstance = _config.GetHighestRevitConfigured();
            _log.InfoFormat("Querying {0} tasks for Revit order to launch.", tasks.Count);
            // The entry read by First() here and in isSameStartAsLastTime is treated as the first
            // Revit version to launch.
            Dictionary<List<Task>, string> versionsInOrderToLaunch = new Dictionary<List<Task>, string>();
            // Group the tasks by target, the first task determines what version to start
            var _tasksGrouped = tasks.GroupBy(t => t.Target).ToDictionary(d => d.Key, d => d.ToList());

            // need to determine what priority of task to start first for the version
            // say there are ACC and PW tasks.  PW task version is latest , priority 400.  ACC task version is 2017, priority 500.
            // so we want to fire off versions 2019 first for PW tasks then 2017 for ACC tasks.
            var orderedTasks = tasks.OrderByDescending(u => u.Priority).Select(u => u).ToList();

            // Each target group is handled once, when its highest-priority task comes up. Example:
            // A(target X, 500), B(Y, 400), C(X, 300) is visited A, B, C; group X [A, C] is added
            // at A, Y at B, and C is skipped because A is already done.
            _log.Info("Find tasks that can run by priority and target..");
            List<Task> alreadyDone = new List<Task>();
            foreach (Task t in orderedTasks)
            {
                // Tasks without a target are never placed in any launch group.
                if (String.IsNullOrEmpty(t.Target))
                {
                    _log.Debug("Task Priority target is null or empty!");
                    continue;
                }

                List<Task> l = null;
                if (_tasksGrouped.TryGetValue(t.Target, out l) && l != null)
                {
                    if (l.Count == 0)
                    {
                        _log.Info("Checking Target " + t.Target + " no tasks found!  Something is wrong with tasks.");
                        continue;
                    }

                    // The version is taken from the group's first task in input order, which may
                    // not be the task of highest priority.
                    Task firstTask = l.FirstOrDefault();
                    if (!alreadyDone.Contains(firstTask))
                    {
                        _log.Info("Checking Target Revit is configured " + firstTask.ProjectSystem + ":" + t.Target);
                        // When the exact requested version is configured, no upgrade is needed and
                        // the task's own version is used.
                        if (_config.IsRevitVersionConfigured(firstTask.ProjectSystem))
                        {
                            versionsInOrderToLaunch.Add(l, firstTask.ProjectSystem);
                        }
                        else if (_config.EnableTasksWithUpgrades)
                        {
                            // check if revit versions configured is lower than the tasks requested version, if so we will upgrade the tasks version
                            if (firstTask.TargetType != "FILE" && firstTask.TargetType != "PROJECTWISE")
                            {
                                // The continue skips the marking loop below, so this group is seen
                                // again, and logged again, for each of its remaining tasks.
                                _log.InfoFormat("Skipping {0} tasks that require upgrading.  Upgrading is supported in File and ProjectWise tasks only.", firstTask.TargetType);
                                continue;
                            }

                            int c;
                            // A non-numeric version string means the group gets no launch entry on
                            // the upgrade path.
                            if (int.TryParse(firstTask.ProjectSystem, out c))
                            {
                                // Example: with 2021 as the highest configured version, a 2017
                                // task is upgraded to the version returned below, while a 2022
                                // task gets no entry.
                                if (c < highestConfiguredRevitInstance)
                                {
                                    int lowestHigherThanTasksRevitVersion = _config.GetLowestRevitConfiguredGreaterThanInput(c, (m) => _log.Info(m));

                                    _log.Info("Task is enabled with ugrading launch of Revit version:  " + lowestHigherThanTasksRevitVersion + " for task version: " + c);
                                    versionsInOrderToLaunch.Add(l, lowestHigherThanTasksRevitVersion.ToString());
                                }
                            }
                        }
                    }

                    // Every task in the group is marked done, whether or not a version was added,
                    // so the group is not examined again.
                    foreach (Task o in l)
                    {
                        alreadyDone.Add(o);
                    }
                }
            }

            if (versionsInOrderToLaunch != null)
            {
                // Only when this run would start exactly like the previous one do leading entries
                // get dropped, so a failed start is not repeated forever.
                if (_tasksToLaunch != null)
                    if (isSameStartAsLastTime(versionsInOrderToLaunch))
                    {
                        // remove any tasks that are of a version that was tried in previous ( the version is of the tasks )
                        while (versionsInOrderToLaunch.Count != 0 &&
                            _tasksToLaunch.Count != 0 &&
                            versionsInOrderToLaunch.First().Value == _tasksToLaunch.First().Value)
                        {
                            // Drops leading entries while their version equals the previous first
                            // version. Example: the previous first was "2019" and the new list is
                            // (X, 2019), (Y, 2019), (Z, 2021); X and Y are removed and Z becomes
                            // first.
                            versionsInOrderToLaunch.Remove(versionsInOrderToLaunch.First().Key);
                        }

                        if (versionsInOrderToLaunch.Count > 0)
                        {
                            _log.InfoFormat("Started {0} version last time with same result, trying {1} Revit version...", _tasksToLaunch.First().Value, versionsInOrderToLaunch.First().Value);
                        }
                        else
                        {
                            // In this case an empty dictionary is returned, not null.
                            _log.InfoFormat("Started {0} version last time with same result.  No new Revit version was found to try, waiting...", _tasksToLaunch.First().Value);
                        }
                    }
            }

            return versionsInOrderToLaunch;
        }

        /// <summary>
        /// True only when both first entries share a version and their task lists hold the same ids
        /// in the same order.
        /// </summary>
        private bool isSameStartAsLastTime(Dictionary<List<Task>, string> versionsInOrderToLaunch)
        {
            if( versionsInOrderToLaunch == null || _tasksToLaunch == null) return false;

            if (_tasksToLaunch.Count == 0 || versionsInOrderToLaunch.Count == 0) return false;

            if (_tasksToLaunch.First().Value != versionsInOrderToLaunch.First().Value) return false;

            return taskListEquals(_tasksToLaunch.First().Key, versionsInOrderToLaunch.First().Key);
        }

        // Return True if the two tasks are the same ( in same order too! )
        private bool taskListEquals(List<Task> tList1, List<Task> tList2)
        {
            // Compares ids position by position, so the same tasks in a different order count as
            // different.
            if (tList1.Count != tList2.Count) return false;

            int i = 0;
            for (i = 0; i < tList1.Count; i++)
            {
                if (tList1[i].Id != tList2[i].Id) 
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Builds launch details for top-level tasks only. A parent gathers the distinct resources
        /// of its child tasks that name a user-specific resource; children are found in tasksToRun
        /// by ParentId. The not-approved list is updated as a side effect.
        /// </summary>
        private IDictionary<int, RevitLaunchExtraDetails> getAllResourcesNeededForTasks(IList<Task> tasksToRun)
        {
            IDictionary<int, RevitLaunchExtraDetails> l = new Dictionary<int, RevitLaunchExtraDetails>();
            string resourceToSendToRevit = string.Empty;
            string msg = string.Empty;
            // Now find the resources needed for ANY task
            foreach (Task t in tasksToRun)
            {
                var det = new RevitLaunchExtraDetails();
                List<string> resultResources = new List<string>();

                // A positive ParentId marks a child task; its resources are counted under its
                // parent instead.
                if (t.ParentId != null && t.ParentId > 0) continue;

                // Clears any earlier rejection first, so the task is judged only on current
                // availability.
                _resourcesNotApproved.Remove(t.Id);

                if (t.ChildTasks != null && t.ChildTasks.Count > 0)
                {
                    // Now check if all the child tasks are runnable 
                    var childTasksTemp = tasksToRun.Where(y => y.ParentId == t.Id && !String.IsNullOrEmpty(y.UserSpecificResources)).ToList();
                    foreach (Task ct in childTasksTemp)
                    {
                        bool notAllowed = NotAllowedBecauseResourceIsUsed(ref msg, ct, out resourceToSendToRevit);
                        // Keeps each resource name once per parent, even when several children
                        // need the same one.
                        if (!string.IsNullOrEmpty(resourceToSendToRevit))
                            if (!resultResources.Contains(resourceToSendToRevit))
                                resultResources.Add(resourceToSendToRevit);
                        if (notAllowed && !_resourcesNotApproved.Contains(t.Id) && !string.IsNullOrEmpty(resourceToSendToRevit))
                        {
                            _log.Warn("Resource needed " + resourceToSendToRevit + " but not approved for " + t);
                            _resourcesNotApproved.Add(t.Id);
                        }
                    }
                }
                else
                {
                    if (!String.IsNullOrEmpty(t.UserSpecificResources))
                    {
                        bool notAllowed = NotAllowedBecauseResourceIsUsed(ref msg, t, out resourceToSendToRevit);
                        if (!string.IsNullOrEmpty(resourceToSendToRevit))
                            if (!resultResources.Contains(resourceToSendToRevit))
                                resultResources.Add(resourceToSendToRevit);
                        if (notAllowed && !_resourcesNotApproved.Contains(t.Id) && !string.IsNullOrEmpty(resourceToSendToRevit))
                        {
                            _log.Warn("Resource needed " + resourceToSendToRevit + " but not approved for " + t);
                            _resourcesNotApproved.Add(t.Id);
                        }
                    }
                }
                det.Resource = resultResources;
                // Attaches the cached manifest, if any, so the user-context check and the launcher
                // can read it.
                if (_securityManifestForTasks.ContainsKey(t.Id))
                {
                    det.smEx = _securityManifestForTasks[t.Id];
                }
                // When an id appears twice in the input, the first set of details is kept.
                if (!l.ContainsKey(t.Id))
                    l.Add(t.Id, det);
            }
            return l;
        }

        /// <summary>
        /// Sorts tasks into launchable ones and the rejection buckets of filteredResults. A parent
        /// is rejected when any child fails either check, and it can then appear in both buckets.
        /// For a task without children, security is checked only when its resources are available.
        /// </summary>
        internal List<Task> GetFilteredTasks(IList<Task> tasksToRun, FilteredResults filteredResults, bool requiresUser)
        {
            List<Task> filteredTasks = new List<Task>();
            // Now find the resources needed for ANY task
            foreach (Task t in tasksToRun)
            {
                bool ok = true;
                if (t.ParentId != null && t.ParentId > 0)
                {
                    filteredResults.Children.Add(t);
                    continue;
                }

                if (t.ChildTasks != null && t.ChildTasks.Count > 0)
                {
                    // Now check if all the child tasks are runnable 
                    var childTasksTemp = tasksToRun.Where(x => x.ParentId == t.Id).ToList();

                    // Every child is checked; children with no user-specific resource always pass
                    // the resource check.
                    if ( childTasksTemp.Count(x => !canAquireResources(x)) > 0)
                    {
                        ok = false;
                        filteredResults.Resource.Add(t);
                    }

                    if ( childTasksTemp.Count(x => RequiredToRunInUserSecurityContext(x, requiresUser)) > 0)
                    { 
                        ok = false;
                        filteredResults.Security.Add(t);
                    }
                }
                else
                {
                    if (!canAquireResources(t))
                    {
                        filteredResults.Resource.Add(t);
                        ok = false;
                    }
                    else if ( RequiredToRunInUserSecurityContext(t, requiresUser))
                    {
                        filteredResults.Security.Add(t);
                        ok = false;
                    }
                }

                if (ok)
                {
                    filteredTasks.Add(t);
                }
            }
            if (filteredResults.Children.Count > 0)
            {
                // The text is formatted in full before logging, so the task lists are joined even
                // when this log level is off.
                _log.InfoFormat(String.Format("Removed {0} tasks because they are child tasks of a task sequence: {1}", filteredResults.Children.Count, string.Join(", ", filteredResults.Children)));
            }

            return filteredTasks;
        }

        /// <summary>
        /// If requires a security context task AND the taskserver is using a user context then
        /// see if the task can be run in the background.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="requiresSecContextUser"></param>
        /// <returns></returns>
        internal bool RequiredToRunInUserSecurityContext(Task t, bool requiresSecContextUser)
        {
            // When the server does not demand a user context, no task is held back for security
            // reasons.
            if (!requiresSecContextUser) return false;

            // The task parameter defaults to false, so only tasks that opt in are checked further.
            if (t.GetTaskParamBool("CLARITY.REQUIRESUSERSECURITYCONTEXT", false))
            {
                var det = GetRequirements(t);
                // A valid manifest that carries specific user credentials lets the task run
                // without the server's user context.
                if (det != null
                    && det.smEx != null
                    && det.smEx.IsValid
                    && det.smEx.SpecificUserCredentials)
                {
                    // Override with the security manifest login, ok to run
                    return false;
                }

                // The task's own credentials also suffice, but only when a username is present.
                if (t.SpecificUserCredentials && !String.IsNullOrEmpty(t.Username))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the task's user-specific resource cannot be had. For the PDF resource
        /// it picks a driver into resourceToSendToRevit: the default driver if it is unused,
        /// otherwise the first unused driver that passes CanGetDriver, when other drivers are
        /// allowed. Any other resource counts as in use when its named mutex exists. Reasons for a
        /// refusal are appended to msg.
        /// </summary>
        internal bool NotAllowedBecauseResourceIsUsed(ref string msg, Task t, out string resourceToSendToRevit)
        {
            resourceToSendToRevit = string.Empty;
            if (String.IsNullOrEmpty(t.UserSpecificResources))
                return false;

            // Matching is case-insensitive, so any casing of the PDF resource name takes the
            // driver path.
            if (string.Compare(t.UserSpecificResources, PDFDriverExists.PDF_USER_SPECIFIC_RESOURCE, ignoreCase: true) == 0)
            {
                if (PDFDriverExists.IsDriverUnused(_config.PDFDefault, (m) => _log.Info(m)))
                {
                    _log.DebugFormat("Task ({0}) needs resource {1}", t.Id + ": " + t.TypeName, _config.PDFDefault);

                    // Default PDF Driver which is possibly changed by task, so send it to Revit
                    resourceToSendToRevit = _config.PDFDefault;
                    // Returning false with a driver name means the task can run, and that driver
                    // is handed to Revit.
                    return false;
                }
                else if (_config.UseOtherPDFDrivers)
                {
                    List<string> driversUnused = PDFDriverExists.GetUnusedDrivers();

                    if (driversUnused.Count > 0)
                        _log.DebugFormat("Unused PDF Drivers found: " + string.Join(", ", driversUnused));

                    foreach (string s in driversUnused)
                    {
                        if (PDFDriverExists.CanGetDriver(s, checkSetup: true, logFunction: (m) => _log.Info(m)))
                        {
                            resourceToSendToRevit = s;
                            _log.DebugFormat("Task ({0}) with resource {1}", t.Id + ": " + t.TypeName, resourceToSendToRevit);
                            return false;
                        }
                    }
                    // Reaching here, or skipping other drivers when they are not allowed, ends in
                    // the refusal below.
                    _log.InfoFormat("No PDF driver available to launch from list of available drivers");
                }
            }
            else
            {
                String mutexName = PDFDriverExists.TASKSERVERMUTEX_USERSPECIFICRESOURCES + (t.UserSpecificResources == null ? String.Empty : t.UserSpecificResources);

                // The existence of the mutex named after the resource is the signal that another
                // task holds it.
                if (MutexUtilities.DoesMutexExist(mutexName))
                {
                    _log.InfoFormat("This task {0} requires a user resource {1} already in use by another task, Revit will not be launched.", t.Id + ": " + t.TypeName, t.UserSpecificResources);
                    msg += Environment.NewLine + String.Format("This task requires a user resource {0} already in use by another task, Revit will not be launched.", t.UserSpecificResources);
                    return true;
                }
                return false;
            }
            // else
            msg += Environment.NewLine + "But the resources needed can not be acquired.";

            // Need driver or resource, but not available
            return true;
        }


        /// <summary>
        /// For the given task, verify there are no resource conflicts.  True if can aquire resources.
        /// </summary>
        /// <param name="taskToTest"></param>
        /// <returns></returns>
        private bool canAquireResources(Task taskToTest)
        {
            // The refusal reasons gathered in msg are not used; only the boolean result matters
            // here.
            string msg = string.Empty;
            string resourceToSendToRevit;
            if (NotAllowedBecauseResourceIsUsed(ref msg, taskToTest, out resourceToSendToRevit))
            {
                _log.Debug(String.Format("Can not aquire resource {0} for task {1}?.", taskToTest.UserSpecificResources, taskToTest.Id + ": " + taskToTest.TypeName));
                return false;
            }

            return true;
        }

        // Determin if we need to launch with a specific security context
        internal RevitLaunchExtraDetails.SecurityManifestEx FindSecurityNeededForTask(SecurityContextDetails securityDetails, Task t)
        {
            // There is not security context value needed, nothing to test
            if (securityDetails == null) return null;

            // Need a task
            if (t == null) return null;

            // When a project manifest and task-specific credentials both exist, the credentials
            // replace the manifest, because they are assigned later.
            RevitLaunchExtraDetails.SecurityManifestEx returnedObj = null;
            try
            {
                _log.Debug("Getting Security manifest for " + t.ClarityProjectId);

                // Check if there's a security context for task project id
                SecurityManifest sm = securityDetails.SecurityManager.GetSecurityManifest("Task", t.ClarityProjectId);

                if (sm != null && !String.IsNullOrEmpty(sm.Name))
                {
                    _log.Info("Found Security manifest for " + t.ClarityProjectId);

                    returnedObj = new RevitLaunchExtraDetails.SecurityManifestEx(sm);
                }
                else
                {
                    _log.Debug("NO Security manifest for " + t.ClarityProjectId);
                }
                if (t.SpecificUserCredentials)
                {
                    _log.Info("Task needs user context " + t.ClarityProjectId);

                    returnedObj = new RevitLaunchExtraDetails.SecurityManifestEx(t.Username, t.Password);
                }
            }
            catch (Exception ex)
            {
                // The error text is kept on the object only if it was created before the
                // exception; otherwise null is returned and the failure is only logged.
                if (returnedObj != null)
                {
                    returnedObj.Error = String.Format("Can not aquire security manifest for task {0}?.  Details: {1}", t, ex.Message);
                }
                _log.Error(String.Format("Can not aquire security manifest for task {0}?.  Details: {1}", t, ex.Message));
            }

            return returnedObj;
        }


        /// <summary>
        /// Collects the tasks removed by GetFilteredTasks under their reason. Children are logged
        /// by GetFilteredTasks itself, while Output reports the security and resource buckets.
        /// </summary>
        internal class FilteredResults
        {
            public List<Task> Resource { get; set; }
            public List<Task> Children { get; set; }
            public List<Task> Security { get; set; }

            public FilteredResults()
            {
                Resource = new List<Task>();
                Children = new List<Task>();
                Security = new List<Task>();
            }

            internal void Output()
            {
                // Empty buckets produce no log line.
                if (Security.Count > 0)
                    _log.Warn(String.Format("{0} tasks filtered because of missing security user settings: {1}", Security.Count, string.Join(", ", Security)));
                if (Resource.Count > 0)
                    _log.Warn(String.Format("{0} tasks filtered because resources cannot be acquired: {1}", Resource.Count, string.Join(", ", Resource)));
            }
        }
    }
}
