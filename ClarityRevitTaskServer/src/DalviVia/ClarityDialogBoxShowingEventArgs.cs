/*
 * Wraps a Revit dialog-showing event, keeping the original arguments and copying its dialog id
 * string at construction.
 */
using Autodesk.Revit.UI.Events;

namespace DalviVia {
    class ClarityDialogBoxShowingEventArgs {
        DialogBoxShowingEventArgs _args;

		public ClarityDialogBoxShowingEventArgs(DialogBoxShowingEventArgs argsIn)
        {
			_args = argsIn;
			this.DialogId = argsIn.DialogId;
        }

		public string DialogId { get; internal set; }
	}
}
