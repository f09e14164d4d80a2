/*
 * Brings a SQL Server project database's schema in line with the table metadata in a TableInfoSet,
 * then records project-wide field data. First, EnsureAvailableForSchemaChange makes sure the
 * ExportSchemaUpdates lock table exists. It then waits until this process owns its single row,
 * which it takes with an optimistic rowversion update. Create then creates missing tables, adds
 * missing columns and primary keys, reconciles foreign keys, creates or widens ProjectDBFieldData,
 * and finally clears the lock. Column lists pass through fixDuplicateColumns, so names differing
 * only in case get unique underscore-suffixed names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Xml.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Data.SqlClient;
using RevitDBExport;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// DatabaseManager manages those things about database, including database 
    /// creation, row inserting, data transfromation, etc.
    /// </summary>
    public class DatabaseManager
    {

        #region Attributes
        /// <summary>
        /// Store all TableInfo by a TableInfoSet Instance
        /// </summary>
        TableInfoSet m_tableInfoSet;

        /// <summary>
        /// Shared by every instance and set when the type is first used; InitializeTime resets it
        /// for each export. It holds local time, unlike the UTC StartTime stored in the lock row.
        /// </summary>
        static DateTime m_exportStartTime = DateTime.Now;

        #endregion Attributes

        /// <summary>
        /// Construction for DatabaseManager.  This class is used for creating and updating the project database with the new elements.
        /// </summary>
        /// <param name="tableInfoSet">The table metadata for our export.</param>
        public DatabaseManager(TableInfoSet tableInfoSet)
        {
            // The set is kept by reference, so columns that Create removes or renames also change
            // the caller's TableInfo objects.
            this.m_tableInfoSet = tableInfoSet;
        }

        /// <summary>
        /// Tell the Database Export that we are now going to generate an export
        /// and can track the timing against that.
        /// </summary>
        public static void InitializeTime()
        {
           // Because the field is static, this reset is seen by every DatabaseManager, not just
           // one instance.
           m_exportStartTime = DateTime.Now;
        }


        /// <summary>
        /// Get the timestamp when the export was initiated.
        /// </summary>
        /// <returns></returns>
        public static DateTime GetStartTime()
        {
            // Returns the value from the last InitializeTime call, or from the type's first use if
            // it was never called.
            return m_exportStartTime;
        }

        /// <summary>
        /// When true, Create removes from the TableInfo any column whose existing database
        /// definition was reported as conflicting, so those fields are left out of this model's
        /// export; when false they stay in the set.
        /// </summary>
        public bool SkipIncompatibleFields { get; set; }

        /// <summary>
        /// Get the SQL syntax for creating a table in the database.
        /// </summary>
        /// <param name="tableInfo"></param>
        /// <returns></returns>
        private string GetTableCreationSqlStmt(TableInfo tableInfo)
        {
            // Project-wide (Role-based) tables are duplicating values across categories - when that occurs, we need to differentiate
            // them by adding a _1, _2, etc. to the end of the parameter name . 

            List<ColumnInfo> columnInfos = new List<ColumnInfo>();
            // Copies the table's columns into a plain list for fixDuplicateColumns; the list holds
            // the same column objects, so renames made there also show up in the TableInfo.
            foreach( ColumnInfo c in tableInfo)
            {
                columnInfos.Add(c);
            }

            // Columns whose names clash regardless of case are renamed or dropped here, since a
            // table cannot hold two columns of the same name.
            List<ColumnInfo> fixedInfos = fixDuplicateColumns(tableInfo, columnInfos);

            StringBuilder strBuilder = new StringBuilder( 100 );
            strBuilder.Append( "CREATE TABLE " );
            strBuilder.Append( tableInfo.Name );
            strBuilder.Append( " (" );

            int colIndex = 0;
            foreach( ColumnInfo  columnInfo in fixedInfos )
            {
                // we used values based on 0 
                colIndex++;
                // Column names are bracketed so names with spaces or reserved words are accepted;
                // the table name is written without brackets.
                strBuilder.Append("[" + columnInfo.Name + "]");
                strBuilder.Append( " " );
                // The SQL type text comes from DatabaseConfig's mapping of the column's DataType.
                strBuilder.Append(DatabaseConfig.Instance().GetDataType(columnInfo.DataType));
                // colIndex is counted before this check, so a comma follows every column except
                // the last: columns A and B give "[A] typeA,[B] typeB".
                if( colIndex < fixedInfos.Count  )
                {
                    strBuilder.Append( "," );
                }
            }

            // There is not a primary key with a special datatype ( like int, ), so we append the primary key
            if (tableInfo.PrimaryKeys.Count > 0)
            {
                // The constraint is always named PK_ plus the table name, which is the name
                // RebuildPKSqlStmt later drops and recreates.
                strBuilder.Append(", CONSTRAINT ");
                strBuilder.Append("PK_" + tableInfo.Name );
                strBuilder.Append(" PRIMARY KEY (");
                for (int nIndex = 0; nIndex < tableInfo.PrimaryKeys.Count; nIndex++)
                {
                    // Key columns are written by their mapped ColumnName, unbracketed; keys whose
                    // ColumnName values are X and Y give "PRIMARY KEY (X,Y)".
                    strBuilder.Append( tableInfo.PrimaryKeys.ColumnName(nIndex) );
                    if (nIndex < tableInfo.PrimaryKeys.Count - 1)
                    {
                        strBuilder.Append(",");
                    }
                }
                strBuilder.Append(")");
            }

            // Closes the column list opened after the table name.
            strBuilder.Append( ")" );
            return strBuilder.ToString();
        }

        /// <summary>
        /// <remarks>
        ///     Create a statement to modify the project tracking table if necessary.
        /// </remarks>
        /// </summary>
        /// <returns></returns>
        private string GetProjectFieldUpdate(SQLDriver driver)
        {
            String statement = "";
            // Returns an empty string when ParamName is already present, which Create treats as
            // nothing to run. Otherwise the ALTER adds it as nullable nvarchar(255), so existing
            // rows get NULL.
            if (!driver.ColumnExist("ProjectDBFieldData", "ParamName"))
            {
                statement = "ALTER TABLE ProjectDBFieldData ";
                statement += "ADD ParamName nvarchar(255) NULL";
            }
            return statement;
        }

        /// <summary>
        ///  Fix up the field lengths of the project tracking table, where ParamName 
        ///  needs to be long, and FieldName in particular is changing from 50 to 128.
        /// </summary>
        /// <param name="driver"></param>
        private void UpdateProjectFieldLengths(SQLDriver driver)
        {
            // Get the metadata for this table.
            DataTable colInfo = driver.GetColumnInfo("ProjectDBFieldData", "ParamName");
            // If it exists and is the wrong size... 
            if (colInfo != null && colInfo.Rows.Count > 0 && (int)colInfo.Rows[0]["CHARACTER_MAXIMUM_LENGTH"] == 50)
            {
                // Fix this. 
                Logger.WriteLine("Updating Length of ProjectDBField.ParamName");
                // Runs only when the stored length is exactly 50; once it succeeds the length is
                // 255, so later runs skip it. A missing column yields no metadata rows and is
                // skipped, and the outcome is only logged.
                bool result = driver.ExecuteSQL("ALTER TABLE ProjectDBFieldData ALTER COLUMN ParamName nvarchar(255)");
                Logger.WriteLine("Result: " + result.ToString());
            }
            // Now repeat for FieldName.
            colInfo = driver.GetColumnInfo("ProjectDBFieldData", "FieldName");
            // Same check for FieldName, widened to 128, the length GetProjectFieldStatement uses
            // for new tables.
            if (colInfo != null && colInfo.Rows.Count > 0 && (int)colInfo.Rows[0]["CHARACTER_MAXIMUM_LENGTH"] == 50)
            {
                Logger.WriteLine("Updating Length of ProjectDBField.FieldName");
                bool result = driver.ExecuteSQL("ALTER TABLE ProjectDBFieldData ALTER COLUMN FieldName nvarchar(128)");
                Logger.WriteLine("Result: " + result.ToString());
            }
        }

        /// <summary>
        ///     Get the SQL syntax for creating the tracking table that 
        ///     supports project-wide parameter information. 
        /// </summary>
        /// <returns></returns>
        private string GetProjectFieldStatement()
        {
            // One statement creates the tracking table with an identity Id starting at 1 as the
            // clustered primary key. Only TableName, FieldName and UnitFactor are NOT NULL, so
            // inserts must supply those.
            return "CREATE TABLE [ProjectDBFieldData] ([Id] [int] IDENTITY(1,1) NOT NULL, [TableName] [nvarchar](50) NOT NULL," +
                "[FieldName] [nvarchar](128) NOT NULL, [ParamName] [nvarchar](255) NULL, [DataType] [nvarchar](50) NULL, [IsReadOnly] [bit] NULL, " +
                "[ParameterType] [nvarchar](50) NULL, [Units] [nvarchar](50) NULL, [UnitFactor] [float] NOT NULL," +
                "CONSTRAINT [PK_ProjectDBFieldData] PRIMARY KEY CLUSTERED ([Id] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON))";
        }

        /// <summary>
        /// Get the statements that add the missing foreign keys of the TableInfo and drop the ones it no longer has.
        /// </summary>
        /// <param name="tableInfo"></param>
        /// <returns></returns>
        private string[] GetTableForeignKeysSqlStmt(TableInfo tableInfo)
        {
            StringBuilder strBuilder = null;
            List<string> fkList = new List<string>();
            List<string> candidateFKs = new List<string>();

            for (int i = 0; i < tableInfo.ForeignKeys.Count; i++)
            {
                ForeignKey fk = tableInfo.ForeignKeys[i];
                // Constraint names are FK_<table>_<column>; for a multi-column key the commas are
                // replaced, so table T with columns "A,B" gives FK_T_A_B.
                string fkName = "FK_" + tableInfo.Name + "_" + fk.ColumnName;
                if (fk.IsMultiple)
                {
                    fkName = fkName.Replace(",", "_");
                }
                // Every expected name is recorded in upper case, whether or not it already exists,
                // so the drop pass below compares names without regard to case.
                candidateFKs.Add(fkName.ToUpper());
                // Existing constraints are left as they are, and only missing ones get an ADD
                // statement. These lookups go through SQLDriver.Instance rather than a driver
                // argument.
                if (SQLDriver.Instance.ForeignKeyExists(tableInfo.Name, fkName))
                {
                    continue;
                }
                strBuilder = new StringBuilder(100);
                strBuilder.Append("ALTER TABLE ");
                strBuilder.Append(tableInfo.Name);
                strBuilder.Append(" ADD CONSTRAINT ");
                strBuilder.Append(fkName);
                strBuilder.Append(" FOREIGN KEY(");
                // The column and the referenced column are each bracketed as a single identifier.
                strBuilder.Append("[" + fk.ColumnName.Replace(",", "],[") + "]");
                strBuilder.Append(") REFERENCES ");
                strBuilder.Append(fk.RefTableName);
                strBuilder.Append("(");
                strBuilder.Append("[" + fk.RefColumnName.Replace(",", "],[") + "]");
                strBuilder.Append(")");
                fkList.Add(strBuilder.ToString());
            }

            // Second pass: every foreign key on the table that this TableInfo does not expect is
            // queued for dropping, whether or not this exporter created it.
            var existingKeys = SQLDriver.Instance.GetAllForeignKeys(tableInfo.Name);
            foreach (var ek in existingKeys)
            {
                if (!candidateFKs.Contains(ek.ToUpper()))
                {
                    // Issue: we have a conflict? or we're picking up an external other key.
                    Logger.WriteLine("NOTE: We are going to remove a previous ForeignKey from " + tableInfo.Name + ": " + ek);
                    StringBuilder sb = new StringBuilder();
                    sb.Append("ALTER TABLE ");
                    sb.Append(tableInfo.Name);
                    sb.Append(" DROP CONSTRAINT ");
                    sb.Append(ek);
                    sb.Append(";");
                    // Drops are queued after the adds, and Create runs the array in that order.
                    fkList.Add(sb.ToString());
                }
            }

            // An empty array means the database keys already match.
            return fkList.ToArray();
        }

        /// <summary>
        /// This converts to the 2009 Format for Statements like this... :(
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columns"></param>
        /// <returns></returns>
        private string GetAddColumnSqlStmt(string tableName, List<ColumnInfo> columns)
        {
            StringBuilder strBuilder = new StringBuilder(100);

            // Builds a single ALTER TABLE ... ADD with all columns comma-separated, for example
            // "ALTER TABLE T ADD [A] typeA,[B] typeB".
            strBuilder.AppendFormat("ALTER TABLE {0} ADD ", tableName);
            for (int i = 0; i < columns.Count; i++)
            {
                strBuilder.AppendFormat("[{0}] {1}", columns[i].Name, DatabaseConfig.Instance().GetDataType(columns[i].DataType));

                // A key column must be NOT NULL to join a primary key. SQL Server only lets a NOT
                // NULL column be added to a table with rows when a default fills them, and the
                // empty-string default does that.
                if (columns[i].IsPrimaryKey)
                {
                    // if it's a primary key, then we need this line as well
                    strBuilder.Append(" NOT NULL DEFAULT ''");
                }
                // A comma goes after every column except the last.
                if (i < columns.Count - 1)
                {
                    strBuilder.Append(",");
                }
            }
            return strBuilder.ToString();
        }

        /// <summary>
        /// Where an already existing table is rebuilt with a new Primary Key.
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columns"></param>
        /// <returns></returns>
        private string RebuildPKSqlStmt(string tableName, List<ColumnInfo> columns)
        {
            // This updates the primary key for a  table, we assume that if the primary keys have changed,
            // it's because the columns already exist and we just need to change the key around.
            StringBuilder strBuilder = new StringBuilder();

            // Drops the existing PK_ constraint and adds it back in the same batch, with the two
            // statements split by a semicolon and a newline.
            strBuilder.AppendFormat("ALTER TABLE {0} DROP CONSTRAINT {1};", tableName, "PK_" + tableName);
            strBuilder.AppendLine();
            strBuilder.AppendFormat("ALTER TABLE {0} ADD CONSTRAINT {1} PRIMARY KEY (", tableName, "PK_" + tableName);
            int colIndex = 0;
            for (int i = 0; i < columns.Count; i++)
            {
                if (columns[i].IsPrimaryKey)
                {
                 
                    // colIndex counts the key columns already written, so commas go only between
                    // them: columns Id (key), Name and Level (key) give "PRIMARY KEY (Id,Level)".
                    if (colIndex >= 1)
                    {
                        strBuilder.Append(",");
                    }
                    // Uses the unbracketed column Name, whereas GetTableCreationSqlStmt uses the
                    // mapped key ColumnName.
                    strBuilder.Append(columns[i].Name);

                    colIndex++;
                }
            }
            strBuilder.Append(")");

            return strBuilder.ToString();
        }



        /// <summary>
        /// Create the missing tables, add the missing columns and keys, and update the project field table.
        /// </summary>
        /// <param name="sqlDriver"></param>
        /// <param name="revitDocument"></param>
        /// <param name="createFieldData">For creation of external tables afterward, we don't want to 
        /// include the field tracking table necessarily.  This needs cleanup because it's confusing.</param>
        public void Create(SQLDriver sqlDriver, Autodesk.Revit.DB.Document revitDocument, bool createFieldData = true)
        {
            // Works in this order: tables and columns for every table, then foreign keys, then the
            // project field table, then clearing the schema lock. EnsureAvailableForSchemaChange
            // is expected to have taken that lock before this runs.
            Logger.WriteLine("Create all database tables ...");
            Trace.Indent();

            int tablesCreated = 0;
            int fieldsAdded = 0;

            foreach (TableInfo tableInfo in m_tableInfoSet.Values)
            {
                Logger.WriteLine(string.Format("{0},{1}",
                    tableInfo.TableId,
                    tableInfo.Name
                    ));

                // An existing table is extended column by column; a missing table is created whole
                // in the else branch.
                if (sqlDriver.TableExist(tableInfo.Name))
                {
                    List<ColumnInfo> newColumns = new List<ColumnInfo>();
                    List<ColumnInfo> incompaitbleColumns = new List<ColumnInfo>();
                    // get the existing columns, and add the missing ones
                    foreach (ColumnInfo column in tableInfo)
                    {
                        string errorMessage = null;
                        // Returns null when the column is missing. When the column exists but
                        // conflicts with the expected DataType, errorMessage is set.
                        DBColInfo existingCol = sqlDriver.ColumnExistWithData(
                            tableInfo.Name,
                            column.Name,
                            column.DataType,
                            out errorMessage);
                            

                        if (existingCol == null )
                        {
                            newColumns.Add(column);
                            // A missing key column is flagged so that GetAddColumnSqlStmt gives it
                            // NOT NULL DEFAULT '' and the key rebuild below is triggered.
                            if (tableInfo.PrimaryKeys.ContainsColumn(column.ColumnId))
                            {
                                column.IsPrimaryKey = true;
                            }
                            continue;
                        }
                        else
                        {
                            // Compatibility Checks.
                            if (existingCol.DataType == "varchar" || existingCol.DataType == "nvarchar")
                            {
                                // A negative MaxLength is how nvarchar(max) is reported. An
                                // expected TEXT column is then switched to MEMO on this TableInfo,
                                // so the rest of the export treats it as the wide type it already
                                // is.
                                if (existingCol.MaxLength < 0 && column.DataType == DataType.TEXT)
                                {
                                    Logger.WriteLine("NOTE: " + tableInfo.Name + "." + column.Name + " is already an NVARCHAR(max) in the database. Making note.");
                                    // Treat as a memo field, and everything will be happy.
                                    column.DataType = DataType.MEMO;
                                }
                            }

                            // An int/float in the database but now treated as a string.
                            if (column.DataType == DataType.TEXT)
                            {
                                // This case is only logged: the column stays in the set and the
                                // export carries on, writing text values to a numeric column.
                                if (existingCol.DataType == "int" || existingCol.DataType == "float")
                                {
                                    Logger.WriteLine("WARNING: This model has " + tableInfo.Name + "." + column.Name + " as a text field, but previously it has been defined as "
                                        + existingCol.DataType + " - this will likely cause problems!!!");
                                }
                            }

                            if (errorMessage != null)
                            {
                                Logger.WriteLine("NOTE: Issue with Existing Field: " + tableInfo.Name + "." + column.Name + ": " + errorMessage);
                                // A conflicting column is not altered; it is only collected for
                                // the optional skip below.
                                incompaitbleColumns.Add(column);
                                continue;
                            }
                        }
                    }

                    // If we specify to skip any incompatible fields, we do so here.
                    if (incompaitbleColumns.Count > 0  && this.SkipIncompatibleFields)
                    {
                        Logger.WriteLine("=> We will skip the following columns: " + string.Join(",", incompaitbleColumns.Select(s => s.Name)) + " on exports of data from this model, because the fields are incompatible with models already exported in this project?" );
                        foreach( var incompatibleCol in incompaitbleColumns)
                        {
                            // Removal changes the shared TableInfo, so later steps of this export
                            // leave these columns out.
                            tableInfo.Remove(incompatibleCol);
                        }
                    }

                    if (newColumns.Count > 0)
                    {
                        // Duplicates are checked only among the new columns, not against the
                        // columns already in the table.
                        newColumns = fixDuplicateColumns(tableInfo, newColumns);

                        Logger.WriteLine("Table: " + tableInfo.Name + " Need to add columns: " + string.Join(",", newColumns));
                        // All new columns go in one ALTER. If it fails, the code waits 15 seconds,
                        // asks the database again which columns are still missing, and retries
                        // once with only those.
                        if (!sqlDriver.ExecuteSQL(GetAddColumnSqlStmt(tableInfo.Name, newColumns)))
                        {
                            Logger.WriteLine("Encountered an error while extending. Possibly two exports stepping on each other? Wait for a moment and re-look at the table?");
                            // We will wait a spell, and then re-get full column info, and re-attempt.
                            Thread.Sleep(15000);

                            // Here I am going to grab the new column info "again" 
                            // to fix for instances where the schema changed along the way??
                            // I fear this is hiding real issues. 
                            newColumns = regetColumns(tableInfo, sqlDriver);
                            if (newColumns.Count == 0)
                            {
                                Logger.WriteLine("=> No longer need added columns? Continuing.");
                                // If nothing is missing any more, continue moves on to the next
                                // table, skipping the fieldsAdded count and the key rebuild for
                                // this one.
                                continue;
                            }
                            else
                            {
                                Logger.WriteLine("Retrying table update with: " + string.Join(",", newColumns));
                                // The second result is only logged; either way the code continues
                                // as if the columns had been added.
                                bool retryResult = sqlDriver.ExecuteSQL(GetAddColumnSqlStmt(tableInfo.Name, newColumns));
                                Logger.WriteLine("=> Second Try: " + retryResult.ToString());
                                // we're going to skip.... if this fails.
                            }
                        }
                        // Counts the attempted columns, including those whose retry failed.
                        fieldsAdded += newColumns.Count;

                        // Altering to Add a  Primary Key?
                        // Probably doesn't have any primary keys?
                        if (newColumns.Any(c => c.IsPrimaryKey))
                        {
                            // A new key column means the key definition changed, so every column
                            // named in PrimaryKeys is flagged and the PK constraint is rebuilt
                            // from the whole table.
                            foreach (ColumnInfo column in tableInfo)
                            {
                                if (tableInfo.PrimaryKeys.ContainsColumn(column.ColumnId))
                                {
                                    column.IsPrimaryKey = true;
                                }
                            }

                            // The result of the rebuild is not checked.
                            sqlDriver.ExecuteSQL(RebuildPKSqlStmt(tableInfo.Name, tableInfo));
                        }
                    }
                }
                else
                {
                    string sqlStmt = GetTableCreationSqlStmt(tableInfo);
                    if (!sqlDriver.ExecuteSQL(sqlStmt))
                    {
                        Logger.WriteLine("Failed: " + sqlStmt);
                    }
                    // tablesCreated is counted even when the CREATE failed; the failing statement
                    // is only logged.
                    tablesCreated++;
                }
            }


            // Foreign keys are handled only after the table loop finishes, since a key can
            // reference a table created later in the set.
            foreach (TableInfo tableInfo in m_tableInfoSet.Values)
            {
                string[] sqlStmt = GetTableForeignKeysSqlStmt(tableInfo);
                if (sqlStmt != null && sqlStmt.Length > 0)
                {
                    foreach (string stmt in sqlStmt)
                    {
                        // Each statement's result is ignored, so a failed ADD or DROP leaves that
                        // key as it was.
                        sqlDriver.ExecuteSQL(stmt); // execute sql statement
                    }
                }
            }


            // When createFieldData is false the tracking table is left alone, but the lock is
            // still released below.
            if (createFieldData)
            {
                Logger.WriteLine("Creating/Updating Project Field Table");
                if (sqlDriver.TableExist("ProjectDBFieldData"))
                {
                    // + We exist, so we do an update
                    string statement = GetProjectFieldUpdate(sqlDriver);
                    // An empty statement means ParamName already exists, so nothing runs.
                    if (!string.IsNullOrEmpty(statement) && !sqlDriver.ExecuteSQL(statement))
                    {
                        Logger.WriteLine("  Failed on Update Statement: " + statement);
                    }
                    // And update lengths of existing fields.
                    UpdateProjectFieldLengths(sqlDriver);
                }
                else
                {
                    // + We don't exist. We get created
                    string statement = GetProjectFieldStatement();
                    // A creation failure is only logged.
                    if (!sqlDriver.ExecuteSQL(statement))
                    {
                        Logger.WriteLine("  Failed on Statement: " + statement);
                    }
                }
                Logger.WriteLine("Completed Project Field Table");
            }

            Logger.WriteLine("Releasing Schema change lock.");
            // Clears the lock whether or not the earlier steps succeeded, which frees the turn for
            // exporters waiting in waitForWritableSchemas.
            releaseSchemaLock(sqlDriver);

            Logger.WriteLine("Schema changes: Tables Created: " + tablesCreated.ToString() + " Fields added: " + fieldsAdded.ToString());
            Trace.Unindent();
        }

        /// <summary>
        /// Must run before Create, which releases the lock that this method takes.
        /// </summary>
        public void EnsureAvailableForSchemaChange(SQLDriver sqlDriver)
        {
            // We are going to wrap this in a big wait, as it looks pretty flaky on account on no one being able to check if a table exists. 
            try
            {
                // Makes sure the lock table and its seeded row 1 exist, throwing if the table can
                // neither be created nor found, and then waits for this process's turn.
                tableExistsOrCreateWithRetry(sqlDriver, "ExportSchemaUpdates", getExportSchemaTableCreation(), true);

                // Wait up to 600 seconds for our turn; a lock held for more than 1200 seconds is taken over.
                waitForWritableSchemas(sqlDriver, 600, 1200);

            }
            catch (Exception ex)
            {
                // Every exception, including a timeout while waiting, is caught and logged here,
                // so the caller goes on without holding the lock.
                Logger.WriteLine("Error while attempting to ensure schema change lock: " + ex.GetType().Name + ": " + ex.Message);
                Logger.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Polls the lock row until this process owns it or maxWaitInSession seconds pass; an owner
        /// whose StartTime is older than ignoreIfMoreThan seconds is treated as gone.
        /// </summary>
        private void waitForWritableSchemas(SQLDriver sqlDriver, int maxWaitInSession, int ignoreIfMoreThan)
        {
            // The deadline uses local time, while the row's StartTime is UTC and is compared with
            // DateTime.UtcNow below.
            DateTime timeOut = DateTime.Now.AddSeconds(maxWaitInSession);

            bool timedOut = false;
            List<string> waitingFor = new List<string>();

            // Construct a name for this server
            string mname = Environment.MachineName + "(" + Process.GetCurrentProcess().Id.ToString() + ")";

            // Each pass reads the lock row again. The owner id built above from the machine name
            // and process id, for example HOST(4242), tells two exporters on one machine apart.
            while (DateTime.Now < timeOut)
            {
                // Take out  a snapshot of who has the schema.
                DataTable dt = checkSchemaLock(sqlDriver, mname);
                if (dt.Rows.Count == 0)
                {
                    // An empty table means row 1 was never seeded or has been deleted, and this
                    // aborts the wait.
                    throw new ApplicationException("The CheckSchemaLock was not there????");
                }

                string name = dt.Rows[0]["ServerName"].ToString();
                string comment = "";
                // It is our turn if nobody is writing or we already own the lock, so a repeated
                // call from the same process takes the lock again straight away.
                bool myTurn = (int)dt.Rows[0]["Writing"] == 0 || name == mname;
                if (!myTurn)
                {
                    DateTime start = ((DateTime)dt.Rows[0]["StartTime"]);
                    // With the 1200 seconds EnsureAvailableForSchemaChange passes, a lock taken
                    // 1300 seconds ago is overridden and the takeover is noted in Comment, while
                    // one taken 900 seconds ago is waited for.
                    if (DateTime.UtcNow > start.AddSeconds(ignoreIfMoreThan))
                    {
                        Logger.WriteLine("Server " + name + " has had schema control since " + start.ToString() + "(UTC) - we're going to try to proceed anyway.");
                        myTurn = true;

                        comment = "Taken from " + name;
                    }
                }
                if (myTurn)
                {
                    Logger.WriteLine("We're going to try to grab the schema change control...");
                    // The grab fails if another exporter updated the row after it was read; the
                    // loop then reads the row again at once, without sleeping.
                    bool grabbedSchema = getSchemaLock(sqlDriver, dt.Rows[0], mname, comment);
                    Logger.WriteLine("=> Result: " + grabbedSchema.ToString());
                    if (grabbedSchema)
                    {
                        // OK completed. 
                        return;
                    }
                }
                else
                {
                    Logger.WriteLine("Schema ownership is with " + name + " we'll wait for a bit and try again");
                    // Waits 30 seconds between polls, so the 600-second limit allows about 20
                    // polls.
                    Thread.Sleep(30000);
                }
            }
            if (!timedOut)
            {
                // Reaching this point means the deadline passed without getting the lock;
                // EnsureAvailableForSchemaChange catches the exception.
                throw new ApplicationException("Timed out waiting for our turn to update the project database. Waiting for "
                    + string.Join(",", waitingFor) + " to complete.");
            }
        }

        private void releaseSchemaLock(SQLDriver sqlDriver)
        {
            // Sets Writing to 0 only on the row this process holds;
            // ServerName and StartTime keep the last owner's values.
            string mname = Environment.MachineName + "(" + Process.GetCurrentProcess().Id.ToString() + ")";
            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("p1", mname));
            sqlDriver.ExecuteSQLWithParams("UPDATE ExportSchemaUpdates SET Writing = 0 WHERE ServerName = @p1", parameters);
        }

        // This will grab the schema lock via a reoptimistic concurrency update from our read. 
        private bool getSchemaLock(SQLDriver sqlDriver, DataRow existing, string name, string comment = "")
        {
            // Grab the schema change lock
            int existingId = (int)existing["Id"];

            // Optimistic concurrency: the UPDATE matches only if RV still equals the value that
            // was read. SQL Server gives a rowversion a new value on every update, so of two
            // exporters that read the same row, only the first to update gets a row count of 1.
            string updateQRY = "UPDATE ExportSchemaUpdates SET ServerName = @p1, WRiting = 1, StartTime = GETUTCDATE(), Comment = @p2 " +
                               "WHERE ID = @p3 AND RV=@p4";

            List<IDataParameter> parameters = new List<IDataParameter>();
            // Values are sent as parameters, so the server name and the comment need no quoting.
            parameters.Add(new SqlParameter("p1", name));
            parameters.Add(new SqlParameter("p2", comment));
            parameters.Add(new SqlParameter("p3", existingId));
            // RV is passed as the raw bytes read from the row.
            parameters.Add(new SqlParameter("p4", (byte[])existing["RV"]));

            
            // A count of 0 means the row changed since it was read, or that row Id no longer
            // exists.
            if (sqlDriver.ExecuteSQLWithParams(updateQRY, parameters) > 0 )
            {
                return true;
            }
            return false;
        }


        private DataTable checkSchemaLock(SQLDriver sqlDriver, string name)
        {
            // Record Number 1 of ExportSchemaUpdates should have the server writing, the abandonment date, 
            // and a the rowversion column.

            DataTable infoRow = new DataTable("ExportSchemaUpdates");
            // The columns are declared up front to match ExportSchemaUpdates, with RV as a byte
            // array for the rowversion. RefreshDataTable fills the table, and callers read only
            // its first row.
            infoRow.Columns.Add("Id", typeof(int));
            infoRow.Columns.Add("ServerName", typeof(string));
            infoRow.Columns.Add("Writing", typeof(int));
            infoRow.Columns.Add("StartTime", typeof(DateTime));
            infoRow.Columns.Add("Comment", typeof(string));
            infoRow.Columns.Add("RV", typeof(Byte[]));
            // waitForWritableSchemas expects at least one row here and throws if there is none.
            sqlDriver.RefreshDataTable(infoRow);

            return infoRow;
        }

        private string getExportSchemaTableCreation()
        {
            // One batch creates the table and seeds row ID 1 as free (Writing 0), the row that
            // every later read and update works on. Its rowversion column gets a new value on each
            // update, which getSchemaLock relies on.
            return "CREATE TABLE ExportSchemaUpdates (ID int primary key, ServerName nvarchar(50), Writing int, startTime DateTime2 not null, Comment nvarchar(128), RV rowversion)" +
                 " INSERT INTO ExportSchemaUpdates(ID, ServerName, Writing, startTime) VALUES(1, 'InitCreation', 0, GETUTCDATE())";
        }

        private void tableExistsOrCreateWithRetry(SQLDriver sqlDriver, string tableName, string creationSQL, bool throwIfFail)
        {

            // Creation is attempted only when the table is missing, and only once.
            if (!sqlDriver.TableExist(tableName))
            {
                if (!sqlDriver.ExecuteSQL(creationSQL))
                {
                    {
                        // A failed CREATE is not fatal if the table exists now, as when another
                        // exporter created it between the check and the CREATE.
                        if (sqlDriver.TableExist(tableName))
                        {
                            Logger.WriteLine("NOTE: Table " + tableName + " did not exist originally. Creation script failed, but table is there. Possibly contention between task servers.");
                            return;
                        }
                        else
                        {
                            // With throwIfFail false, a table that is still missing is ignored
                            // silently; EnsureAvailableForSchemaChange passes true.
                            if (throwIfFail)
                            {
                                throw new ApplicationException("Unable to create the table " + tableName + " which is a fatal error. Check logs!");
                            }
                            else
                            {
                                return;
                            }
                        }
                    }
                }
            }

        }

        private List<ColumnInfo> regetColumns(TableInfo ti, SQLDriver sqlDriver)
        {
            // Asks the database again which columns of ti are still missing, and is used after a
            // failed ALTER. Unlike Create, it does no type-compatibility handling.
            List<ColumnInfo> newColums = new List<ColumnInfo>();
            // get the existing columns, and add the missing ones
            foreach (ColumnInfo column in ti)
            {
                string errorMessage = null;
                DBColInfo existingCol = sqlDriver.ColumnExistWithData(
                    ti.Name,
                    column.Name,
                    column.DataType,
                    out errorMessage);

                if (existingCol == null)
                {
                    newColums.Add(column);
                }

                // Problems with existing columns are only logged here.
                if (errorMessage != null)
                {
                    Logger.WriteLine("NOTE: Issue with Existing Field: " + ti.Name + "." + column.Name + ": " + errorMessage);
                }

            }
            // The retry list is de-duplicated the same way as the first attempt.
            newColums = fixDuplicateColumns(ti, newColums);

            return newColums;
        }

        /// <summary>
        ///  Use this to ensure that a list of columns is fixed against duplicates.
        /// </summary>
        /// <param name="ti"></param>
        /// <param name="cols"></param>
        /// <returns></returns>
        private List<ColumnInfo> fixDuplicateColumns(TableInfo ti, List<ColumnInfo> cols)
        {
            // Keeps the first column of each upper-cased name; a later clash is renamed if it is a
            // CustomColumnInfo and dropped otherwise. For example, with Mark then MARK, a custom
            // second column whose ColumnId is Mark becomes Mark_.
            List<ColumnInfo> fixedColumns = new List<ColumnInfo>();
            List<string> previousCols = new List<string>();

            foreach (ColumnInfo col in cols)
            {
                // Let's check for duplicates.
                // this will change to uppercase in the database.
                string uppercaseName = col.Name.ToUpper();
                if (previousCols.Contains(uppercaseName))
                {
                    // We need to do something. 
                    CustomColumnInfo casted = col as CustomColumnInfo;
                    // Only a CustomColumnInfo can be renamed; both its ColumnId and its Name take
                    // the new name.
                    if (casted != null)
                    {
                        string newName = getUniqueUnusedName(casted.ColumnId, previousCols);
                        // When no free name is found, the column is dropped without a log line.
                        if (newName != null)
                        {
                            Logger.WriteLine("Encountering duplicate column name: " + col.Name + " in Table " + ti.Name + ", trying to generate a unique name? " + newName);
                            uppercaseName = newName.ToUpper();
                            casted.ColumnId = newName;
                            casted.Name = newName;
                            fixedColumns.Add(casted);
                        }

                    }
                    else
                    {
                        Logger.WriteLine("Issue with column naming for table: " + ti.Name + " column: " + col.Name + ", removing it");
                    }
                }
                else
                {
                    fixedColumns.Add(col);
                }
                //Just add everything to the set.
                previousCols.Add(uppercaseName);
            }
            // Every processed name, renamed or dropped, was recorded, so each later column is
            // checked against all of them.
            return fixedColumns;
        }

        private string getUniqueUnusedName(string colName, List<string> colList)
        {
            // We do a check for the final result, but we're always uppercasing. 
            string workingName = colName.ToUpper();
            string unmodifiedName = colName;
            bool changeFinished = false;
            int maxRetries = 10;
            int retries = 0;
            while (!changeFinished)
            {
                // Each pass adds one more underscore to the previous candidate (Mark_, Mark__, and
                // so on), checked in upper case against colList, which holds upper-cased names.
                unmodifiedName = unmodifiedName + "_";
                workingName = unmodifiedName.ToUpper();
                if (!colList.Contains(workingName))
                {
                    changeFinished = true;
                }
                retries = retries + 1;
                // Up to ten underscores are accepted; on the eleventh pass the method returns null
                // whatever that check found.
                if (retries > maxRetries)
                {
                    return null;
                }
            }

            // Returns the candidate in its original case; the caller upper-cases it for its list.
            return unmodifiedName;
        }
    }

    /// <summary>
    /// Typed view of the lock row's ServerName, Writing, start time and rowversion.
    /// </summary>
    internal class SchemaChangesOwner
    {
        internal string ServerName { get; set; }
        internal int Writing { get; set; }
        internal DateTime? StartDate { get; set; }

        internal byte[] RowVerison { get; set; }
    }
}
