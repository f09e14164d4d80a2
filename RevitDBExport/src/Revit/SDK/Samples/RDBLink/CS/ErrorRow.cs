/*
 * Wraps one DataRow of an exported table with a list of ErrorCell results for its columns, a
 * change flag and a settable DataRowState.
 */
using System.Collections.Generic;
using System.Data;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// Support class for Import, managing the export back to Revit if you change any 
    /// exported data in the database. 
    /// </summary>
    public class ErrorRow
    {
        #region Attributes

        DataRow m_dataRow;

        List<ErrorCell> m_cells;

        bool m_hasChange;

        DataRowState m_state;

        #endregion Attributes

        #region Properties

        /// <summary>
        /// Get or set the row state
        /// </summary>
        public DataRowState State
        {
            get { return m_state; }
            set { m_state = value; }
        }
        /// <summary>
        /// Get or set whether the updated row has change since last updated
        /// </summary>
        public bool HasChange
        {
            get { return m_hasChange; }
            set { m_hasChange = value; }
        }
        /// <summary>
        /// Get the exported data row
        /// </summary>
        public DataRow DataRow
        {
            get{ return m_dataRow; }
        }
        /// <summary>
        /// Get the cells
        /// </summary>
        public List<ErrorCell> Cells
        {
            get{ return m_cells; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Construct a new error row.
        /// </summary>
        /// <param name="dataRow"></param>
        public ErrorRow(DataRow dataRow)
        {
            // The row is kept by reference and the cell list starts empty; State and HasChange
            // keep their default values until a caller sets them.
            m_dataRow = dataRow;
            m_cells = new List<ErrorCell>();
        }
        #endregion Methods
    }
}
