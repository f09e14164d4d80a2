// Stand-in for the BIM modeller's API: task dialogs. Showing one first raises the dialog event, where an
// add-in may answer it; otherwise the stand-in writes it to the console and closes it.
using System;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    // The button a dialog was closed with.
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Yes = 6, No = 7, Close = 8 }

    public partial class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        public string Title { get; }

        public string MainInstruction { get; set; }

        public string MainContent { get; set; }

        public TaskDialogResult Show()
        {
            var args = new TaskDialogShowingEventArgs("TaskDialog_" + Title.Replace(' ', '_'), MainInstruction + Environment.NewLine + MainContent);
            UIControlledApplication.Session?.RaiseDialogBoxShowing(args);
            if (args.OverriddenResult.HasValue)
            {
                return (TaskDialogResult)args.OverriddenResult.Value;
            }
            Console.WriteLine("[" + Title + "] " + MainInstruction);
            Console.WriteLine("[" + Title + "] " + MainContent);
            return TaskDialogResult.Close;
        }
    }
}
