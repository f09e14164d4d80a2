// Stand-in for the BIM modeller's API: the progress of a long operation (opening, saving a model).
using System;

namespace Autodesk.Revit.DB.Events
{
    public enum ProgressStage { Started, PositionChanged, RangeChanged, Finished, CaptionChanged, Unchanged }

    public partial class ProgressChangedEventArgs : EventArgs
    {
        public ProgressStage Stage { get; }
        public string Caption { get; }
        public int Position { get; }
        public int LowerRange { get; }
        public int UpperRange { get; }
    }
}
