/*
 * Pairs a column name, fixed at construction, with an UpdateResult that can be changed later,
 * forming one cell of an ErrorRow.
 */
namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// A cell of an error row, with the result of its update.
    /// </summary>
    public class ErrorCell
    {

        #region Attributes

        string m_columnName;

        UpdateResult m_state;

        #endregion Attributes

        #region Properties

        /// <summary>
        /// Get the column name
        /// </summary>
        public string ColumnName
        {
            get
            {
                return m_columnName;
            }
        }
        /// <summary>
        /// Get or set the update result
        /// </summary>
        public UpdateResult State
        {
            get { return m_state; }
            set { m_state = value; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Construct a new ErrorCell
        /// </summary>
        public ErrorCell(string columnName, UpdateResult state)
        {
            m_columnName = columnName;
            // Both values come only from here, and afterwards only State can be changed.
            m_state = state;
        }
        #endregion Methods


    }
}
