namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// The kind of value a column holds; DatabaseConfig maps each to the database's column type.
    /// </summary>
    public enum DataType
    {
        TEXT,
        MEMO,
        INTEGER,
        BIGINTEGER,
        DOUBLE,
        BOOLEAN,
        DATETIME,
        ELEMENT,
        ELEMENTID
    }
}
