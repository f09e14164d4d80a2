/*
 * Runs a file-scoped task that exports an open Revit document into a SQL Server project database,
 * through the host's task-processor and Revit plug-in interfaces. The host calls Initialize with
 * the document, may call CanProcessTask to test the database connection on this node, and then
 * calls Execute. Execute connects, builds table metadata, takes a schema-change lock and creates
 * the schema. It then sorts every element into per-table lists and transfers the data. The
 * transfer loads existing rows into a DataSet, lets each table's object list write into it, pushes
 * changes table by table in one transaction per table, and then deletes stale rows in reverse
 * table order. Finally the model's export time and a priority based on its room count are reported
 * to the task manager, and the running task is kept in a static field so the static parameter
 * helpers can read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using Revit.SDK.Samples.RDBLink.CS;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Task = Telsavia.PluginAPI.Task;
using TaskParameter = Telsavia.PluginAPI.TaskParameter;

namespace RevitDBExport
{
    #region Task Plug-in

    /// <summary>
    /// Instance fields hold per-document state set in Initialize and Execute, while static fields
    /// hold the running task and the settings read from the DLL's config file, which persist for
    /// the life of the process.
    /// </summary>
    public class TaskPlugin : Telsavia.PluginAPI.ITaskProcessor, Telsavia.RevitPluginAPI.IRevitPlugin
    {
        /// <summary>
        /// Table names taken from the SkipTables config value in testDBConnect, which Export
        /// compares against TableInfo names. Because the field is static, the set carries over
        /// between tasks and is only replaced when a later config read finds a nonempty value.
        /// </summary>
        static HashSet<string> _TablesToSkip = new HashSet<string>();
        #region Win32 SendMessage
        /// <summary>
        /// Imports SendMessage from user32.
        /// </summary>
        /// <param name="hWnd">handle of window</param>
        /// <param name="Msg">message value</param>
        /// <param name="wParam">message parameter</param>
        /// <param name="lParam">message parameter</param>
        /// <returns></returns>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(int hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// Windows message code for a command notification, sent through the SendMessage import
        /// above.
        /// </summary>
        public const int WM_COMMAND = 0x0111;
        #endregion //Win32 SendMessage

        /// <summary>
        /// Set by the host in Initialize. Execute throws before doing any work if it is still null.
        /// </summary>
        private Document _doc;
        private String _artifactFolder;

        /// <summary>
        /// Assigned through the out parameter of findDatabaseConnection in both CanProcessTask and
        /// Execute, so Execute's call replaces any earlier driver. It is null after a failed
        /// connect.
        /// </summary>
        SQLDriver _sqlDriver;

        /// <summary>
        /// Metadata keyed by resource id, built in InitializeTableSchemaAndMetaData. Each entry
        /// owns the ObjectList that generate fills and Export writes out.
        /// </summary>
        TableInfoSet _tableInfo;
        /// <summary>
        /// Tables in level order built from _tableInfo. UpdateDatabase walks it first to last and
        /// ClearGarbageRows walks it last to first, so deletes run in the reverse of the order that
        /// inserts and updates use.
        /// </summary>
        TableLevelSet _sortedTables;

        // time for performance log
        DateTime _previousTime;

        /// <summary>
        /// Application of the initialized document, used to log every document open in the session.
        /// </summary>
        private Autodesk.Revit.ApplicationServices.Application m_app;

        /// <summary>
        /// Number of Rooms rows for this model, counted at the end of TransferData and read by
        /// updateModelPriority. It stays 0 when the DataSet has no Rooms table.
        /// </summary>
        int _numDependentElements = 0;

        /// <summary>
        /// -1 means no override. testDBConnect sets it when CommandTimeout parses as an integer,
        /// and callers apply it only when it is 0 or more. A configured 0 therefore reaches the
        /// ADO.NET commands, where it means no time limit.
        /// </summary>
        static int _dbCommandTimeout = -1;

        public static int DBCommandTimeout { get { return _dbCommandTimeout; } }

        /// <summary>
        /// Set by Execute before any export step and cleared in the finally around the export work.
        /// While it is null, GetTaskParameter returns the caller's default.
        /// </summary>
        private static Task _CurrentTask;
        internal static Task CurrentTask { get { return _CurrentTask; } }

        /// <summary>
        /// Must run before Execute. It stores the document and folder, points the logger at the
        /// document's application, and logs the title and path of every open document, which helps
        /// diagnose runs where several documents are loaded.
        /// </summary>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _artifactFolder = artifactFolder;
            _doc = doc;

            m_app = _doc.Application;

            Logger.InitializeRevit(_doc.Application);

            Logger.WriteLine("Initializing Document: Name = " + _doc.Title + " Path = " + _doc.PathName);

            Logger.WriteLine("  Documents Open: ");
            foreach (Document openDoc in m_app.Documents)
            {
                Logger.WriteLine("  Name: " + openDoc.Title + ", Path=" + openDoc.PathName);
            }
        }

        /// <summary>
        /// The API checks for this method to determine what kind of document processing (i.e. other than being in the root) may be required.
        /// </summary>
        public OpeningOptions GetOpenOptions(Task t)
        {
            // Starts from the defaults and changes only ActivateView. For example, Extract Room
            // Proximities=true with the default Simple Distance measurement leaves the defaults
            // untouched, while the same flag with Path of Travel requests an activated view.
            OpeningOptions options = OpeningOptions.DefaultOpeningOptions();

            if(t.GetParameterBool("Extract Room Proximities", false) // this DBExports these
                && t.GetParameterValue("Room Proximity Measurement", "Simple Distance") == "Path of Travel")
            {
                options.ActivateView = true;
            }

            return options;
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the capability name, the embedded configuration XML, the File scope, the
            // description and the help page, followed by fixed positional values for the remaining
            // settings.
            plugIn.Set(
               GetCapabilities()
               , GetConfiguration()
               , GetSupportedScopes()
               , "Extract data from the Revit model into the project database. The data from this task is a pre-requisite for many other features within the project."
               , GetHelpURL()
               , false,"", null, "REVIT", "Data", "Revit Database Export",false, "RVT");
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FData_-_Metrics_Tasks%2FRevit_DB_Export.htm";
        }

        public string[] GetCapabilities()
        {
            // A single capability, which is the same name that CanProcess accepts
            // case-insensitively.
            return new string[] { "RevitDBExport" };
        }

        public string GetSupportedScopes()
        {
            // Execute throws for any other scope, so this value and that check must change
            // together.
            return "File";
        }

        public string GetConfiguration()
        {
            // Reads the embedded DBExport-Config.xml resource as text. Any exception on the way,
            // such as a missing resource, is logged and null is returned instead of throwing.
            try
            {
                Stream strm = Assembly.GetExecutingAssembly().
                     GetManifestResourceStream("RevitDBExport.DBExport-Config.xml");
                String configXml = null;

                using (StreamReader reader = new StreamReader(strm))
                {
                    configXml = reader.ReadToEnd();
                }

                return configXml;
            }
            catch (Exception ex)
            {
                Logger.WriteException("Exception during configuration", ex);
            }

            return null;
        }

        public bool CanProcess(String taskType)
        {
            // Compares upper-cased text, so "RevitDBExport" and "revitdbexport" both match. A null
            // taskType throws a NullReferenceException.
            if (taskType.ToUpper() == "REVITDBEXPORT") { return true; }
            return false;
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // Both database parameters must be present before a real connection is attempted. A
            // missing one is logged to the task and makes this node decline it without touching
            // the network.
            TaskParameter dbParam = t.TaskParameters.Where(task => task.Name == "Clarity.ProjectDatabase").FirstOrDefault();
            if (dbParam == null) 
            {
                t.AddToLog("Unable to run db export: no project database in parameters!", true);
                return false; 
            }

            TaskParameter clarityDbParam = t.TaskParameters.Where(p => p.Name == "Clarity.Database").FirstOrDefault();
            if (clarityDbParam == null) 
            {
                t.AddToLog("Unable to run db export: no clarity database in parameters!", true);
                return false; 
            }

            t.AddToLog( $"Testing Database Connection {t.Server}: {clarityDbParam.Value}, {dbParam.Value} on task server: {Environment.MachineName}", true);
            String message = String.Empty;

            // Assigns _sqlDriver as a side effect, but Execute connects again and replaces it, so
            // this call serves only as a test.
            bool result = findDatabaseConnection(t.Server, clarityDbParam, dbParam, out message, out _sqlDriver); // uses the datasource only!

            // I wonder if this should be a task error, because if this node cannot run, we cannot complete the task. However, there is a potential infinite retry loop at the moment, because
            // the DR may not detect this)
            if (result == false) 
            {
                t.AddOneTimeClaimMessageToLog(Environment.MachineName, "Unable to connect to database on task server: " + Environment.MachineName + ". Details: " + message, true);
                Logger.WriteLine("Unable to connect to database on task server: " + Environment.MachineName + ". Details: " + message); 
            }

            return result;
        }

        /// <summary>
        /// Returns true only when every step of the export finishes. Export and database failures
        /// set ErrorMessage on the task and return false, while a missing document, a wrong scope
        /// or a missing project database parameter throws instead.
        /// </summary>
        public bool Execute(Task t)
        {
            DatabaseManager.InitializeTime();
            if (_doc == null) { throw new ApplicationException("The document has not been properly initialized from Revit!"); }

            if (t.Scope != Task.TaskScopeEnum.File) { throw new ApplicationException("This task only works with a Task Scope of 'File' - please re-configure - it must run on each FILE."); }

            // Must be set before the steps below, because generate, Export and the cleanup steps
            // log through _CurrentTask and read parameters through GetTaskParameter.
            _CurrentTask = t;

            Logger.WriteLine("Executing DBExport: " + t);

            // Parameters are dumped only when the minimal-export flag is YES; both the name and
            // the value are compared case-insensitively.
            if (t.TaskParameters.Any(ta => ta.Name.ToUpper() == "MINIMAL DATABASE EXPORT?" && ta.Value.ToUpper() == "YES"))
            {
                // Dump all parameters
                if (t.TaskParameters != null)
                {
                    foreach (var tp in t.TaskParameters)
                    {
                        Logger.WriteLine("  Task Parameter: " + tp.Name + "=" + tp.Value);
                    }
                }
            }

            // Unlike CanProcessTask, a missing project database parameter throws here rather than
            // returning false.
            TaskParameter dbParam = t.TaskParameters.Where(task => task.Name == "Clarity.ProjectDatabase").FirstOrDefault();
            if (dbParam == null)
            {
                throw new ArgumentException("The Clarity.ProjectDatabase parameter is not initialized!");
            }

            TaskParameter extModelId = t.TaskParameters.Where(task => task.Name == "Clarity.ExternalModelId").FirstOrDefault();

            // Over-ride these values without changing API-level infra because it doesn't want the changed public entry points.
            APIObjectList.ActiveDocumentTitle = Path.GetFileName(t.OriginalPath);
            // The shared list state takes its title and path from the task's OriginalPath, not
            // from the document's own PathName, so exported rows carry the path the task names.
            APIObjectList.ActiveDocumentPath = t.OriginalPath;
            Logger.WriteLine("Target: " + t.OriginalPath);

            RevitUtilities revUtil = new RevitUtilities(_doc, APIObjectList.ActiveDocumentTitle);
            APIObjectList.ActiveDocument = _doc;

            // Makes resource lookups on this thread use the same culture as the thread's
            // formatting.
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CurrentCulture;

            Logger.WriteLine("Starting RevitDBExport Process");

            TaskParameter clarityDbParam = t.TaskParameters.Where(p => p.Name == "Clarity.Database").FirstOrDefault(); 
            string message = String.Empty;

            // A null Clarity.Database parameter is handled inside findDatabaseConnection, which
            // returns false with a message. That makes the task fail here without reaching the try
            // block.
            if (!findDatabaseConnection(t.Server, clarityDbParam, dbParam, out message, out _sqlDriver)) // uses the datasource only!
            {
                t.ErrorMessage = "Database Error. DataSource: " + dbParam.Value + " Catalog: " + dbParam.Value + ". Exception: " + message;
                return false;
            }

            try
            {
                t.AddToLog( "Initializing Project Database", true);

                DatabaseConfig.Initialize(DatabaseType.SQLServer);
                // Must come before the DatabaseManager is built, because the manager takes
                // _tableInfo, and before generate, which fills the lists this creates.
                InitializeTableSchemaAndMetaData(t.Server);

                DatabaseManager databaseManager = new DatabaseManager(_tableInfo);
                // Only the value YES, in any case, turns skipping on; the default is No.
                databaseManager.SkipIncompatibleFields = (t.GetParameterValue("Skip Incompatible Fields", "No").ToUpper() == "YES");

                t.AddToLog("Ensuring lock on schema changes...", false);
                // Takes the schema-change lock before Create may alter tables in the same
                // database.
                databaseManager.EnsureAvailableForSchemaChange(_sqlDriver);     // SQL server lock

                databaseManager.Create(_sqlDriver, _doc, true);

                // The order matters. Elements are sorted into table lists first, then TransferData
                // reads and writes the rows and counts the rooms, and only after that are the
                // export time and the priority (which uses that count) reported.
                CategorizeElements();
                TransferData(_sqlDriver.CreateCommand(), true);
                updateModelExport(t);

                updateModelPriority(t);

                return true;
            }
            catch (ExportException ex)
            {
                String exInfo = "Export Error in Table: " + ex.TableInfo + " Element Info: " + ex.ElementInfo;
                Logger.WriteException(exInfo, ex );

                t.ErrorMessage = exInfo + " / " + ex.Message;
                t.ErrorNumber = 10; // indicates a serious error (as opposed to, say, an informational error). This allows the DR to do something predictable.

                if (ex.InnerException != null)
                {
                    // Only the inner exception's stack trace is appended; its message is not.
                    t.ErrorMessage += ex.InnerException.StackTrace;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException("Exception during processing", ex);

                t.ErrorMessage = "Exception: " + ex.GetType().Name + ": " + ex.Message + ": " + ex.StackTrace;
            }
            finally
            {
                // Clears the static task on both success and failure, so later parameter lookups
                // fall back to defaults.
                _CurrentTask = null;
            }

            return false;
        }

        // Trying to make these work like the other tasks... sharing is good.
        internal static String GetTaskParameter(String paramName, String defaultValue)
        {
            // Case-insensitive lookup on the running task that returns defaultValue when no task
            // is running or the name is absent. A parameter that is present with a null value
            // returns null.
            if (_CurrentTask == null)
            {
                return defaultValue;
            }

            TaskParameter param = _CurrentTask.TaskParameters.FirstOrDefault(p => p.Name.ToUpper() == paramName.ToUpper());

            if (param == null)
            {
                return defaultValue;
            }
            else
            {
                return param.Value;
            }
        }

        // Trying to make these work like the other tasks... sharing is good.
        internal static bool GetTaskParameter(String paramName, bool defaultValue)
        {
            // The default is turned into "True" or "False", so an absent parameter maps back to
            // it. Otherwise "true" or "yes", in any case, gives true, and any other text gives
            // false.
            String param = GetTaskParameter(paramName, defaultValue.ToString());

            return param.ToUpper() == true.ToString().ToUpper() || param.ToUpper() == "YES";
        }

        internal static TEnum GetTaskParameterEnum<TEnum>(String paramName, TEnum defaultValue)
            where TEnum : struct
        {
            // Enum.TryParse is case-sensitive here and ignores spaces only because they are
            // stripped below. For example, "Simple Distance" becomes "SimpleDistance", which must
            // match a member name exactly, and unparsable text returns the default.
            String param = GetTaskParameter(paramName, defaultValue.ToString());

            // Reached with null only when the parameter exists but has a null value, since a
            // missing one already returns the default's name.
            if (param == null) { return defaultValue; }

            // remove any spaces
            param = param.Replace(" ", "");

            TEnum parsedValue;

            if (Enum.TryParse<TEnum>(param, out parsedValue))
            {
                return parsedValue;
            }

            return defaultValue;
        }
  
        /// <summary>
        /// Reports this model's export start time to the task manager. Only a manager that
        /// implements ILocalModelInfoTaskManager is updated; for any other manager the mismatch is
        /// logged and the null-conditional call does nothing.
        /// </summary>
        private void updateModelExport(Task t)
        {
            // Model Export Time:
            Logger.WriteLine("Updating Model Export");
            ITaskManager taskManager = DistributedTasksFactory.GetTaskManager(t.Server, TaskManagerConsts.TaskServerProcessingTypes.Plugin.ToString(), (Action<String>)Logger.WriteLine);

            Logger.WriteLine("Updating Model Export Dates for " + t.Target + " to " + DatabaseManager.GetStartTime());

            if ( !(taskManager is ILocalModelInfoTaskManager))
            {
                Logger.WriteLine("Unable to cast task manager to ILocalMetricsTaskManager type!");
            }

            // A missing or empty ClarityModelId becomes Guid.Empty. Nonempty text that is not a
            // GUID makes the Guid constructor throw, and Execute's general catch turns that into a
            // failed task.
            String modelId = t.TaskParameters.FirstOrDefault( p=> p.Name == "Clarity.ClarityModelId")?.Value;
            String modelExtId = t.TaskParameters.FirstOrDefault( p=> p.Name == "Clarity.ModelExternalId")?.Value;

            // The ProjectExternalId and Project parameters must exist, because First throws
            // otherwise. Wait blocks until the update completes, so the timestamp is recorded
            // before Execute reports success.
            Logger.WriteLine("Updating Model Export sending values: " + modelExtId + ": " + modelId);

            (taskManager as ILocalModelInfoTaskManager)?.UpdateModelExport(
                t.TaskParameters.First(p => p.Name == "Clarity.ProjectExternalId").Value,
                t.TaskParameters.First( p=> p.Name == "Clarity.Project").Value,
                String.IsNullOrEmpty(modelId) ? Guid.Empty : new Guid(modelId),
                modelExtId,
                t.OriginalPath,
                DatabaseManager.GetStartTime()).Wait();
        }

        private void updateModelPriority(Task t)
        {
            Logger.WriteLine("Updating Model Priority");
            ITaskManager taskManager = DistributedTasksFactory.GetTaskManager(t.Server, TaskManagerConsts.TaskServerProcessingTypes.Plugin.ToString(), (Action<String>)Logger.WriteLine);

            // The base of 10 plus the room count from TransferData; for example, a model with 25
            // rooms gets priority 35, and a model with no Rooms table gets 10.
            int priority = 10 + _numDependentElements;

            Logger.WriteLine("Updating Model Priority for " + t.Target + " to " + priority );

            if (!(taskManager is ILocalModelInfoTaskManager))
            {
                Logger.WriteLine("Unable to cast task manager to ILocalMetricsTaskManager type!");
            }

            (taskManager as ILocalModelInfoTaskManager)?.UpdateModelPriority(
                t.TaskParameters.First(p => p.Name == "Clarity.ProjectExternalId").Value,
                t.Target, /* path acts as the model identifier (we have no model ID for FILE-scoped nodes) */
                priority);
        }

        /// <summary>
        /// tp expected to contain "Data Source=HOSTNAME\Sqlexpress;Initial Catalog=Project_DB;Integrated Security=True";
        /// </summary>
        /// <param name="centralServer">project server in case we need that</param>
        /// <param name="db">parameter holding the database server/instance</param>
        /// <param name="tp">parameter representing the project database</param>
        /// <param name="dbErrorMessage">any errors about missing or bad connection</param>
        /// <returns></returns>
        public static bool findDatabaseConnection(String centralServer, TaskParameter db, TaskParameter tp, out String dbErrorMessage, out SQLDriver driver)
        {
            // Builds the data source from the Clarity.Database parameter, swaps "(LOCAL)" for the
            // central server, and tries to connect. If that fails and the source names an
            // instance, it retries with only the host part, and the second attempt's message and
            // driver are the ones returned.
            if (db == null)
            {
                dbErrorMessage = "db parameter is NULL!";
                driver = null;
                return false;
            }

            String dataSource = String.Empty;

            if (db != null)
            {
                dataSource = getDBInstanceValue(db.Value);    // hostname\instance
            }

            // The replacement is made case-insensitively through a match evaluator, so
            // "(local)\SQLEXPRESS" with server HQ becomes "HQ\SQLEXPRESS", and characters such as
            // '$' in the server name are inserted literally rather than read as substitution
            // patterns.
            dataSource = Regex.Replace(dataSource, Regex.Escape("(LOCAL)"), m => centralServer, RegexOptions.IgnoreCase);

            dbErrorMessage = String.Empty;

            bool bConnect = false;
            // First Try with value specified in config file
            if (testDBConnect(dataSource, tp.Value, out dbErrorMessage, out driver))
            {
                Logger.WriteLine("Database connection is good.");
                bConnect = true;
            }
            // If Data Source value contains "\", Try without it
            else if (dataSource.Contains("\\"))
            {
                // For example, "HOST\SQLEXPRESS" is retried as "HOST". A source without a
                // backslash gets no second try.
                String basicSource = dataSource.Substring(0, dataSource.IndexOf('\\'));
                Logger.WriteLine("Trying alternate connection string");
                bConnect = testDBConnect(basicSource, tp.Value, out dbErrorMessage, out driver);
            }
            return bConnect;
        }

        // Parameter is hard to control, so this method will get the DB/Instance string out value, if it exists
        // and will return the ENTIRE string if the string isn't in a key/value pair format.
        public static String getDBInstanceValue(String p)
        {
            // Extracts the Data Source value when the text is in key/value form. For example,
            // "Data Source=HOST\SQLEXPRESS;Initial Catalog=X" yields "HOST\SQLEXPRESS", while a
            // bare "HOST" is returned unchanged. A null argument throws.
            if (p.ToUpper().Contains("DATA SOURCE="))
            {
                Regex r = new System.Text.RegularExpressions.Regex(@"Data Source=([^;]+)", RegexOptions.IgnoreCase);
                Match m = r.Match(p);
                if (m.Success)
                {
                    return m.Groups[1].Value;
                }
                else
                {
                    return p;
                }
            }
            else
            {
                return p;
            }
        }

        /// <summary>
        /// Builds the per-table metadata for this document and server, then the level-sorted list
        /// from it. Both must exist before generate, BuildDataSet, Export, UpdateDatabase and
        /// ClearGarbageRows run.
        /// </summary>
        private void InitializeTableSchemaAndMetaData(string server)
        {
            Logger.WriteLine("Initialize Tables....");
            _tableInfo = new TableInfoSet(_doc, server);
            _sortedTables = new TableLevelSet(_tableInfo);
        }

        /// <summary>
        /// Two passes over the whole document fill the same table lists: element types first, then
        /// instance elements. Releasing the list afterwards drops the reference to the large
        /// element collection.
        /// </summary>
        private void CategorizeElements()
        {
            Logger.WriteLine("Categorize Elements ...");

            _CurrentTask.AddToLog("Categorizing Elements...", true);

            // element types
            FilteredElementCollector elementTypeCollector = new FilteredElementCollector(_doc);
            elementTypeCollector.WhereElementIsElementType();        
            IList<Element> elements = elementTypeCollector.ToElements();
            generate(elements, true);

            // non-element types
            FilteredElementCollector elementCollector = new FilteredElementCollector(_doc);
            elementCollector.WhereElementIsNotElementType();
            elements = elementCollector.ToElements();
            generate(elements, false);
            elements = null;

            TraceTime();
        }

        /// <summary>
        /// Adds each element to every standard table whose resource id the export type accepts and
        /// that exists in _tableInfo, so one element can land in several tables. Each accepted
        /// custom table whose list is an ElementList is then offered the element through TryAppend.
        /// </summary>
        private void generate(IList<Element> elements, bool isElementType)
        {
            // Built once per call from the running task's "Minimal Database Export?" flag, which
            // chooses between the minimal and full table sets.
            DBExportType exportType = new DBExportType(GetTaskParameter("Minimal Database Export?", false) == true ? DBExportType.DBExportTypes.dbTypeMinimal : DBExportType.DBExportTypes.dbTypeAll);

            foreach (Element element in elements)
            {
                BuiltInCategory catType = ElementList.GetCategoryId(element);

                ElementList list = null;

                // for each possible table categorize
                foreach (string resId in ElementList.GenerateResourceIdsForTableName(element, catType, isElementType))
                {
                    // Categorize element and put it in arbitrary table as wherein
                    if (exportType.Process(resId.ToUpper()) && _tableInfo.ContainsKey(resId))
                    {
                        list = _tableInfo[resId].ObjectList as ElementList;
                        list.Append(element);
                    }
                }

                // for the custom tables.... note that it depends on PROCESS ELEMENTS = true
                foreach ( String resId in _tableInfo.CustomTableIds)
                {
                    if (exportType.Process(resId.ToUpper()))
                    {
                        list = _tableInfo[resId].ObjectList as ElementList;

                        if ( list != null)
                        {
                            list.TryAppend(element);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs in this order: load the existing rows, let each list write into the DataSet, push
        /// the inserts, updates and deletes, then remove stale rows. All of these steps share the
        /// one command builder returned by BuildDataSet.
        /// </summary>
        private void TransferData(Microsoft.Data.SqlClient.SqlCommand dbCommand, bool export)
        {
            Microsoft.Data.SqlClient.SqlCommandBuilder cmdBuilder = null;

            Logger.WriteLine("Transfer Data...");
            _CurrentTask.AddToLog("Collecting Element Data...", true);

            var dataSet = BuildDataSet(dbCommand, out cmdBuilder);

            Export(dataSet);

            UpdateDatabase(dataSet, cmdBuilder);

            ClearGarbageRows(dataSet, cmdBuilder);

            // we're done reading and writing, count the rooms
            _numDependentElements = 0;
            // Counted after all the writes and filtered by ModelRefId, so only this model's rooms
            // count toward the priority.
            if (dataSet.Tables.Contains("Rooms"))
            {
                _numDependentElements = dataSet.Tables["Rooms"].Select("ModelRefId=" + APIObjectList.ActiveDocumentId.ToString()).Length;
                _CurrentTask.AddToLog("Dependent Element(s): " + _numDependentElements.ToString(), true);
            }
        }

        /// <summary>
        /// Walks the tables from last level to first and deletes, in the DataSet, the rows each
        /// list reports as garbage, then pushes those deletes in a transaction per table. A failure
        /// is logged and rolled back for that table, and the loop moves on to the next.
        /// </summary>
        private void ClearGarbageRows(System.Data.DataSet dataSet, Microsoft.Data.SqlClient.SqlCommandBuilder cmdBuilder)
        {
            Logger.WriteLine("Clear Garbage Rows...");

            _CurrentTask.AddToLog("Clearing old/garbage data...", true);
            for (int i = _sortedTables.Count - 1; i >= 0; i--)
            {
                TableLevel tl = _sortedTables[i];
                TableInfo ti = _tableInfo[tl.TableId];
                APIObjectList list = ti.ObjectList;

                try
                {
                    // Rows already in Deleted state are left out, because calling Delete on such a
                    // row again throws.
                    List<System.Data.DataRow> rows = list.CollectGarbageRows().Where(r => r.RowState != DataRowState.Deleted).ToList();

                    if (rows.Count > 0)
                    {
                        Logger.WriteLine("Clearing " + rows.Count + " Garbage Rows for: " + ti.Name);

                        for (int j = 0; j < rows.Count; j++)
                        {
                            rows[j].Delete();
                        }

                        // Re-points the shared builder at this table so that Update generates its
                        // DELETE for the right table.
                        RefreshCmdBuilder(cmdBuilder, ti.Name);

                        Microsoft.Data.SqlClient.SqlTransaction dbTransaction = cmdBuilder.DataAdapter.SelectCommand.Connection.BeginTransaction();
                        cmdBuilder.DataAdapter.SelectCommand.Transaction = dbTransaction;

                        try
                        {
                            cmdBuilder.DataAdapter.Update(rows.ToArray());
                            dbTransaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLine("ClearGarbageRows [" + ti.Name + "] Exception: " + ex.Message);

                            // Work with Deleted rows...
                            for (int j = 0; j < rows.Count; j++)
                            {
                                if (rows[j].RowState == System.Data.DataRowState.Deleted)
                                {
                                    Logger.WriteLine("  row " + j + " is already deleted???");
                                }
                                else if (rows[j].HasErrors)
                                {
                                    Logger.WriteLine("  row: " + j + ":" + rows[j].ItemArray[0] + ": " + rows[j].RowError);
                                }
                            }

                            dbTransaction.Rollback();
                        }

                    }  // end if ( rows.Count > 0)
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("General exception during Cleanup of table " + ti.Name + ": " + ex.GetType().Name + ": " + ex.Message);
                }
            } // end for

            TraceTime();
        }


        /// <summary>
        /// Pushes each table's pending changes in sorted order, regenerating the commands and
        /// opening a transaction for each table. A failing table is rolled back, counted and
        /// skipped. ProjectDBFieldData goes last, and the finally block reports the error total to
        /// the task.
        /// </summary>
        private void UpdateDatabase(System.Data.DataSet dbSet, Microsoft.Data.SqlClient.SqlCommandBuilder cmdBuilder)
        {
            Logger.WriteLine("UpdateDatabase...");

            String tableName = null;
            int updateErrorCount = 0;

            foreach (TableLevel tl in _sortedTables)
            {
                tableName = RDBResource.GetTableName(tl.TableId);

                System.Data.DataTable dataTable = dbSet.Tables[tableName];

                if (dataTable != null)
                {
                    RefreshCmdBuilder(cmdBuilder, tableName);

                    // Selects only added, deleted and modified rows, so an unchanged table is
                    // skipped before any commands or transaction are created.
                    System.Data.DataRow[] changedRows = dataTable.Select(null, null, DataViewRowState.Added | DataViewRowState.Deleted | DataViewRowState.ModifiedCurrent | DataViewRowState.ModifiedOriginal);

                    if (changedRows.Length == 0)
                    {
                        continue;
                    }

                    // Regenerated after RefreshCmdBuilder so the commands match this table's
                    // columns. The timeout and transaction below are then set on these fresh
                    // command objects.
                    cmdBuilder.DataAdapter.InsertCommand = cmdBuilder.GetInsertCommand();
                    cmdBuilder.DataAdapter.UpdateCommand = cmdBuilder.GetUpdateCommand();
                    cmdBuilder.DataAdapter.DeleteCommand = cmdBuilder.GetDeleteCommand();

                    if (DBCommandTimeout >= 0)
                    {
                        cmdBuilder.DataAdapter.SelectCommand.CommandTimeout = DBCommandTimeout;
                        cmdBuilder.DataAdapter.InsertCommand.CommandTimeout = DBCommandTimeout;
                        cmdBuilder.DataAdapter.UpdateCommand.CommandTimeout = DBCommandTimeout;
                        cmdBuilder.DataAdapter.DeleteCommand.CommandTimeout = DBCommandTimeout;
                    }

                    // Each adapter command is enlisted because SqlClient refuses to run a command
                    // on a connection with a pending local transaction unless the command carries
                    // that transaction.
                    Microsoft.Data.SqlClient.SqlTransaction dbTransaction = cmdBuilder.DataAdapter.SelectCommand.Connection.BeginTransaction();
                    cmdBuilder.DataAdapter.SelectCommand.Transaction = dbTransaction;
                    cmdBuilder.DataAdapter.InsertCommand.Transaction = dbTransaction;
                    cmdBuilder.DataAdapter.UpdateCommand.Transaction = dbTransaction;
                    cmdBuilder.DataAdapter.DeleteCommand.Transaction = dbTransaction;

                    try
                    {
                        cmdBuilder.DataAdapter.Update(changedRows);
                        dbTransaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        updateErrorCount++;

                        Logger.WriteLine("[" + tableName + "]UpdateDatabase Exception: " + ex.Message);

                        // Scans the whole table and logs each row that has errors, using its first
                        // column value as an identifier.
                        for (int i = 0; i < dataTable.Rows.Count; i++)
                        {
                            if (dataTable.Rows[i].HasErrors)
                            {
                                Logger.WriteLine("  row: " + i + ":" + dataTable.Rows[i].ItemArray[0] + ": " + dataTable.Rows[i].RowError);
                            }
                        }

                        dbTransaction.Rollback();
                    }
                }

            }

            //-----------------------------------------
            // Update custom table last so that column can have an indication of "ok"/"error" with this operation!
            Microsoft.Data.SqlClient.SqlTransaction transaction = null;
            try
            {
                tableName = "ProjectDBFieldData";
                System.Data.DataTable dataTable = dbSet.Tables[tableName];

                // Returning from inside the try still runs the finally, so the error count and the
                // timing are reported even when this table is absent or unchanged.
                if (dataTable == null) { return; }

                RefreshCmdBuilder(cmdBuilder, tableName);

                System.Data.DataRow[] changedRows = dataTable.Select(null, null, DataViewRowState.Added | DataViewRowState.Deleted | DataViewRowState.ModifiedCurrent | DataViewRowState.ModifiedOriginal);

                if (changedRows.Length == 0)
                {
                    return;
                }

                cmdBuilder.DataAdapter.InsertCommand = cmdBuilder.GetInsertCommand();
                cmdBuilder.DataAdapter.UpdateCommand = cmdBuilder.GetUpdateCommand();
                cmdBuilder.DataAdapter.DeleteCommand = cmdBuilder.GetDeleteCommand();

                if (DBCommandTimeout >= 0)
                {
                    cmdBuilder.DataAdapter.SelectCommand.CommandTimeout = DBCommandTimeout;
                    cmdBuilder.DataAdapter.InsertCommand.CommandTimeout = DBCommandTimeout;
                    cmdBuilder.DataAdapter.UpdateCommand.CommandTimeout = DBCommandTimeout;
                    cmdBuilder.DataAdapter.DeleteCommand.CommandTimeout = DBCommandTimeout;
                }

                transaction = cmdBuilder.DataAdapter.SelectCommand.Connection.BeginTransaction();
                cmdBuilder.DataAdapter.SelectCommand.Transaction = transaction;
                cmdBuilder.DataAdapter.InsertCommand.Transaction = transaction;
                cmdBuilder.DataAdapter.UpdateCommand.Transaction = transaction;
                cmdBuilder.DataAdapter.DeleteCommand.Transaction = transaction;

                cmdBuilder.DataAdapter.Update(changedRows);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                updateErrorCount++;

                Logger.WriteLine("[" + tableName + "]UpdateDatabase Exception: " + ex.Message);

                if (transaction != null)
                {
                    transaction.Rollback();
                }
            }
            finally
            {
                if (updateErrorCount > 0 && _CurrentTask != null)
                {
                    _CurrentTask.AddToLog("NOTE: There were " + updateErrorCount + " database errors!", true);
                }

                TraceTime();
            }
        }

        /// <summary>
        /// Approach
        /// 
        ///   Create a table
        ///   
        ///   Open DB connection
        ///   
        ///   Load DataSet:
        ///      See: http://www.connectionstrings.com/sql-server
        ///   
        ///   Load Data
        ///   
        ///   Perform Update
        /// </summary>
        private void Export(DataSet dbSet)
        {
            // Visits every table in _tableInfo and, unless its name is in _TablesToSkip or
            // ProcessElements is false, has its object list write into the DataSet table of the
            // same name. Skipped and exported tables are numbered by separate zero-based counters,
            // so the third skipped table logs "Skipping Table 2".
            Logger.WriteLine("Exporting ...");

            Trace.Indent();

            TableInfo tabInfo = null;

            try
            {
                int tableCount = 0;
                int tableIgnored = 0;
                foreach (TableInfo ti in _tableInfo.Values)
                {
                    tabInfo = ti;

                    // Skip tables marked for skip or that should not have elements appended here
                    bool skipped = false;
                    String message = String.Empty;
                    if (_TablesToSkip.Contains(ti.Name) || ti.ProcessElements == false)
                    {
                        skipped = true;
                        message = String.Format("Skipping Table {0} : {1}", tableIgnored++, ti.Name);
                        String itemsStrip = string.Join(", ", _TablesToSkip);
                        Logger.WriteLine(String.Format("Skipping {0} because {1}", ti.Name, _TablesToSkip.Contains(ti.Name) ? ("table is in tables to skip " + itemsStrip) : "Process elements is false." ));
                    }
                    else
                    {
                        message = String.Format("Exporting Table {0} : {1}", tableCount++, ti.Name);
                    }

                    Logger.WriteLine(message);

                    // Dont show info for "custom" tables
                    if (ti.ProcessElements)
                    {
                        _CurrentTask.AddToLog(message, true);
                    }

                    if (!skipped)
                    {
                        DataTable dbTable = dbSet.Tables[ti.Name];
                        ti.ObjectList.Export(dbTable);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is rewrapped with the name of the table being exported and details
                // of APIObjectList.ActiveElement. Execute's first catch then reports this and sets
                // error number 10.
                ExportException e = new ExportException("An error occurred during export processing: " + ex.GetType().Name + ": " + ex.Message);
                Logger.WriteException("Error occurred during export", ex);

                if (tabInfo != null)
                {
                    e.TableInfo = tabInfo.Name;
                }

                e.ElementInfo = "";

                if (APIObjectList.ActiveElement != null)
                {
                    if (APIObjectList.ActiveElement.Category != null)
                    {
                        e.ElementInfo += "Category: " + APIObjectList.ActiveElement.Category.Name;
                    }

                    e.ElementInfo += " Name: " + APIObjectList.ActiveElement.Name + " Id: " + APIObjectList.ActiveElement.Id;

                    if (APIObjectList.ActiveElement is FamilyInstance)
                    {
                        FamilyInstance inst = APIObjectList.ActiveElement as FamilyInstance;
                        // For a family instance this cast yields null, so the symbol is fetched
                        // through GetTypeId below to add the family name.
                        FamilySymbol sym = APIObjectList.ActiveElement as FamilySymbol;

                        if (inst != null && APIObjectList.ActiveDocument != null)
                        {
                            ElementId elemId = inst.GetTypeId();

                            sym = APIObjectList.ActiveDocument.GetElement(elemId) as FamilySymbol;
                        }

                        if (sym != null && sym.Family != null)
                        {
                            e.ElementInfo += " Family: " + sym.Family.Name;
                        }
                    }
                }

                throw e;
            }

            Trace.Unindent();

            TraceTime();
        }

        /// <summary>
        /// Logs the time elapsed since the previous call and resets the mark, so each phase logs
        /// its own duration.
        /// </summary>
        private void TraceTime()
        {
            Logger.WriteLine("Time: [" + (DateTime.Now - _previousTime).ToString() + "]");
            _previousTime = DateTime.Now;
        }

        /// <summary>
        /// Creates one adapter and builder over the given command and fills a DataSet table for
        /// each TableInfo already present in the database, plus ProjectDBFieldData. The builder is
        /// handed back so later steps can reuse it by pointing it at one table at a time.
        /// </summary>
        private System.Data.DataSet BuildDataSet(Microsoft.Data.SqlClient.SqlCommand dbCommand, out Microsoft.Data.SqlClient.SqlCommandBuilder outCmdBuilder)
        {
            Logger.WriteLine("BuildDataSet...");

            System.Data.DataSet dataSet = new System.Data.DataSet("RDBLink");
            Microsoft.Data.SqlClient.SqlDataAdapter dataAdapter = new Microsoft.Data.SqlClient.SqlDataAdapter(dbCommand);
            Microsoft.Data.SqlClient.SqlCommandBuilder cmdBuilder = new Microsoft.Data.SqlClient.SqlCommandBuilder(dataAdapter);
            // Bracket quoting makes QuoteIdentifier produce [Name] in the SELECT and in the
            // generated commands, so table and column names with spaces or reserved words still
            // work.
            cmdBuilder.QuotePrefix = "[";
            cmdBuilder.QuoteSuffix = "]";

            Trace.Indent();
            String tableName = null;
            foreach (TableInfo ti in _tableInfo.Values)
            {
                if (_sqlDriver.TableExist(ti.Name))
                {
                    Logger.WriteLine("" + ti.Name);
                    tableName = ti.Name;
                    RefreshCmdBuilder(cmdBuilder, tableName);

                    // Fill names the DataSet table after the database table, which is how Export
                    // and UpdateDatabase find it later.
                    dataAdapter.Fill(dataSet, tableName);
                }
            }

            RefreshCmdBuilder(cmdBuilder, "ProjectDBFieldData");

            dataAdapter.Fill(dataSet, "ProjectDBFieldData");

            Trace.Unindent();
            outCmdBuilder = cmdBuilder;
            return dataSet;
        }

        /// <summary>
        /// Dependent on a bogus assembly.config - lovely.
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="dbName"></param>
        /// <param name="message"></param>
        /// <param name="driver"></param>
        /// <returns></returns>
        public static bool testDBConnect(String dataSource, String dbName, out String message, out SQLDriver driver)
        {
            // Reads the options, port, timeout and skip list from the DLL's .config file, builds a
            // connection string and tries to create the driver. Success returns true with an empty
            // message; any exception returns false with its type and message. Note that it also
            // sets the static timeout and the skip list on each call.
            ConfigFile.SetFile(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "RevitDBExport.dll.config"), false);   // not case sensitive (although set method overload is)
            String option = ConfigFile.GetValue("DatabaseOption", "Integrated Security=True");
            String dbPort = ConfigFile.GetValue("DatabasePort", "");
            String configCommandTimeout = ConfigFile.GetValue("CommandTimeout", "");

            int parsedCommandTimeout;
            // A missing or non-numeric CommandTimeout leaves the previous value, which starts at
            // -1.
            if (configCommandTimeout != null && !String.IsNullOrEmpty(configCommandTimeout) && Int32.TryParse(configCommandTimeout, out parsedCommandTimeout))
            {
                _dbCommandTimeout = parsedCommandTimeout;
                Logger.WriteLine("Command Timeout set to: " + _dbCommandTimeout);
            }

            // The check for the ENCRYPTED:: prefix is case-insensitive. The whole Password value,
            // prefix included, is passed to Decrypt and then replaced in place by the result.
            if (option.ToUpper().Contains("PASSWORD=ENCRYPTED::"))
            {
                Logger.WriteLine("Detected Encrypted Password in config, decrypting.");
                Regex r = new System.Text.RegularExpressions.Regex(@"Password=([^;]+)", RegexOptions.IgnoreCase);
                Match m = r.Match(option);
                if (m.Success) {
                    Logger.WriteLine("Decrypting password.");
                    String decPassword = Clarity.DistributedTasks.SecurityManager.Decrypt(m.Groups[1].Value); 
                    option = option.Replace(m.Groups[1].Value, decPassword);
                }
            }

            String dataSourceFinal = dataSource;
            if (!String.IsNullOrEmpty(dbPort)) // Later version of SQL Server no longer allow static ports to be configured
            {
                int port = 0;
                if (int.TryParse(dbPort, out port))
                {
                    // For example, source "HOST\SQLEXPRESS" with port 1433 becomes
                    // "HOST\SQLEXPRESS,1433". An unparsable port is logged and ignored.
                    dataSourceFinal = dataSource + "," + port;
                }
                else
                {
                    Logger.WriteLine("Invalid DBPort Specified: " + dbPort);
                }
            }

            String tablesToSkip = ConfigFile.GetValue("SkipTables", "");
            if (!String.IsNullOrEmpty(tablesToSkip))
            {
                // Entries are split on commas and not trimmed, so each one must match a TableInfo
                // name exactly.
                _TablesToSkip = new HashSet<string>(tablesToSkip.Split(','));
                Logger.WriteLine("Configured to Skip Tables: " + tablesToSkip);
            }

            // The Password value is masked before the options are logged.
            String loggedOption = Regex.Replace(option, @"Password=[^;]*", "Password=*****", RegexOptions.IgnoreCase);
            Logger.WriteLine("Trying connection to server: " + dataSourceFinal + " db: " + dbName + " options: " + loggedOption);
            // The result has the form "Data Source=source;Initial Catalog=dbName;" followed by the
            // option string.
            String connectionString = "Data Source=" + dataSourceFinal + ";" + "Initial Catalog=" + dbName + ";" + option;
            
            try
            {
                // A connection counts as good when the SQLDriver constructor does not throw.
                driver = new SQLDriver(connectionString);
                message = String.Empty;

                return true;
            }
            catch (Exception ex)  // test-case: an error should be caught and perhaps wrapped
            {
                Logger.WriteException("Testing db connection", ex);
                message = ex.GetType().Name + ": " + ex.Message;
                driver = null;

                return false;
            }
        }

        /// <summary>
        /// Points the shared adapter's SELECT at one table and refreshes the builder's schema, so
        /// the next Get*Command or Update targets that table. Every per-table step calls this first
        /// because a single builder serves all the tables.
        /// </summary>
        private void RefreshCmdBuilder(Microsoft.Data.SqlClient.SqlCommandBuilder cmdBuilder, string tableName)
        {
            cmdBuilder.DataAdapter.SelectCommand.CommandText = ("SELECT * FROM " + cmdBuilder.QuoteIdentifier(tableName));

            // 04/27: invoke DBCommandTimeOut initialized from dll configuration file
            if (DBCommandTimeout >= 0)
            {
                cmdBuilder.DataAdapter.SelectCommand.CommandTimeout = DBCommandTimeout;
            }

            cmdBuilder.RefreshSchema();
        }

        // exporting arbitrary view to make the document become the current in Revit's view
        private void exportArbitraryView()
        {
            // Exports one printable view as a 512-pixel JPEG to the temp folder. Any exception,
            // including getArbitraryView's when no view can be printed, is logged and not
            // rethrown.
            try
            {
                ImageExportOptions exportOptions = new ImageExportOptions
                {
                    ExportRange = ExportRange.SetOfViews,
                    FilePath = System.IO.Path.GetTempPath(),
                    HLRandWFViewsFileType = ImageFileType.JPEGLossless,
                    ImageResolution = ImageResolution.DPI_300,
                    ShadowViewsFileType = ImageFileType.JPEGLossless,
                    PixelSize = 512,
                    ZoomType = ZoomFitType.FitToPage,
                    FitDirection = FitDirectionType.Horizontal
                };

                ViewSet viewSet = getArbitraryView();	// chosen arbitrarily - there must be some views to export
                List<ElementId> idSet = new List<ElementId>();
                foreach (View view in viewSet)
                {
                    idSet.Add(view.Id);
                }

                exportOptions.SetViewsAndSheets(idSet);

                _doc.ExportImage(exportOptions);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Exception trying to print a view to make the document current: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a set holding the first view, in collector order, that can be printed, and
        /// throws when none can.
        /// </summary>
        private ViewSet getArbitraryView()
        {
            FilteredElementCollector viewCollector = new FilteredElementCollector(_doc);
            viewCollector.OfClass(typeof(View));

            List<View> views = viewCollector.ToElements().Cast<View>().ToList();
            foreach (View view in views)
            {
                if (view.CanBePrinted)
                {
                    ViewSet viewSet = new ViewSet();
                    viewSet.Insert(view);

                    return viewSet;
                }
            }

            throw new ApplicationException("No printable views in this model");
        }

    }

    #endregion // Task Plug-in

}
