namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// A foreign key of a table: its column (or comma-separated columns) and the table and column
    /// it references. The referenced table's database name is looked up from its id.
    /// </summary>
    public class ForeignKey
    {
        public ForeignKey(string columnName, string refTableId, string refColumnName)
        {
            ColumnName = columnName;
            RefTableId = refTableId;
            RefColumnName = refColumnName;
        }

        public string ColumnName { get; }

        public string RefTableId { get; }

        public string RefColumnName { get; }

        public string RefTableName => RDBResource.GetTableName(RefTableId);

        public bool IsMultiple => ColumnName.Contains(",");
    }
}
