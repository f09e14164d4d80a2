/*
 * Holds one exported database table for syncing changes back to Revit: its internal id, database
 * name and filled DataTable, plus a list of ErrorRow entries. Two flags record whether the table
 * changed since export and whether it has no importable parameters. The constructor only stores
 * what it is given and starts an empty row list; both flags start false and are set by callers.
 */
using System.Collections.Generic;
using System.Data;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// Support class for Import, managing the export back to Revit if you change any 
    /// exported data in the database. 
    /// </summary>
    public class ErrorTable
    {
        #region Attributes

        string m_tableName;

        DataTable m_dataTable;

        bool m_hasChange;

        bool m_notSupportImporting;

        string m_tableId;

        /// <summary>
        /// Created empty by the constructor and never replaced, so Rows is never null; callers add
        /// ErrorRow entries to it.
        /// </summary>
        List<ErrorRow> m_rows;

        #endregion Attributes

        #region Properties

        /// <summary>
        /// Get the rows
        /// </summary>
        public List<ErrorRow> Rows
        {
            get
            {
                return m_rows;
            }
        }
         /// <summary>
        /// Get or set whether the exported table if change since last exported.
        /// </summary>
        public bool HasChange
        {
            get { return m_hasChange; }
            set { m_hasChange = value; }
        }
        /// <summary>
        /// Get or set whether the exported table doesn't support importing, because of no importable parameter in it.
        /// </summary>
        public bool NotSupportImporting
        {
            get { return m_notSupportImporting; }
            set { m_notSupportImporting = value; }
        }
        /// <summary>
        /// Get the exported table
        /// </summary>
        public DataTable DataTable
        {
            get{ return m_dataTable; }
        }
        /// <summary>
        /// Get the exported table name
        /// </summary>
        public string TableName
        {
            get{ return m_tableName; }
        }
        /// <summary>
        /// Get the exported table id 
        /// </summary>
        public string TableId
        {
            get{ return m_tableId; }
        }

        #endregion  Properties

        #region Methods
        /// <summary>
        /// 
        /// Creates a "Distributable" Database Table Container, used for syncing back to Revit after making changes in the DB
        /// 
        /// </summary>
        /// <param name="tableId">The internal table short-name</param>
        /// <param name="tableName">The database table name</param>
        /// <param name="dataTable">An already-filled datatable of the info to export.</param>
        public ErrorTable(string tableId, string tableName, DataTable dataTable)
        {
            m_rows = new List<ErrorRow>();
            m_tableName = tableName;
            m_tableId = tableId;
            // The DataTable is kept by reference, not copied, so changes made through DataTable
            // reach the caller's table.
            m_dataTable = dataTable;
        }
        #endregion Methods
    }
}
