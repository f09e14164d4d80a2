/*
 * Wraps one SqlConnection, which the constructor opens. Each method makes a command on that
 * connection, passes table and column names as parameters to information_schema queries, logs the
 * SQL when DebugSQL is on, and disposes the command. The constructor stores itself as the static
 * Instance, so Instance returns the driver built most recently. Terminate closes the connection
 * and clears it; after that CreateCommand throws ArgumentException and the other methods fail on
 * the null connection. ExecuteSQL and ExecuteSQLWithParams catch and log exceptions and report
 * failure through their return value, while the lookup methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Revit.SDK.Samples.RDBLink.CS {
	/// <summary>
	/// Collects generic SQL Access and connection information
	/// </summary>
	public class SQLDriver {
		/// <summary>
		/// This is assigned only after initialize has opened the connection; if opening throws,
		/// Instance keeps its earlier value.
		/// </summary>
		private static SQLDriver _singletonInstance;
		public static SQLDriver Instance {
			get { return _singletonInstance; }
		}

		private string _connStr;
		private SqlConnection _connection;
		/// <summary>
		/// This starts false and can only be set after the constructor runs, so the "Open
		/// Connection" line in initialize is not logged during construction.
		/// </summary>
		private bool _debugSQL = false;

		public bool DebugSQL
		{
			get { return _debugSQL; }
			set { _debugSQL = value; }
		}

		/// <summary>
		/// Main Constructor
		/// </summary>
		/// <param name="connection"></param>
		public SQLDriver(string connection) {
			_connStr = connection;
			initialize();
			_singletonInstance = this;
		}

		/// <summary>
		/// Determines if a given table already exists in the database
		/// </summary>
		/// <param name="tableName">unique identifier used to collect metadata</param>
		/// <returns>true if it exists.</returns>
		public bool TableExist(string tableName) {
			using (IDbCommand lCommand = this._connection.CreateCommand()) {
				// The CASE yields the int 1 or 0, which is why the result of ExecuteScalar can be
				// cast to int directly; table_name is matched in any schema.
				string sqlcmd = "select case when exists((select * from information_schema.tables where table_name = @tableName)) then 1 else 0 end";
				lCommand.CommandText = sqlcmd;
				lCommand.CommandType = CommandType.Text;
				AddParameter(lCommand, "@tableName", tableName);
				if (_debugSQL)
					RevitDBExport.Logger.WriteLine("SQL: " + sqlcmd);
				int lExists = (int)lCommand.ExecuteScalar();
				return (lExists == 1);
			}
		}


		/// <summary>
		/// Determines if a particular column on a given table exists
		/// </summary>
		/// <param name="tableName">the table to be inspected</param>
		/// <param name="colName">the column to be checked for existence</param>
		/// <returns>True if the column exists</returns>
		public bool ColumnExist(string tableName, string colName) {
			using (IDbCommand lCommand = this._connection.CreateCommand()) {
				String sqlcmd = "select case when exists((select * from information_schema.columns where table_name = @tableName and column_name=@colName)) then 1 else 0 end";
				lCommand.CommandText = sqlcmd;
				lCommand.CommandType = CommandType.Text;
				AddParameter(lCommand, "@tableName", tableName);
				AddParameter(lCommand, "@colName", colName);
				if (_debugSQL)
					RevitDBExport.Logger.WriteLine("SQL: " + sqlcmd);
				int lExists = (int)lCommand.ExecuteScalar();
				return (lExists == 1);
			}
		}

		//
		// ColumnExistWithData
		// Queries information_schema.columns to obtain the type of the column and the width
		// used for VarChar and nVarChar columns, and checks that the type is compatible
		// with the exported type.
		// Returns null if the column doesn't exist.
		//
		public DBColInfo ColumnExistWithData(string tableName, string colName, DataType exportType, out String issues) {
			// issues stays null unless an existing column fails the type check below.
			issues = null;
			using (IDbCommand lCommand = this._connection.CreateCommand()) {
				// TOP 1 keeps a single row when the same table name exists in more than one
				// schema.
				String sqlcmd = "select TOP 1 COLUMN_NAME,DATA_TYPE,CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_name = @tableName and column_name=@colName";
				lCommand.CommandText = sqlcmd;
				lCommand.CommandType = CommandType.Text;
				AddParameter(lCommand, "@tableName", tableName);
				AddParameter(lCommand, "@colName", colName);
				if (_debugSQL)
					RevitDBExport.Logger.WriteLine("SQL: " + sqlcmd);
				using (IDataReader reader = lCommand.ExecuteReader()) {
					// If the column does not exist, the method returns null and issues stays null.
					if (!reader.Read())
						return null;
					DBColInfo dbInfo = new DBColInfo();
					dbInfo.Name = reader.GetString(0);
					dbInfo.DataType = reader.GetString(1);
					// The length is read only for varchar and nvarchar, so MaxLength stays 0 for
					// other types; SQL Server reports -1 here for (max) columns.
					if (dbInfo.DataType == "nvarchar" || dbInfo.DataType == "varchar") {
						dbInfo.MaxLength = reader.GetInt32(2);
					}
					//
					// Check type convertability
					//
					switch (exportType) {
						case DataType.TEXT:
						case DataType.MEMO:
							if (!dbInfo.IsString())
								issues = "Existing Column type " + dbInfo.DataType + " is not compatible with TEXT or MEMO";

							break;
						case DataType.DATETIME:
							if (dbInfo.DataType != "datetime" && !dbInfo.IsString())
								issues = "Existing Column type " + dbInfo.DataType + " is not compatible with DATETIME";
							break;
						case DataType.BOOLEAN:
							if (dbInfo.DataType != "bit" && !dbInfo.IsString())
								issues = "Existing Column type " + dbInfo.DataType + " is not compatible with BOOLEAN";
							break;
						case DataType.INTEGER:
							if (dbInfo.DataType != "int" && !dbInfo.IsString())
								issues = "Existing Column type " + dbInfo.DataType + " is not compatible with INTEGER";
							break;
						case DataType.DOUBLE:
							if (dbInfo.DataType != "float" && !dbInfo.IsString())
								issues = "Existing Column type " + dbInfo.DataType + " is not compatible with DOUBLE";
							break;
						case DataType.ELEMENT:
							if (!dbInfo.IsString())
								issues = "Existing Column type " + dbInfo.DataType + " is not compatible with ELEMENT";
							break;
						default:
							break;
					}
					return dbInfo;
				}
			}
		}

		/// <summary>
		/// Uses GetColumnInfo from InformationSchemax.Columns to determine
		/// Is the given column exists on the table.
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="colName"></param>
		/// <returns></returns>
		public DataTable GetColumnInfo(string tableName, string colName) {
			using (IDbCommand lCommand = this._connection.CreateCommand()) {
				string sqlcmd = "select * from information_schema.columns where table_name = @tableName and column_name=@colName";
				lCommand.CommandText = sqlcmd;
				lCommand.CommandType = CommandType.Text;
				AddParameter(lCommand, "@tableName", tableName);
				AddParameter(lCommand, "@colName", colName);
				if (_debugSQL)
					RevitDBExport.Logger.WriteLine("SQL: " + sqlcmd);
				DataTable tbl = null;
				using (IDataReader reader = lCommand.ExecuteReader()) {
					tbl = new DataTable();
					tbl.Load(reader);
				}
				return tbl;

			}

		}

		/// <summary>
		/// Returns true if the Foreign Key constraint <c>fkName</c> exists on the table
		/// named <c>table</c>
		/// </summary>
		/// <param name="table"></param>
		/// <param name="fkName"></param>
		/// <returns></returns>
		public bool ForeignKeyExists(string table, String fkName) {
			string sqlcmd = "select case when exists((select * from INFORMATION_SCHEMA.TABLE_CONSTRAINTS where CONSTRAINT_TYPE='FOREIGN KEY' AND TABLE_NAME = @table AND CONSTRAINT_NAME = @fkName)) then 1 else 0 end";
			using (IDbCommand lCommand = this._connection.CreateCommand()) {
				lCommand.CommandText = sqlcmd;
				lCommand.CommandType = CommandType.Text;
				AddParameter(lCommand, "@table", table);
				AddParameter(lCommand, "@fkName", fkName);
				if (_debugSQL)
					RevitDBExport.Logger.WriteLine("SQL: " + sqlcmd);
				int exists = (int)lCommand.ExecuteScalar();
				return (exists == 1);
			}
		}
		/// <summary>
		/// Returns constraint names only; the list is empty when the table has no foreign keys or
		/// does not exist.
		/// </summary>
		public IList<String> GetAllForeignKeys(string table) {
			string sqlcmd = "select CONSTRAINT_NAME from INFORMATION_SCHEMA.TABLE_CONSTRAINTS where CONSTRAINT_TYPE = 'FOREIGN KEY' AND TABLE_NAME = @table";
			List<String> fks = new List<String>();
			using (IDbCommand lCommand = this._connection.CreateCommand()) {
				lCommand.CommandText = sqlcmd;
				lCommand.CommandType = CommandType.Text;
				AddParameter(lCommand, "@table", table);
				if (_debugSQL)
					RevitDBExport.Logger.WriteLine("SQL: " + sqlcmd);
				using (IDataReader reader = lCommand.ExecuteReader()) {
					while (reader.Read()) {
						fks.Add(reader.GetString(0));
					}	
				}
				
			}
			return fks;
		}
		/// <summary>
		/// Main method to actually invoke SQL that doesn't return data
		/// commands such as ALTER, INSERT or DELETE.
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public bool ExecuteSQL(string sql) {
			using (IDbCommand lCommand = this._connection.CreateCommand()) {
				lCommand.CommandText = sql;
				lCommand.CommandType = CommandType.Text;
				if (_debugSQL)
					RevitDBExport.Logger.WriteLine("SQL: " + sql);

				try {
					lCommand.ExecuteNonQuery();
					return true;
				} catch (Exception e) {
					RevitDBExport.Logger.WriteLine("Exception when running SQL: " + sql);
					RevitDBExport.Logger.WriteLine(
						"SQL Exception: " + e.GetType().Name + ": " + e.Message +
						System.Environment.NewLine + e.StackTrace
					);
					return false;
				}
			}
		}


		/// <summary>
		/// Adds a new column to the database table
		/// </summary>
		/// <param name="columnName">Name of the new column</param>
		/// <param name="columnType">A DataType constant that defines the new column's type</param>
		/// <param name="tableName">Name of the table for which the new column will be created</param>
		/// <returns>true if no errors occurred</returns>
		public bool AddColumn(string columnName, DataType columnType, string tableName) {
			// The column name is bracketed with each "]" doubled, so "Width]X" becomes [Width]]X].
			// The table name goes in as given, and the type text comes from DatabaseConfig for the
			// DataType.
			return this.ExecuteSQL(string.Format("ALTER TABLE {0} ADD [{1}] {2}",
				tableName, EscapeIdentifier(columnName), DatabaseConfig.Instance().GetDataType(columnType)));
		}


		/// <summary>
		/// Gives callers the shared connection so they can build their own commands; it throws once
		/// Terminate has cleared the connection.
		/// </summary>
		public SqlCommand CreateCommand() {
			if (this._connection == null)
				throw new ArgumentException("The connection has not yet been initialized");
			return this._connection.CreateCommand();
		}

		/// <summary>
		/// Removes a column from the database table
		/// </summary>
		/// <param name="tableName">name of the table</param>
		/// <param name="columnName">name of the column</param>
		/// <returns>true if no errors occurred</returns>
		public bool DropColumn(string tableName, string columnName) {
			// This quotes the column name in the same way as AddColumn, and reports failure as
			// false through ExecuteSQL.
			return this.ExecuteSQL(string.Format("ALTER TABLE {0} DROP [{1}]",
				tableName, EscapeIdentifier(columnName)));
		}

		/// <summary>
		/// Executes a Parameterized SQL statement... returns affected rows.
		/// </summary>
		/// <param name="sql"></param>
		/// <param name="parms"></param>
		/// <returns>Rows affected or -1 on error</returns>
		public int ExecuteSQLWithParams(string sql, IList<IDataParameter> parms) {
			using (IDbCommand lCommand = this._connection.CreateCommand()) {
				lCommand.CommandText = sql;
				lCommand.CommandType = CommandType.Text;
				if (_debugSQL)
					RevitDBExport.Logger.WriteLine("SQL: " + sql);

				try {
					// The parameters are added inside the try, so a failure while adding them is
					// also logged and returned as -1.
					foreach (IDataParameter parm in parms) {
						lCommand.Parameters.Add(parm);
					}
					return lCommand.ExecuteNonQuery();
				} catch (Exception e) {
					RevitDBExport.Logger.WriteLine("Exception when running SQL: " + sql);
					RevitDBExport.Logger.WriteLine(
						"SQL Exception: " + e.GetType().Name + ": " + e.Message +
						System.Environment.NewLine + e.StackTrace
					);
					return -1;
				}
			}
		}


		/// <summary>
		/// Re-runs Select * and transfers updated records into the given DataTable
		/// </summary>
		public void RefreshDataTable(DataTable dbTable) {
			// The query uses dbTable.TableName as given. Fill adds the rows to the existing
			// DataTable; if the table has a primary key, rows with a matching key are updated in
			// place instead of added.
			using (SqlCommand sqlCommand = this._connection.CreateCommand()) {
				sqlCommand.CommandText = "SELECT * FROM " + dbTable.TableName;
				if (_debugSQL)
					RevitDBExport.Logger.WriteLine("SQL: Fill: " + sqlCommand.CommandText);
				SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCommand);
				sqlAdapter.Fill(dbTable);
			}
		}



		/// <summary>
		/// Repeated calls return early once the connection is null; the driver cannot be reopened,
		/// because initialize is private and runs only from the constructor.
		/// </summary>
		public void Terminate()
		{
			if (this._connection == null)
				return;

			if (_connection.State == ConnectionState.Open)
				_connection.Close();

			_connection = null;
		}
		private void initialize() {
			this._connection = new SqlConnection(this._connStr);
			if (_debugSQL)
				RevitDBExport.Logger.WriteLine("SQL: Open Connection");
			this._connection.Open();
		}

		private static void AddParameter(IDbCommand command, string name, string value) {
			IDbDataParameter parm = command.CreateParameter();
			parm.ParameterName = name;
			// A null value is sent as DBNull so the parameter still binds.
			parm.Value = (object)value ?? DBNull.Value;
			command.Parameters.Add(parm);
		}

		private static string EscapeIdentifier(string name) {
			// A null name becomes an empty string; doubling "]" keeps the name inside its bracket
			// quoting.
			return (name ?? string.Empty).Replace("]", "]]");
		}
	}

	/// <summary>
	/// Information about a schema definition
	/// </summary>
	public class DBColInfo
	{
		public string Name;
		public string DataType;
		public int MaxLength;

		/// <summary>
		/// Only varchar and nvarchar count as strings; char, nchar and text do not.
		/// </summary>
		public bool IsString() {
			if (this.DataType == "nvarchar" || this.DataType == "varchar") return true;
			return false;
		}

		public DBColInfo() { }
	}
}
