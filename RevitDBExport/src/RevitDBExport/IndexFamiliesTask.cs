/*
 * Runs the index-families task. It expands the task's content folder list, where any entry ending
 * in .txt names a text file holding one folder per line. It then connects to the database and
 * hands each folder to a ContentIndexer that scans it and writes to that connection. Initialize
 * must run before Execute, because Execute reads the Revit document stored there, and both journal
 * and task logging go through the shared log helper. Family, error and update counts are summed
 * across folders, errors are appended to the task's error message, and the result reports whether
 * anything was updated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Revit.SDK.Samples.RDBLink.CS;
using RevitDBExport;

namespace RevitDBExport
{
    public class IndexFamiliesTask : Telsavia.PluginAPI.ITaskProcessor, Telsavia.RevitPluginAPI.IRevitPlugin
    {
        #region ITaskProcessor Members

        /// <summary>
        /// Compares the upper-cased type name, so "indexfamilies" and "IndexFamilies" both select
        /// this processor.
        /// </summary>
        public bool CanProcess(string taskType)
        {
            return (taskType.ToUpper() == "INDEXFAMILIES");
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        public bool Execute(Task t)
        {
            try
            {
            	// Stored first so log can write to this task's log even if a later step throws.
            	_currentTask = t;
            	
                Logger.InitializeRevit(_doc.Application);
                IList<string> folders = t.GetParamStringList("Content Folders");
                var allContentFolders = new List<string>();

                foreach (var f in folders)
                {
                    // Entries ending in .TXT in any case are expanded here. Each line of the file
                    // must be an existing folder, or the whole task fails with that line in the
                    // message, and a blank line fails Directory.Exists too.
                    if (f.ToUpper().EndsWith(".TXT"))
                    {
                        if (!File.Exists(f))
                            throw new ApplicationException("The specified TXT file containing folders did not exist! " + f);
                        foreach (var txtLine in File.ReadAllLines(f))
                        {
                            if (!Directory.Exists(txtLine))
                                throw new ApplicationException("The folder specified inside of the Text file was missing: " + txtLine);
                            allContentFolders.Add(txtLine);
                        }
                        continue;
                    }

                    // Plain folder entries are only checked for existence here and stay where they
                    // are in the original list.
                    if (!Directory.Exists(f))
                        throw new ApplicationException("The specified content folder: " + f + " does not exist.");
                }

                // The list is rebuilt only when some text file was expanded: text entries are
                // removed and their folders appended, so ["A", "list.txt"] with list.txt holding
                // "B" becomes ["A", "B"].
                if (allContentFolders.Count > 0)
                {
                    folders = folders.Where(f => !f.ToUpper().EndsWith(".TXT")).ToList();
                    foreach (var line in allContentFolders)
                        folders.Add(line);
                }

                SQLDriver sqlCon = getDatabaseConnection(t);
                if (sqlCon == null)
                    throw new ApplicationException("Unable to get database connection!");

                int familiesIndexed = 0;
                int errors = 0;
                int updated = 0;
                string parentId = null;

                // Only project-scoped tasks link the indexed entries to a project external id;
                // other scopes pass null.
                if (t.Scope == Task.TaskScopeEnum.PROJECT)
                    parentId = t.GetParameterValue("Clarity.ProjectExternalId");

                foreach (var folder in folders)
                {
                    // A new indexer is made per folder, each sharing the same connection and log.
                    // Force Rescan and Clean Old Entries default to false when absent, and
                    // thumbnails are always extracted.
                    ContentIndexer indexer = new ContentIndexer(_doc.Application, sqlCon, folder, parentId, log)
                    {
                        ForceRescan = t.GetParameterBool("Force Rescan", false),
                        CleanupOldEntries = t.GetParameterBool("Clean Old Entries", false),
                        ExtractThumbnails = true,
                    };
                    // Trimmed so a value of only spaces becomes empty.
                    indexer.CustomParameter = t.GetParameterValue("Custom Parameter", "").Trim();

                    indexer.Execute();

                    familiesIndexed += indexer.FamilyCount;
                    errors += indexer.ErrorCount;
                    updated += indexer.UpdatedCount;

                    // Messages accumulate across folders, each ending in a space so they read as
                    // consecutive sentences, and the loop still goes on to the next folder.
                    if (indexer.ErrorCount > 0)
                    {
                        t.ErrorType = Task.TargetErrorType.Script;
                        t.ErrorMessage = t.ErrorMessage + "Encountered " + indexer.ErrorCount + " errors processing " + folder + ". ";
                    }
                }

                // Finding no families in any folder is a failure even when no indexer reported
                // errors, and it replaces any accumulated error text.
                if (familiesIndexed == 0)
                {
                    t.ErrorMessage = "There were no families found in the specified folder(s).";
                    t.ErrorType = Task.TargetErrorType.Script;
                    return false;
                }

                // Families found but none updated returns false, for example 10 families all
                // unchanged, and any per-folder error text set above is kept.
                return (updated > 0);
            }
            catch (ApplicationException appExcp)
            {
                // The validation failures thrown above land here, and only their message is kept,
                // without logging a stack trace.
                t.ErrorMessage = appExcp.Message;
                return false;
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged with the inner exception and stack trace, then
                // control falls through to the final return false.
                string msg = "Unexpected Error: " + ex.GetType().Name + ": " + ex.Message;
                t.ErrorMessage = msg;
                log(msg);
                if (ex.InnerException != null)
                    log(" ==> Inner: " + ex.InnerException.GetType()?.ToString() + ": " + ex.InnerException.Message);
                log(ex.StackTrace);
            }

            return false;
        }
        #endregion

        #region IRevitPlugin Members

        /// <summary>
        /// Registers the task name with its embedded XML configuration and the SERVER and PROJECT
        /// scopes it may run under.
        /// </summary>
        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(new[] { "IndexFamilies" },
                getConfig(), "SERVER,PROJECT",
                "Scan the given folders for Revit content and index the information in the Clarity database.",
                "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FContent_Management_-_Metrics_Tasks%2FIndex_Families.htm",
                false, "", "", "REVIT", "Data", "Index Families", false,"");


        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _artifactPath = artifactFolder;
        }

        #endregion

        /// <summary>
        /// Writes to the Revit journal when a document is set, and to the current task's log unless
        /// isPublic is false. It always returns true.
        /// </summary>
        private bool log(string msg, bool isPublic=true)
        {
            if (_doc != null)
                _doc.Application.WriteJournalComment(msg, false);
            if (_currentTask != null && isPublic)
                _currentTask.AddToLog(msg, true);
            
            return true;
        }

        #region Properties
        private string _artifactPath;
        private Autodesk.Revit.DB.Document _doc;
        private Task _currentTask;
        #endregion

        #region Helper Functions

        /// <summary>
        /// Reads the embedded configuration resource. If the resource is missing, the StreamReader
        /// constructor throws on the null stream, which is logged and turns into a null return.
        /// </summary>
        private string getConfig()
        {
            const string RESOURCE_NAME = "RevitDBExport.IndexFamiliesTask-Config.xml";
            try
            {
                var myStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(RESOURCE_NAME);
                string returnValue = null;

                using (var reader = new StreamReader(myStream))
                    returnValue = reader.ReadToEnd();

                return returnValue;
            }
            catch (Exception ex)
            {
                Logger.WriteException("Exception during configuration", ex);
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Looks up the connection string for the task's database parameter, upper-cases it,
        /// substitutes the task server for (LOCAL), and tests it against a fixed database name.
        /// </summary>
        private Revit.SDK.Samples.RDBLink.CS.SQLDriver getDatabaseConnection(Task t)
        {
            var db = "RandRevit";

            var dbInstance = t.GetParameterValue("Clarity.Database");
            var newDBConnectStr = string.Empty;

            newDBConnectStr = TaskPlugin.getDBInstanceValue(dbInstance);

            newDBConnectStr = newDBConnectStr.ToUpper();
            newDBConnectStr = newDBConnectStr.Replace("(LOCAL)", t.Server);

            string errVal = string.Empty;
            SQLDriver sqlDriver = null;

            // Successful with the current configuration db string
            if (TaskPlugin.testDBConnect(newDBConnectStr, db, out errVal, out sqlDriver))
            {
                Logger.WriteLine("Database connection is good: " + newDBConnectStr);
            }
            // Possibly the config is wrong. Lets try with the Default Database instance to see if we can connect with that.
            else if (newDBConnectStr.Contains(@"\"))
            {
                // After a failed first attempt, only the part before the first backslash is
                // retried, dropping the instance name. For example, (local)\sqlexpress on server
                // BUILD01 becomes BUILD01\SQLEXPRESS and then BUILD01.
                var defaultDatabaseName = newDBConnectStr.Substring(0, newDBConnectStr.IndexOf('\\'));
                Logger.WriteLine("Trying alternate connection string");
                TaskPlugin.testDBConnect(defaultDatabaseName, db, out errVal, out sqlDriver);
            }
            
            // Null when both attempts fail, or when the failing string had no backslash; Execute
            // turns that into an ApplicationException.
            return sqlDriver;
        }

        /// <summary>
        /// Gives the same default options as GetOpenOptions.
        /// </summary>
        public OpeningOptions OpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }
    }
}
