// Stand-in for the BIM modeller's API: raised once the modeller has started and add-ins may open documents.
using System;

namespace Autodesk.Revit.DB.Events
{
    public partial class ApplicationInitializedEventArgs : EventArgs
    {
        internal ApplicationInitializedEventArgs() { }
    }
}
