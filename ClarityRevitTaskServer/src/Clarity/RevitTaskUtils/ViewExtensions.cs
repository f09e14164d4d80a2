using Autodesk.Revit.DB;

namespace Clarity.RevitTaskUtils
{
    public static class ViewExtensions
    {
        /// <summary>
        /// The name of a view of the document, as the view list shows it.
        /// </summary>
        public static string ViewName(this View view, Document doc)
        {
            return view.Name;
        }
    }
}
