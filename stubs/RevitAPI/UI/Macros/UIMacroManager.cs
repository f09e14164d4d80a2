// Stand-in for the BIM modeller's API: the UI's access to the application macros of the session, kept in
// <program data>\Autodesk\Revit\Macros\<version>\Revit\AppHookup, and the base class of their ThisApplication.
using System;
using System.IO;
using Autodesk.Revit.DB.Macros;

namespace Autodesk.Revit.UI.Macros
{
    public partial class UIMacroManager
    {
        private UIMacroManager(MacroManager manager) { MacroManager = manager; }

        public MacroManager MacroManager { get; }

        public static UIMacroManager GetMacroManager(UIApplication uiApplication)
        {
            return new UIMacroManager(new MacroManager(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Macros", uiApplication.Application.VersionNumber, "Revit", "AppHookup"), uiApplication.Application));
        }
    }

    // The base class of an application macro module's ThisApplication: the session's UI, which the macro reads
    // (ActiveUIDocument.Document); the macro manager hands it the session when it runs a macro.
    public partial class ApplicationEntryPoint : UIApplication
    {
        protected ApplicationEntryPoint() : base(null) { }
    }
}
