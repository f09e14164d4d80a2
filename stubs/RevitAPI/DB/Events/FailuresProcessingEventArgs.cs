// Stand-in for the BIM modeller's API: raised when failures were posted, before the modeller decides on them.
using System;

namespace Autodesk.Revit.DB.Events
{
    public partial class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor _accessor;

        internal FailuresProcessingEventArgs(FailuresAccessor accessor) { _accessor = accessor; }

        internal FailureProcessingResult Result { get; private set; } = FailureProcessingResult.Continue;

        public FailuresAccessor GetFailuresAccessor() => _accessor;

        public void SetProcessingResult(FailureProcessingResult result) { Result = result; }
    }
}
