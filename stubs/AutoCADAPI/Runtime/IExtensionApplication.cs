// Stand-in for the CAD drawing program's add-in entry (Autodesk.AutoCAD.Runtime.IExtensionApplication).
namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
