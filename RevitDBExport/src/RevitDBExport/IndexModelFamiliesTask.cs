/*
 * Runs the model-families task against the open Revit document. After connecting to the database,
 * it builds a ContentModelIndexer for the task target, optionally prepares a dated HTML report
 * path under the artifact folder, picks the id under which metrics are stored, and runs the
 * indexer. Initialize must be called first to store the document and artifact folder that Execute
 * uses. Unlike the folder-indexing task, it reports success whenever the indexer finishes and
 * records per-family errors in the task's error message instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Revit.SDK.Samples.RDBLink.CS;
using RevitDBExport;

namespace RevitDBExport
{
	public class IndexModelFamiliesTask : Telsavia.PluginAPI.ITaskProcessor, Telsavia.RevitPluginAPI.IRevitPlugin 
	{
		#region ITaskProcessor Members
		
		/// <summary>
		/// Upper-cases before comparing, so any casing of the type name matches.
		/// </summary>
		public bool CanProcess(string taskType)
		{
			return (taskType.ToUpper() == "INDEXMODELFAMILIES");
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
				_currentTask = t;
				
				Logger.InitializeRevit(_doc.Application);
				
				SQLDriver sqlCon = getDatabaseConnection(t);
				if (sqlCon == null)
					throw new ApplicationException("Unable to get database connection!");
				
				string parentId = null;
				// Read for every task, unlike the folder task, which reads it only for project
				// scope.
				parentId = t.GetParameterValue("Clarity.ProjectExternalId");
				
				// Report generation defaults to on when its parameter is absent.
				var indexer = new ContentModelIndexer(_doc, sqlCon, t, parentId, t.Target, log) { Server = t.Server, GenerateReport = t.GetParameterBool("Generate Report", true) };
				
				if (indexer.GenerateReport)
				{
					// The yyyyMMdd stamp means repeated runs on one day target the same file name.
					// The Reports folder is created on demand.
					indexer.ReportFile = Path.Combine(_artifactPath, "Reports", "ContentReport" + DateTime.Now.ToString("yyyyMMdd") + ".html");
					string rptDir = Path.GetDirectoryName(indexer.ReportFile);
					if (!Directory.Exists(rptDir))
						Directory.CreateDirectory(rptDir);
				}
				indexer.GenerateMetrics = t.GetParameterBool("Generate Metrics", true);
				indexer.MetricId = t.AbsoluteTarget;
				if (t.TargetType != null && t.TargetType.ToUpper() == "REVITSERVER")
				{
					indexer.MetricId = t.GetParameterValue("CLARITY.MODELEXTERNALID");
				}
				if (t.TargetType == "BIM360DOCS")
				{
					var modelExternalId = t.TaskParameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.MODELEXTERNALID");
					if (modelExternalId != null)
						indexer.MetricId = "BIM360://" + modelExternalId.Value;
				}
				
				// Execute the Process.
				indexer.Execute();

                // Errors are recorded on the task, but Execute still returns true below.
                if (indexer.NumErrors > 0)
                {
                    t.ErrorType = Task.TargetErrorType.Script;
                    t.ErrorMessage = "Encountered " + indexer.NumErrors + " errors during processing of " + indexer.TotalFamilies + " Families. See task log.";
                }

                return true;
			}
			catch (ApplicationException appExcp)
			{
				// Only the message of an ApplicationException is kept; no stack trace is logged.
				t.ErrorMessage = appExcp.Message;
				return false;
			}
			catch (Exception ex)
			{
				// Unexpected exceptions are logged with the inner exception and stack trace before
				// falling through to return false.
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

		public void GetPlugInOptions(PlugIn plugIn)
		{
			var paramXML = "";
			// Adds a Worksets textbox defaulting to ALL as an extra platform parameter for this
			// FILE-scoped task.
			paramXML = "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>";
			plugIn.Set(new[] { "IndexModelFamilies" },
			           getConfig(), "FILE",
			           "After running the IndexFamilies task, determine the usage of families within each model.",
			           "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FContent_Management_-_Metrics_Tasks%2FIndex_Model_Families.htm",
			           false, "", paramXML, "REVIT", "Data", "Index Model Families", false, "RVT");
		}

		public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
		{
			_doc = doc;
			_artifactPath = artifactFolder;
		}
		#endregion
		
		/// <summary>
		/// Journal output needs a document, and task-log output is skipped when isPublic is false.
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
		/// A missing resource makes the StreamReader throw, which is logged and gives null.
		/// </summary>
		private string getConfig()
		{
			const string RESOURCE_NAME = "RevitDBExport.IndexModelFamiliesTask-Config.xml";
            try
            {
				var myStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(RESOURCE_NAME);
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
		/// Uses the same lookup as the folder task, but (LOCAL) is replaced case-insensitively
		/// without upper-casing the rest. The evaluator lambda inserts the server name literally,
		/// so a $ in it is not read as a substitution pattern.
		/// </summary>
		private Revit.SDK.Samples.RDBLink.CS.SQLDriver getDatabaseConnection(Task t)
		{
			var db = "RandRevit";

			var dbInstance = t.GetParameterValue("Clarity.Database");
			var newDBConnectStr = string.Empty;
			
			newDBConnectStr = TaskPlugin.getDBInstanceValue(dbInstance);

			newDBConnectStr = Regex.Replace(newDBConnectStr, Regex.Escape("(LOCAL)"), m => t.Server, RegexOptions.IgnoreCase);

			string errVal = string.Empty;
			SQLDriver sqlDriver = null;
			
			// Successful with the current configuration db string
			if (TaskPlugin.testDBConnect(newDBConnectStr, db, out errVal, out sqlDriver))
			{
				Logger.WriteLine("Database connection is good.");
			}
			// Possibly the config is wrong. Lets try with the Default Database instance to see if we can connect with that.
			else if (newDBConnectStr.Contains(@"\"))
			{
				// Retries with only the text before the first backslash, so SRV\INST falls back to
				// SRV. The second attempt's driver, possibly null, is returned.
				var defaultDatabaseName = newDBConnectStr.Substring(0, newDBConnectStr.IndexOf('\\'));
				Logger.WriteLine("Trying alternate connection string");
				TaskPlugin.testDBConnect(defaultDatabaseName, db, out errVal, out sqlDriver);
			}

			return sqlDriver;
		}

		public OpeningOptions OpenOptions(Task t)
		{
			return OpeningOptions.DefaultOpeningOptions();
		}
	}
}
