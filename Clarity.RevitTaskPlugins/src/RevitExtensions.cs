/*
 * Extension methods that copy the views of a Revit ViewSet into generic lists, either as their
 * element ids or as the View objects themselves.
 */
namespace Telsavia.RevitTaskPlugins
{
    internal static class RevitExtensions
    {
        /// <summary>
        /// Result order follows the ViewSet enumeration; an empty set gives an empty list, never
        /// null.
        /// </summary>
        internal static System.Collections.Generic.ICollection<Autodesk.Revit.DB.ElementId> ToElementIds(this Autodesk.Revit.DB.ViewSet vs)
        {
            var ret = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();
            foreach (Autodesk.Revit.DB.View v in vs)
            {
                ret.Add(v.Id);
            }
            return ret;
        }

        internal static System.Collections.Generic.IList<Autodesk.Revit.DB.View> ToList(this Autodesk.Revit.DB.ViewSet vs)
        {
            var ret = new System.Collections.Generic.List<Autodesk.Revit.DB.View>();
            foreach (Autodesk.Revit.DB.View v in vs)
            {
                ret.Add(v);
            }
            return ret;
        }
    }
}
