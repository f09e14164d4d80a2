// Stand-in for the CAD drawing program's command event data (Autodesk.AutoCAD.ApplicationServices.CommandEventArgs).
using System;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class CommandEventArgs : EventArgs
    {
    }
}
