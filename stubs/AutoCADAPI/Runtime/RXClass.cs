// Stand-in for an object's runtime class in the CAD drawing program (Autodesk.AutoCAD.Runtime.RXClass).
namespace Autodesk.AutoCAD.Runtime
{
    public class RXClass
    {
        internal RXClass(string dxfName)
        {
            DxfName = dxfName;
        }

        public string DxfName { get; }
    }
}
