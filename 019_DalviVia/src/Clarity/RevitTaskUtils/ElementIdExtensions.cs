using Autodesk.Revit.DB;

namespace Clarity.RevitTaskUtils
{
    public static class ElementIdExtensions
    {
        /// <summary>
        /// The id as a number, e.g. for logs and for ids kept outside the model.
        /// </summary>
        public static long AsLong(this ElementId id)
        {
            return id.Value;
        }
    }
}
