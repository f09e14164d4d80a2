/*
 * Extension methods for Revit API objects: one reads the format string saved in a file's basic
 * info, and one looks up a view's name through its document.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Telsavia.RevitTaskPlugins
{
    public static class BasicFileInfoExtension
    {
        public static string SavedInVersion(this BasicFileInfo bfi)
        {
            return ((BasicFileInfo)bfi).Format;
        }
    }

    public static class ViewExtension
    {
        public static string ViewName(this View v, Document d)
        {
            // Returns an empty string when the document has no element for the view's id.
            Element e = d.GetElement(v.Id);
            if (e != null)
            {
                return e.Name;
            }
            return "";
        }
    }
}
