using System;
using Autodesk.Revit.DB;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// Looks up the database names of tables and columns from their resource ids (TabN_..., ColN_...)
    /// in the RevitDBExport resources, and builds the table id of a category.
    /// </summary>
    public static class RDBResource
    {
        public static string GetString(string id)
        {
            return global::RevitDBExport.RevitDBExport.ResourceManager.GetString(id, global::RevitDBExport.RevitDBExport.Culture);
        }

        public static string GetTableName(string tableId)
        {
            return GetString(tableId);
        }

        public static string GetColumnName(string columnId)
        {
            return GetString(columnId);
        }

        public static string GetColumnName(BuiltInParameter parameterId)
        {
            return GetString("ColN_BP_" + Enum.GetName(typeof(BuiltInParameter), parameterId));
        }

        /// <summary>
        /// The table id of a category's types (isSymbol) or instances, e.g. TabN_OST_Walls_SYMBOL.
        /// </summary>
        public static string GetTableKey(Category category, bool isSymbol)
        {
            return "TabN_" + ((BuiltInCategory)category.Id.Value).ToString() + (isSymbol ? "_SYMBOL" : "_INSTANCE");
        }
    }
}
