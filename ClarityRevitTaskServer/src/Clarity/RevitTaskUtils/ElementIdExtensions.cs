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

        /// <summary>
        /// The built-in category a category id stands for.
        /// </summary>
        public static BuiltInCategory AsBuiltInCategory(this ElementId id)
        {
            return (BuiltInCategory)id.Value;
        }
    }
}
