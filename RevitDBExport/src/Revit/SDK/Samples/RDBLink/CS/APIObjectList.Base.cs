using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Autodesk.Revit.DB;
using Clarity.SysUtils;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// Exports one table: Export fills the DataTable it is given from the active document,
    /// CollectGarbageRows names the rows of the active document that no longer have an object, and
    /// FindCorrespondingRow finds the row of an object by the table's primary keys. The active
    /// document, its title and path are shared by all lists; a document's id is the legacy hash of
    /// its title.
    /// </summary>
    public abstract class APIObjectList
    {
        public static Document ActiveDocument { get; set; }

        public static string ActiveDocumentTitle { get; set; }

        public static string ActiveDocumentPath { get; set; }

        /// <summary>
        /// The element being exported, for error reports.
        /// </summary>
        public static Element ActiveElement { get; set; }

        public static int ActiveDocumentId => (ActiveDocumentTitle ?? string.Empty).GetLegacyHashCode();

        public static string ActiveDocumentIdString => ActiveDocumentId.ToString();

        /// <summary>
        /// The database name of a table or column resource id.
        /// </summary>
        public static string ColumnRes(string id)
        {
            return RDBResource.GetString(id);
        }

        public TableInfo TableInfo { get; set; }

        public DataTable DataTable { get; set; }

        public abstract void Export(DataTable dataTable);

        public abstract List<DataRow> CollectGarbageRows();

        public abstract object FindCorrespondingObject(DataRow dataRow);

        protected abstract object[] GetPrimaryKeyValues(object apiObject, TableInfo table);

        /// <summary>
        /// The row whose primary key columns hold the object's key values, or null.
        /// </summary>
        public virtual DataRow FindCorrespondingRow(object apiObject)
        {
            if (DataTable == null || TableInfo == null || TableInfo.PrimaryKeys.Count == 0)
            {
                return null;
            }
            object[] keys = GetPrimaryKeyValues(apiObject, TableInfo);
            if (keys == null)
            {
                return null;
            }
            return DataTable.Rows.Cast<DataRow>().FirstOrDefault(row => row.RowState != DataRowState.Deleted && KeysMatch(row, keys));
        }

        protected bool KeysMatch(DataRow row, object[] keys)
        {
            for (int i = 0; i < TableInfo.PrimaryKeys.Count && i < keys.Length; i++)
            {
                if (!string.Equals(Convert.ToString(row[TableInfo.PrimaryKeys.ColumnName(i)]), Convert.ToString(keys[i])))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
