// Stand-in for the Model Checker add-in of the BIM modeller: the add-in itself, whose checks run through its API
// (MCRevitAPI, which it brings along).
using Autodesk.Revit.UI;

namespace ADSK.AIT.ModelChecker.App
{
    public class ModelCheckerApp : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application) => Result.Succeeded;

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
    }
}
