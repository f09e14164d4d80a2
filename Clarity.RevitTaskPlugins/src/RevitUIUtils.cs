/*
 * Finds the assembly of a loaded Revit external application whose type name contains a given text,
 * writing a journal comment when none matches.
 */
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

namespace Telsavia.RevitTaskPlugins
{
    internal class RevitUIUtils
    {

        public static Assembly LookupAddinAsmByName(Autodesk.Revit.ApplicationServices.Application application, string name)
        {
            foreach (var o in (new Autodesk.Revit.UI.UIApplication(application)).LoadedApplications)
            {
                if (o is IExternalApplication)
                {
                    // Case-insensitive substring test on the full type name; the first matching
                    // application in load order wins.
                    if (o.GetType().FullName.ToUpper().Contains(name.ToUpper()))
                    {
                        return o.GetType().Assembly;
                    }
                }
            }
            application.WriteJournalComment("Did not find LoadedApplication named: " + name, false);
            return null;
        }
    }
}
