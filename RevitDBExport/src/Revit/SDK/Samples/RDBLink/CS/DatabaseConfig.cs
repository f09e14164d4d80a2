/*
 * Fills the per-database settings held by the DatabaseConfig base: the characters that are invalid
 * in names, reserved words with their replacements, and the column type text for each DataType.
 * The SQL Server configuration maps every DataType, while the Access configuration maps only
 * three.
 */
namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// Class of SqlServer database config, implement DatabaseConfig abstract class
    /// </summary>
    internal class SqlServerDatabaseConfig : DatabaseConfig
    {
        /// <summary>
        /// Constructor
        /// </summary>
        internal SqlServerDatabaseConfig()
        {
            // Four characters are listed as invalid, and the word Columns is paired with the
            // replacement Columns1.
            m_invalidCharacters = new char[] { '-',  '/', ' ', '\'' };
            m_keyWordsMap.Add("Columns", "Columns1");

            // Text and element values share nvarchar(255), and only MEMO gets nvarchar(MAX) for
            // longer text.
            m_dataTypeMap.Add(DataType.DOUBLE, "float");
            m_dataTypeMap.Add(DataType.TEXT, "nvarchar(255)");
            m_dataTypeMap.Add(DataType.INTEGER, "int");
            m_dataTypeMap.Add(DataType.ELEMENT, "nvarchar(255)");
            m_dataTypeMap.Add(DataType.MEMO, "nvarchar(MAX)");
            m_dataTypeMap.Add(DataType.BOOLEAN, "bit");
            m_dataTypeMap.Add(DataType.DATETIME, "datetime");
            m_dataTypeMap.Add(DataType.BIGINTEGER, "bigint");
            m_dataTypeMap.Add(DataType.ELEMENTID, "bigint"); // Store as a value (not Revit.ElementId.IntegerValue) for now
        }
    }

    /// <summary>
    /// Class of Access database config, implement DatabaseConfig abstract class
    /// </summary>
    internal class AccessDatabaseConfig : DatabaseConfig
    {
        /// <summary>
        /// Constructor
        /// </summary>
        internal AccessDatabaseConfig()
        {
            // Access has a single invalid character and no keyword replacements, and DataType
            // values such as BOOLEAN or MEMO have no entry in this map.
            m_invalidCharacters = new char[] { ' ' };
            m_dataTypeMap.Add(DataType.DOUBLE, "double");
            m_dataTypeMap.Add(DataType.TEXT, "varchar");
            m_dataTypeMap.Add(DataType.INTEGER, "int");
        }
    }
}
