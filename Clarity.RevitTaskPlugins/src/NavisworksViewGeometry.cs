using System.Linq;
using Autodesk.Revit.DB;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// What a Navisworks export of a single view needs to know about the view.
    /// </summary>
    internal static class NavisworksViewGeometry
    {
        /// <summary>
        /// True when the view shows no model element (nothing of a category), so that its export would be empty.
        /// </summary>
        internal static bool viewHasNoSuitableGeometry(View view)
        {
            return !new FilteredElementCollector(view.Document, view.Id).WhereElementIsNotElementType().Any(e => e.Category != null);
        }
    }
}
