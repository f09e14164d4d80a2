// Stand-in for the BIM modeller's API: raised each time the modeller is idle.
using System;

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs
    {
        internal IdlingEventArgs() { }
    }
}
