// Stand-in for the BIM modeller's API: the session's product name and build (the stand-in assembly's version).
namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string VersionName => "Autodesk Revit " + VersionNumber;

        public string VersionBuild => typeof(Application).Assembly.GetName().Version.ToString();
    }
}
