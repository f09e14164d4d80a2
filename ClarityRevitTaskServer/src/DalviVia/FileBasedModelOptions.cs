/*
 * Turns a requested model-open option into file-handling flags for opening a local or remote file.
 * The flags depend on whether the file is workshared, whether the open changes the model, and two
 * copy preferences. The result says whether a local copy is needed, whether to save or synchronize
 * with central afterwards, and whether to activate a view.
 */
using Clarity.DistributedTasks;
using System;

namespace DalviVia
{
    internal static class FileBasedModelOptions
    {
        /// <summary>
        ///  Update The Model Options for File Based Model Opening
        ///  options for local or remote file...
        /// </summary>
        /// <param name="t"></param>
        /// <param name="modelOpened"></param>
        /// <param name="bfi"></param>
        /// <param name="preferCopyNonWorkshared"></param>
        /// <param name="preferWorksharedDetachedCopyLocal"></param>
        /// <returns></returns>
        internal static OpenModelOption UpdateForFileBased(Task t, OpenModelOption modelOpened, Autodesk.Revit.DB.BasicFileInfo bfi, bool preferCopyNonWorkshared, bool preferWorksharedDetachedCopyLocal)
        {
            // A null option is rejected before any flag is computed.
            if (modelOpened == null) throw new System.ApplicationException("NO option model options passed in to converter!");
            OpenModelOption ret = modelOpened;

            // Defaults: use a local copy, no save, no synchronization.
            bool isLocalCopy = true;
            bool doesNeedSave = false;
            bool needsSynchToCentral = false;
            bool shouldDetach = true;
            var shouldActivateView = true;

            // Tasks of type UPDATEREVITFILEFROMDISK, in any letter case, never activate a view.
            if (t.TypeName.ToUpper() == "UPDATEREVITFILEFROMDISK")
                shouldActivateView = false;

            // Only an attached, model-changing open with known file info changes these flags. For
            // example, a non-workshared file with preferCopyNonWorkshared false gives
            // NeedLocalCopy false and NeedsSave true.
            if (modelOpened.ChangesTheModel && !modelOpened.DetachModel && bfi != null)
            {
                if (bfi.IsWorkshared == true)
                {
                    needsSynchToCentral = true;
                    isLocalCopy = true;
                }
                else
                {
                    if (preferCopyNonWorkshared == true)
                        isLocalCopy = true;
                    else
                        isLocalCopy = false;
                    doesNeedSave = true;
                }
            }

            // A detached open of a workshared file takes its copy choice from
            // preferWorksharedDetachedCopyLocal.
            if (bfi?.IsWorkshared == true && modelOpened.DetachModel == true)
            {
                isLocalCopy = preferWorksharedDetachedCopyLocal;
            }

            ret.NeedLocalCopy = isLocalCopy;
            ret.NeedsSynchToCentral = needsSynchToCentral;
            ret.NeedsSave = doesNeedSave;
            // shouldDetach stays true, so DetachModel keeps the incoming value, and ActivateView
            // turns false only for the disk-update task type.
            ret.DetachModel = (!shouldDetach) ? shouldDetach : modelOpened.DetachModel;
            ret.ActivateView = (!shouldActivateView) ? shouldActivateView : modelOpened.ActivateView;

            return ret;
        }
    } //end of class


} //end of outer namespace
