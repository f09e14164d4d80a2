// Stand-in for the BIM modeller's API: the session's progress events. The stand-in's operations are
// immediate and raise none.
using System;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
    }
}
