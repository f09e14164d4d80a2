/*
 * Rewrites model open options so that no local copy is requested and central synchronisation is
 * set only for opens that change an attached model.
 */
#region

using System;
using Clarity.DistributedTasks;

#endregion

namespace DalviVia
{
	internal static class BIM360ModelOptions
	{
		#region Internal Methods

		internal static OpenModelOption ConvertToBIM360LiveModelOpenOptions(Task t, OpenModelOption modelOpened)
		{
			//if COW model, never need local copy!
			if (modelOpened == null)
				throw new ApplicationException("NO option model options passed in to converter!");

			var newModelOpen = modelOpened;
			var needsSynchToCentral = false;
			var detachModel = false;
			var activateView = true;

			if (t.TypeName.ToUpper() == "UPDATEREVITFILEFROMDISK")
				activateView = false;

			// Example: ChangesTheModel true with DetachModel false sets NeedsSynchToCentral true,
			// while a detached open never synchronises.
			if (modelOpened.ChangesTheModel && modelOpened.DetachModel == false)
				needsSynchToCentral = true;

			newModelOpen.NeedLocalCopy = false;
			newModelOpen.NeedsSynchToCentral = needsSynchToCentral;
			newModelOpen.DetachModel = detachModel ? detachModel : modelOpened.DetachModel;
			// activateView is true unless the task type is UPDATEREVITFILEFROMDISK. That task type
			// keeps the incoming ActivateView value, while all others get true. DetachModel always
			// keeps its incoming value.
			newModelOpen.ActivateView = activateView ? activateView : modelOpened.ActivateView;

			return newModelOpen;
		}

		#endregion
	}
}
