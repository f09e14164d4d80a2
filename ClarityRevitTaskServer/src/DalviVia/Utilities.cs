/*
 * Tracks the opening options of the tasks claimed against one open model and decides whether a
 * further task may share that model. AllOpenModelOptions gathers each claimed task's
 * OpenModelOption with its target, checks a candidate's target and options against them, and folds
 * them into one set of opening instructions. OpenModelOption wraps an OpeningOptions object and
 * adds local-copy, sync, save and parent-task settings. PluginUtilities reads the plug-in
 * descriptions a task processor offers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Clarity.ProcessUtils.Utilities;
using Autodesk.Revit.DB;
using Clarity.DistributedTasks;
using Telsavia.RevitPluginAPI;
using Telsavia.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using Autodesk.Revit.UI;
using Clarity.TaskServerCommon;
using ClarityExceptions = Telsavia.PluginAPI.ClarityException;
namespace DalviVia
{
    class AllOpenModelOptions
    {
        List<OpenModelOption> _openedModels = null;

        public OpenModelOption GetTaskOpenInstructions()
        {
            // With nothing claimed, the default opening options are returned, with no parent and
            // no workset selection.
            OpenModelOption instructions = new OpenModelOption(OpeningOptions.DefaultOpeningOptions(), null, "");
            if (_openedModels == null)
            {
                return instructions;
            }
            // The first option is cloned, and then its OpeningOptions object is cloned too.
            // MemberwiseClone copies only the reference, so without the second clone the merge
            // below would change the stored first task's options. The field is found by name, so
            // renaming _options in OpenModelOption breaks this lookup.
            instructions = ShallowCopy(_openedModels.First());
            FieldInfo optionsField = typeof(OpenModelOption).GetField("_options", BindingFlags.Instance | BindingFlags.NonPublic);
            optionsField.SetValue(instructions, ShallowCopy(optionsField.GetValue(instructions)));
            // Audit, ActivateView and DetachDiscardWorksets end up on if any task asks for them.
            // DetachModel stays on only if every task detaches, so with two options of which only
            // one detaches, the result does not detach.
            foreach (OpenModelOption mo in _openedModels)
            {
                if (mo.Audit)
                {
                    instructions.Audit = true;
                }
                if (mo.ActivateView)
                {
                    instructions.ActivateView = true;
                }
                if (!mo.DetachModel)
                {
                    instructions.DetachModel = false;
                }
                if (mo.DetachDiscardWorksets)
                {
                    instructions.DetachDiscardWorksets = true;
                }
                // Each pass overwrites the workset selection, so the last option wins: for "A"
                // then "B" the result opens "B".
                instructions.Worksets = mo.Worksets;
            }
            return instructions;
        }

        private static T ShallowCopy<T>(T source)
        {
            // MemberwiseClone is protected on object, so it is reached through reflection. The
            // copy has the same field values and shares any referenced objects with the source.
            return (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(source, null);
        }

        internal void Clear()
        {
            if (_openedModels == null)
            {
                return;
            }
            _openedModels.Clear();
            _openedModels = null;

        }

        internal void Add(OpenModelOption m, string t)
        {
            if (m == null)
            {
                throw new ApplicationException("Invalid model option sent for task: " + t);
            }

            if (_openedModels == null)
            {
                _openedModels = new List<OpenModelOption>();
            }
            // OpenModelOption does not override Equals, so this skips only the very same instance,
            // not an equal set of options.
            if (!_openedModels.Contains(m))
            {
                _openedModels.Add(m);
            }
            // The target is checked after the option is stored, so an empty target throws with the
            // option already in the list and Target unchanged.
            if (String.IsNullOrEmpty(t))
            {
                throw new ApplicationException("Invalid task target!!!");
            }
            this.Target = t;
        }
       
        /// <summary>
        /// True when any claimed task opens the model in a mode that changes it.
        /// </summary>
        internal bool NeedToChangeModel()
        {
            if (_openedModels == null)
            {
                return false;
            }
            foreach (OpenModelOption mo in _openedModels)
            {
                if (mo.ChangesTheModel)
                {
                    return true;
                }
            }
            return false;
        }

        internal bool HasModels()
        {
            return (_openedModels != null) && (_openedModels.Count > 0) ;
        }

        /// <summary>
        /// The comparison ignores case, so "C:\M.rvt" and "c:\m.RVT" match. It throws when no Add
        /// has set Target yet.
        /// </summary>
        internal bool IsSameModel(string target)
        {
            if (String.IsNullOrEmpty(Target))
            {
                throw new ApplicationException("Invalid task target!!!");

            }
            if (target.ToLower() == Target.ToLower())
            {
                return true;
            }
            return false;
        }
        internal bool IsCompatibleModelOption(OpenModelOption modelToOpen, Action<string> log)
        {
            if (modelToOpen == null)
            {
                throw new ApplicationException("Invalid open options test for compatibility!");
            }
            if (_openedModels == null || _openedModels.Count == 0)
            {
                return true;
            }
            return modelToOpen.CanOpenThisDocument(_openedModels, log);
        }

        /// <summary>
        /// A true result means the task must not be claimed now. A task is claimable when nothing
        /// is held yet. It is also claimable when it targets the held model, same-model claiming is
        /// allowed and its scope is a single file. Any other task is refused.
        /// </summary>
        internal bool CanNotClaimBecauseDifferentModel(bool claimIfSameModel, Clarity.DistributedTasks.Task t)
        {
            if (!HasModels())
            {
                return false;
            }

            if (IsSameModel(t.Target) && claimIfSameModel && t.Scope == TaskManagerConsts.TaskScopeEnum.File)
            {
                return false;
            }

            return true;


        }

        /// <summary>
        /// Children are added in list order, so Target ends up as the last child's target; an empty
        /// list changes nothing.
        /// </summary>
        internal void AddRange(List<TaskAndOpenOptions> childTasksToClaim)
        {
            foreach (TaskAndOpenOptions op in childTasksToClaim)
            {
                Add(op.GetOpenModelOption(), op.GetTask().Target);
            }

        }

        /// <summary>
        /// An empty security user means no restriction. Otherwise the user must match the user this
        /// process runs as, compared first by SID and then by name.
        /// </summary>
        internal bool HasValidSecurity(string securityContextUser)
        {
            if (!String.IsNullOrEmpty(securityContextUser))
            {

                if (UserUtils.IsThisUserTheCurrentEnvironmentSid(SidUtils.getUserSid(securityContextUser)))
                {
                    return true;
                }

                if (UserUtils.IsThisUserTheCurrentEnvironmentUser(securityContextUser))
                {
                    return true;
                }

                return false;

            }
            return true;
        }

        public string Target { get; private set; }
    }

    class OpenModelOption
    {
        /// <summary>
        /// AllOpenModelOptions reaches this field by reflection under the name _options.
        /// </summary>
        protected OpeningOptions _options = OpeningOptions.DefaultOpeningOptions();
        public int LoadModelTime { get; set; }

        public OpenModelOption()
        {
            LoadModelTime = 0;
            NeedLocalCopy = true;
            NeedsSynchToCentral = true;
            NeedsSave = false;
            ParentId= null;
            Worksets = "";
        }

        public OpenModelOption(OpeningOptions opt, int? parentId, string worksets)
        {
            _options = opt;
            LoadModelTime = 0;
            NeedLocalCopy = true;
            NeedsSynchToCentral = true;
            NeedsSave = false;
            ParentId = parentId;
            // A null or empty selection leaves the workset names already in the passed options
            // untouched.
            if (!String.IsNullOrEmpty(worksets))
            {
                Worksets = worksets;
            }
        }

        public bool ChangesTheModel { get { return _options.ChangesTheModel; } }
        public bool Standalone { get { return _options.Standalone; } }
        public bool DetachModel
        {
            get { return _options.DetachModel; }
            set
            {
                _options.DetachModel = value;
            }
        }

        public bool DetachDiscardWorksets
        {
            get { return _options.DetachDiscardWorksets; }
            set
            {
                _options.DetachDiscardWorksets = value;
            }
        }
        public bool ActivateView
        {
            get { return _options.ActivateView; }
            set
            {
                _options.ActivateView = value;
            }
        }

        public bool Audit
        {
            get
            {
                return _options.Audit;
            }
            set
            {
                _options.Audit = value;
            }
        }

        public Boolean NeedLocalCopy { get; set; }
        public Boolean NeedsSynchToCentral { get; set; }
        public Boolean NeedsSave { get; set; }
        public int? ParentId { get; private set; }
        public string Worksets {
            get { return _options.WorksetSubsetNames; }
            set
            {
                 _options.WorksetSubsetNames = value;
            }
        }

        /// <summary>
        /// Each option in use is checked in turn. One that changes the model, or has a different
        /// workset selection, blocks this task unless both share a non-null parent. A standalone
        /// one always blocks. A task that itself changes the model also needs a parent shared by
        /// every option in use. Example: a non-standalone option in use has parent 7 and changes
        /// the model; this task, with parent 7 and the same worksets, passes, but with parent 8 it
        /// is deferred.
        /// </summary>
        public bool CanOpenThisDocument(List<OpenModelOption> currentOpenedModels, Action<string> log)
        {
            if (currentOpenedModels == null)
            {
                throw new ApplicationException("Invalid opened modelsl list parameter for test for compatibility!");
            }
            foreach (OpenModelOption mo in currentOpenedModels)
            {
                if (mo.ChangesTheModel && !isSameParent(mo))
                {
                     log("A current task is running in Changes the Model Open mode, so we must defer for now.");
                    return false;
                }

                if (mo.Standalone)
                {
                    log("A current task is running in Standalone Open mode, so we must defer for now.");
                    return false;
                }

                if (!MatchesWorkset(mo) && !isSameParent(mo) )
                {
                    log("A current task Workset doesn't match the Workset needed to claim this task, so we must defer for now.");
                    return false;
                }
            }

            if (ChangesTheModel)
            {
                if (ParentId == null)
                {
                    log("This task needs to Change the Model but other tasks are using the model, so we must defer for now");
                    return false;
                }
                else
                {
                    if (!areAllInMyTaskSequence( currentOpenedModels))
                    {

                        log("This task needs to Change the Model but other tasks are using the model, so we must defer for now");
                        return false;
                    }
                }
            }
            return true;
        }

        private bool areAllInMyTaskSequence(List<OpenModelOption> currentOpenedModels)
        {
            return !currentOpenedModels.Any(x => x.ParentId != ParentId);
        }

        /// <summary>
        /// Two tasks share a parent only when both ids are non-null and equal; two null ids do not
        /// count.
        /// </summary>
        private bool isSameParent(OpenModelOption mo)
        {
            if (ParentId != null)
            {
                if (mo.ParentId != null)
                {
                    if (ParentId == mo.ParentId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool CompareWorksets(List<String> ws1, List<String> ws2)
        {
            if (ws1.Count != ws2.Count)
            {
                return false;
            }
            for (int i = 0; i < ws1.Count; i++)
            {
                if (!ws2.Contains(ws1[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Plain ordinal string equality, so "A|B" and "B|A", or "a" and "A", count as different
        /// selections.
        /// </summary>
        private bool MatchesWorkset(OpenModelOption mo)
        {
            return Worksets == mo.Worksets;
        }

        internal void CopyWorksets(OpenModelOption mo)
        {

            _options.WorksetSubsetNames = mo._options.WorksetSubsetNames;
        }

        internal bool OpenDirectly(bool openDirectlyRevitServer,
            string fileFrom)
        {
            if (!openDirectlyRevitServer)
            {
                return false;
            }

            if (!DetachModel)
            {
                return false;
            }
            if (!fileFrom.ToUpper().StartsWith("RSN:"))
            {
                return false;
            }

            return true;
        }
    }

    static class PluginUtilities
    {
        internal delegate void LogFunction(string msg);

        /// <summary>
        /// The PlugIn is seeded with the processor assembly's version and the host before the
        /// processor fills it in.
        /// </summary>
        internal static IList<PlugIn> GetPluginsFromTaskProc(ITaskProcessor tp,
            IList<string> disabledPlugins,
            string host, LogFunction log)
        {
            
            PlugIn pi = new PlugIn(tp.GetType().Assembly.GetName().Version.ToString(), host);

            try
            {
                

                // A multi-type processor returns its own list, which may be empty; other
                // processors fill the seeded PlugIn and yield a one-item list.
                if (typeof(IMultiTaskProcessor).IsAssignableFrom(tp.GetType()))
                {
                    IList<PlugIn> plugins = (tp as IMultiTaskProcessor).GetMultiplePlugInOptions(pi);
                    if (plugins.Count == 0)
                    {
                        log("Task Type: " + tp.GetType().Name + ": No plugins defined.");
                    }

                    return plugins;
                }

                tp.GetPlugInOptions(pi);
                return new PlugIn[]
                {
                    pi
                };
            }
            catch (Exception ex)
            {
                // Any failure is logged with its stack trace and answered with an empty array, so
                // the caller sees no plug-ins instead of an exception.
                log("Exception while getting plugins from TaskProcessor class: " + tp.GetType().Name);
                log("Exception: " + ex.GetType().Name + ": " + ex.Message + ": " + ex.StackTrace);
                return new PlugIn[0];
            }
        }

        internal static void PopulatePluginForTask(ITaskProcessor tp,
            PlugIn toFill,
            Telsavia.PluginAPI.Task t)
        {
            // Multi-type processors fill the plug-in for the task's type name. Other processors
            // fill their single plug-in, and user-specific resources are cleared when the task's
            // Print Collation value, upper-cased, equals REVIT PDF EXPORT.
            if (typeof(IMultiTaskProcessor).IsAssignableFrom(tp.GetType()))
            {
                (tp as IMultiTaskProcessor).GetPluginByType(toFill, t.TypeName);

            }
            else
            {
                tp.GetPlugInOptions(toFill);
                if (getIsRevitIntegrated(t))
                {
                    toFill.ClearUserSpecificResources();
                }
            }
        }

        private static bool getIsRevitIntegrated(Telsavia.PluginAPI.Task t)
        {
            return t.GetParameterValue("Print Collation",
                "CLARITY").ToUpper()
                ==
                "REVIT PDF EXPORT" ;
        }
    }

    [Serializable]
    public class ModelLoadException : ClarityExceptions
    {
        /// <summary>
        /// Both constructors pass the message, error code and target error type to the base
        /// exception; the second also keeps the inner exception.
        /// </summary>
        public ModelLoadException(String message, ClarityErrorCode? errorCode, Telsavia.PluginAPI.Task.TargetErrorType? errorType = null) : base(message, errorCode, errorType)
        { }

        public ModelLoadException(String message, 
            ClarityErrorCode? errorCode, 
            Telsavia.PluginAPI.Task.TargetErrorType? errorType, 
            Exception inner) : base(message, errorCode, errorType, inner)
        { }
    }
}
