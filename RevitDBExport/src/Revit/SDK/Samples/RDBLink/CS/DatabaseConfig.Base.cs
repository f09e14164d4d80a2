using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// The settings of the database in use (set by Initialize): the characters that are invalid in
    /// names, reserved words with their replacements, and the column type of each DataType. Also
    /// maps a parameter's spec to the DataType of its column.
    /// </summary>
    public abstract class DatabaseConfig
    {
        private static DatabaseConfig _instance;

        protected char[] m_invalidCharacters = new char[0];
        protected Dictionary<string, string> m_keyWordsMap = new Dictionary<string, string>();
        protected Dictionary<DataType, string> m_dataTypeMap = new Dictionary<DataType, string>();

        public static void Initialize(DatabaseType databaseType)
        {
            _instance = databaseType == DatabaseType.Access ? (DatabaseConfig)new AccessDatabaseConfig() : new SqlServerDatabaseConfig();
        }

        public static DatabaseConfig Instance()
        {
            return _instance;
        }

        /// <summary>
        /// The database's column type for a DataType, e.g. "nvarchar(255)" for TEXT on SQL Server.
        /// </summary>
        public string GetDataType(DataType dataType)
        {
            return m_dataTypeMap[dataType];
        }

        /// <summary>
        /// The DataType of a column holding values of the given spec: numbers with units are DOUBLE,
        /// integers INTEGER, yes/no BOOLEAN, multiline text MEMO and everything else TEXT.
        /// </summary>
        public static DataType GetDataType(ForgeTypeId spec)
        {
            if (spec == null || spec == SpecTypeId.String.Text || spec == SpecTypeId.String.Url)
            {
                return DataType.TEXT;
            }
            if (spec == SpecTypeId.String.MultilineText)
            {
                return DataType.MEMO;
            }
            if (spec == SpecTypeId.Boolean.YesNo)
            {
                return DataType.BOOLEAN;
            }
            if (spec == SpecTypeId.Int.Integer)
            {
                return DataType.INTEGER;
            }
            return UnitUtils.IsMeasurableSpec(spec) || spec == SpecTypeId.Number ? DataType.DOUBLE : DataType.TEXT;
        }

        /// <summary>
        /// The DataType of a column holding the given parameter's values, from its spec.
        /// </summary>
        public static DataType GetDataType(Parameter parameter)
        {
            return GetDataType(parameter.Definition.GetDataType());
        }
    }
}
