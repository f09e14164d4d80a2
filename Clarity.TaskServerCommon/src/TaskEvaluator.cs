/*
 * Decides whether this processor should take a task, using independent checks that callers
 * combine. It checks the project allow list and delays tasks for non-preferred projects until they
 * have waited long enough. It reserves a named mutex for user-specific resources and confirms
 * ProjectWise support. It also confirms that the task's file or folder target exists. Decisions go
 * to an optional log callback, which by default is not shown in the UI. A mutex handed back by
 * CanAcquireResources is owned by the calling thread and must be released and disposed there.
 */
using Clarity.DistributedTasks;
using Clarity.FileAccessor;
using Clarity.SysUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TaskManagerConsts = Clarity.DistributedTasks.TaskManagerConsts;



/// <summary>
/// Provide an easier, more consistent way to evaluate whether a task can proceed along some well thought out rules
/// that both Revit and Server can participate in using the same class
/// </summary> 
/// 
namespace Clarity.TaskServerCommon
{
    internal class TaskEvaluator
    {

        Task _task;
        Action<string, bool> _logFunction;

        internal TaskEvaluator(Action<string, bool> log, Task task)
        {
            _task = task;
            _logFunction = log;
        }
        /// <summary>
        /// Returns true only when a parameter named clarity.projectexternalid, matched in any
        /// letter case, has a value in the list. The value match is case-sensitive. The first such
        /// parameter decides. A null list, null parameters or no such parameter all give false.
        /// </summary>
        internal bool IsTaskProjectAllowed(List<string> allowedProjects)
        {
            if (allowedProjects != null && _task.Parameters != null)
            {
                foreach (var p in _task.Parameters)
                {
                    if (p.Name?.ToLower() == "clarity.projectexternalid")
                        return allowedProjects.Contains(p.Value);
                }
            }
            return false;
        }

        /// <summary>
        /// True means "skip for now". The project name is uppercased before the lookup, so list
        /// entries must be uppercase to match. For example, with a wait of 10 minutes, a task
        /// created 4 minutes ago gives true and one created 12 minutes ago gives false. A null list
        /// or a preferred project gives false.
        /// </summary>
        internal bool IsNonPreferredProject(List<string> preferredProjects, int nonPreferredWaitTime)
        {
            if (preferredProjects != null)
            {
                // Trim down the scope of tasks this processor will take if there is a non-preferred project in the queue. 

                if (!preferredProjects.Contains(_task.Project.ToUpper()))
                {
                    // Give a short waiting time for tasks that are not for our projects... so they can be assigned to other processors that pertain to the project.
                    TimeSpan waitedFor = DateTime.Now - _task.DateCreate;
                    if (waitedFor.TotalMinutes < nonPreferredWaitTime)
                    {
                        var msg = $"Not going to take task: " + _task.Id.ToString() +
                            " because it is for a non-preferred project: " + _task.Project +
                            ", and too young.";

                        log(msg);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An existing mutex with this name means another task holds the resource, so this defers
        /// at once. Otherwise it creates the mutex and tries to take it. On success the held mutex
        /// is returned through the ref parameter. hasUserSpecificResources is used only in the log
        /// text.
        /// </summary>
        internal bool CanAcquireResources(string mutexName, string hasUserSpecificResources, ref Mutex _resourceSharingMutex)
        {

            if (SysUtils.MutexUtilities.DoesMutexExist(mutexName))
            {
                log($"This task requires a user resource {hasUserSpecificResources} already in use by another task, so defer this...");
                return false;
            }
            _resourceSharingMutex = checkMutex( mutexName);
            if (_resourceSharingMutex != null)
                log(string.Format("Created Resource Specific MUTEX {0}", mutexName));
            else
                log(string.Format("Failed to create Resource Specific MUTEX {0}", mutexName));
            return _resourceSharingMutex != null;
        }


        private Mutex checkMutex(string  name)
        {
            //note: neither of these are awaitable, WaitOne does not have an awaitable form
            Mutex _mutex = SysUtils.MutexUtilities.GetMutexByName(name, m => log(m));

            // Waits up to one second. On timeout the handle is disposed and null is returned, so
            // the caller never holds an unowned mutex.
            bool opened = _mutex.WaitOne(TimeSpan.FromSeconds(1), true);  // pass zero for no wait
            if (opened)
            {
                return _mutex;
            }
            _mutex.Dispose();
            return null;
        }

        void log(string msg, bool toView = false)
        {
            _logFunction?.Invoke(msg, toView);
        }

        /// <summary>
        /// Only a PROJECTWISE target type, in any letter case, is checked. Every other target type
        /// passes.
        /// </summary>
        internal bool CanDoProjectWiseTask(Task task, ProjectFileAccessManager projectFileAccessMgr)
        {
            if (task.TargetType.ToUpper() == ("PROJECTWISE"))
            {
                if (projectFileAccessMgr.GetProjectAccessor(task.TargetType.ToUpper()) == null)
                {
                    log("Processor replied that it cannot do ProjectWise tasks.. skipping!");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// False only when a FILE or PROJECTWISE target was checked and not found. Other target
        /// types, a null target, and scopes other than File and Project all pass. These target type
        /// comparisons are case-sensitive, unlike CanDoProjectWiseTask. Throws ApplicationException
        /// when the ProjectWise accessor cannot be queried.
        /// </summary>
        internal bool IsAbsoluteTargetReachable(Task task, ProjectFileAccessManager projectFileAccessMgr)
        {
            if ((task.TargetType == "FILE" || task.TargetType == "PROJECTWISE"))
            {
                var pwAccessor = projectFileAccessMgr.GetProjectAccessor(task.TargetType);


                if (task.AbsoluteTarget != null)
                {
                    bool exists = false;
                    switch (task.Scope)
                    {
                        case TaskManagerConsts.TaskScopeEnum.File:
                            if (task.TargetType == "PROJECTWISE")
                            {
                                // ProjectWise targets without the "PW:" prefix are not checked and
                                // count as reachable.
                                if (!task.AbsoluteTarget.StartsWith("PW:"))
                                    return true;
                                var pwFolderQuery = FileAccessorTypeCast.getFileAccessor<IProjectFileAccessorQuery>(pwAccessor);
                                if (pwFolderQuery == null)
                                    throw new ApplicationException("Unable to query folders or files in ProjectWise!");
                                exists = pwFolderQuery.FileExists(task.AbsoluteTarget);
                            }
                            else
                                exists = task.AbsoluteTarget.IsReachableFile();

                            if (!exists)
                            {
                                log("The task target file: " + task.AbsoluteTarget + " does not exist or is not accessible by this user. Passing on task " + task);
                                return false;
                            }
                            break;
                        case TaskManagerConsts.TaskScopeEnum.Project:
                            if (task.TargetType == "PROJECTWISE")
                            {
                                if (!task.AbsoluteTarget.StartsWith("PW:"))
                                    return true;
                                var pwFolderQuery = FileAccessorTypeCast.getFileAccessor<IProjectFileAccessorQuery>(pwAccessor);
                                if (pwFolderQuery == null)
                                    throw new ApplicationException("Unable to query folders or files in ProjectWise!");
                                // Project scope checks for a folder where File scope checks for a
                                // file.
                                exists = pwFolderQuery.FolderExists(task.AbsoluteTarget);
                            }
                            else
                                exists = task.AbsoluteTarget.IsReachableDirectory();
                            if (!exists)
                            {
                                log("The task target project directory: " + task.AbsoluteTarget + " does not exist or is not accessible by this user. Passing on task " + task);
                                return false;
                            }
                            break;
                    }
                }
                return true;
            }
            return true;
        }
    }
}
