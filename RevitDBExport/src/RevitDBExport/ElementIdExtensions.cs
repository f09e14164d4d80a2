/*
 * Extension helpers that read an ElementId's 64-bit Value as a long, as a sign test, as a built-in
 * category comparison or as a 32-bit integer.
 */
using Autodesk.Revit.DB;
using System;

namespace RevitDBExport
{
    internal static class ElementIdExtensions
    {
        internal static long ToLong(this ElementId elementId)
        {
            return elementId.Value;
        }
        internal static Boolean IsPositive(this ElementId elementId)
        {
            return elementId.Value > 0;
        }
        internal static Boolean IsNegative(this ElementId elementId)
        {
            return elementId.Value < 0;
        }
        /// <summary>
        /// Built-in categories use negative ids, so this cast gives a meaningful BuiltInCategory
        /// only for those ids. IsBuiltInCategory compares the raw value directly.
        /// </summary>
        internal static BuiltInCategory ToBuiltInCategory(this ElementId elementId)
        {
            return (BuiltInCategory)elementId.Value;
        }
        internal static Boolean IsBuiltInCategory(this ElementId elementId, BuiltInCategory bic)
        {
            return (elementId.Value == (long)bic);
        }
        internal static Int32 ToInt32(this ElementId elementId)
        {
            return (Int32)elementId.Value;
        }
    }
}
