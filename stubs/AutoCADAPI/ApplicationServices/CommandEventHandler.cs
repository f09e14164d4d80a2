// Stand-in for the CAD drawing program's command event delegate (Autodesk.AutoCAD.ApplicationServices.CommandEventHandler).
namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
}
