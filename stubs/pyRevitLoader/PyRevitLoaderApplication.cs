// Stand-in for pyRevit's loader as the modeller's add-in: the modeller loads it from its engine folder
// (<pyRevit>/bin/engines/<engine>/, IronPython beside it), which the task server finds among the loaded add-ins.
using Autodesk.Revit.UI;

namespace PyRevitLoader
{
    public class PyRevitLoaderApplication : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application) => Result.Succeeded;

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
    }
}
