/*
 * Compares each editable family in a Revit model against indexed standard content held in SQL
 * Server, then records how often each matched piece of content is used in this model. Execute
 * drives the run. setupDatabase loads two tables: the standards, which are corporate rows with no
 * ProjectId plus this project's rows, and the existing usage rows for this project and model.
 * testFamily then opens each family, classifies it into a FamilyContentResult and sets a usage
 * row's count. The optional HTML report and metrics read the shared _results list. updateDatabase
 * saves the changed usage rows in one transaction, and reIndex asks the content manager to rebuild
 * its index.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Revit.SDK.Samples.RDBLink.CS;
using System.Text.RegularExpressions;
using System.Text;
using System.IO;
using Telsavia.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.RevitTaskUtils;
using Clarity.DistributedTasks;
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using Clarity.SysUtils;

namespace RevitDBExport
{
    /// <summary>
    /// One instance serves one run. _totalFamilies and _results are never reset, so a second
    /// Execute call would add to the previous counts.
    /// </summary>
    internal class ContentModelIndexer
    {
        /// <summary>
        /// The caller sets these options before Execute. GenerateReport needs ReportFile as the
        /// output path. GenerateMetrics sends MetricId to Server, and reIndex always uses Server.
        /// </summary>
        internal bool GenerateReport { get; set; } = false;
        internal bool GenerateMetrics { get; set; } = false;
        internal string ReportFile { get; set; } = "";
        internal string ProjectId { get; set; } = "";
        internal string ModelPath { get; set; } = "";
        internal string MetricId { get; set; } = "";
        internal string Server { get; set; } = "";
        /// <summary>
        /// Counts the families whose processing threw. Execute resets it to zero at the start.
        /// </summary>
        internal int NumErrors { get; set; } = 0;

        internal int TotalFamilies => _totalFamilies;
        /// <summary>
        /// Counts every family attempted, including failed ones, and is the denominator of both the
        /// report percentages and the metric percentages.
        /// </summary>
        int _totalFamilies = 0;
        /// <summary>
        /// Holds one entry per successfully processed family; testFamily removes any partial
        /// entries when a family fails.
        /// </summary>
        List<FamilyContentResult> _results = new List<FamilyContentResult>();
        Document _doc;
        SQLDriver _sql;
        /// <summary>
        /// _standards is read only for lookups. _usage is edited in memory and written back by
        /// updateDatabase.
        /// </summary>
        DataTable _standards;
        DataTable _usage;
        Func<string, bool, bool> _logFunc;

        /// <summary>
        /// Kept from setupDatabase so that updateDatabase can derive insert, update and delete
        /// commands for the usage adapter.
        /// </summary>
        SqlCommandBuilder _cmdBuilder;
        Telsavia.PluginAPI.Task _task;

        internal ContentModelIndexer(Document doc, SQLDriver sql, Telsavia.PluginAPI.Task t, string projectId, string modelPath, Func<string, bool , bool> log)
        {
            _doc = doc;
            _sql = sql;
            ProjectId = projectId;
            ModelPath = modelPath;
            _logFunc = log;
            _task = t;
        }

        /// <summary>
        /// The order matters. The tables must be loaded before testFamily looks up standards and
        /// usage, and the report, the metrics and the database update all read what the loop
        /// produced. A failure in one family is logged and counted and the loop moves on, but
        /// failures in setupDatabase, updateDatabase or reIndex reach the caller.
        /// </summary>
        internal void Execute()
        {
			_logFunc("Setting up database...", true);
            setupDatabase();

            FilteredElementCollector famC = new FilteredElementCollector(_doc)
                .OfClass(typeof(Family));

            // Only editable families are kept, because testFamily opens each one with EditFamily,
            // which Revit refuses for families that are not editable.
            IList<Family> families = famC.Cast<Family>().Where(f => f.IsEditable).ToList();
            _logFunc("Preparing to examine " + families.Count.ToString() + " families",true);

			int iCnt = 0;
			NumErrors = 0;
            foreach (Family fam in families)
            {
				try
				{
	                // Counted before testFamily runs, so families that throw still count toward
	                // the totals.
	                _totalFamilies++;

					iCnt++;
					if (iCnt % 100 == 0) _logFunc("Processed " + iCnt.ToString() + " items.", true);
					testFamily(fam);
				}
				catch (Exception ex)
				{
					_logFunc("Exception while processing family: " + fam.FamilyCategory?.Name + ": " + fam.Name + " Id=" + fam.Id?.ToString(), true);
					_logFunc("Exception Info: " + ex.GetType().Name + ": " + ex.Message, true);
					NumErrors++;
				}

			}

            if (GenerateReport)
            {
                makeReport();
            }

            if (GenerateMetrics)
            {
                sendMetrics();
            }

            updateDatabase();
            reIndex();

        }
        /// <summary>
        /// Writes an HTML page that groups the results by match kind, lists each group's share of
        /// all families, and then adds a detail table. Errors are only logged, so the run goes on
        /// to metrics and the database update.
        /// </summary>
        void makeReport()
        {
            try
            {
                _logFunc("Writing Report...", true);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<HTML><HEAD></HEAD><BODY>");
                sb.AppendLine("<H2>Revit Content Comparison Report [Executed By VelbeDor Clarity]</H2>");
                sb.AppendLine("<H4>Model Info</H4>");
                sb.AppendLine("Model Name: " + ModelPath + "<br/>");
                sb.AppendLine("Date/Time: " + DateTime.Now.ToString() + "<br/>");
                

                // Groups are keyed by the enum name, such as "CorporateContent". A group appears
                // only if at least one result has that Match.
                Dictionary<string, List<FamilyContentResult>> fullDetails = new Dictionary<string, List<FamilyContentResult>>();
                foreach(FamilyContentResult fcr in _results)
                {
                    if(!fullDetails.ContainsKey(fcr.Match.ToString()))
                        fullDetails[fcr.Match.ToString()] = new List<FamilyContentResult>();
                    fullDetails[fcr.Match.ToString()].Add(fcr);
                }

                sb.AppendLine("<P>Match Counts</P>");
                sb.AppendLine("<ul>");
                foreach(KeyValuePair<string, List<FamilyContentResult>> fcrs in fullDetails)
                {
                    // For example, 30 results in a group out of 120 families gives 25.0%.
                    float pctMatch = ((float)fcrs.Value.Count / (float)_totalFamilies) * 100.0F;
                    sb.AppendLine("<li>" + fcrs.Key + ": " + fcrs.Value.Count.ToString() + " (" + pctMatch.ToString("F1") + "%)");
                }
                sb.AppendLine("</ul>");
                sb.AppendLine("<p>Details</p>");
                sb.AppendLine("<table border='1'><thead><tr><th>Match</th><th>Status</th><th>Category</th><th>Name</th><th>Message</th></tr></thead>");
                sb.AppendLine("<tbody>");
                foreach (KeyValuePair<string, List<FamilyContentResult>> fcrs in fullDetails)
                {
                    // Ordering by Status uses the enum's numeric values, so NotApplicable (0) rows
                    // come first and OutOfDate (4) rows come last within each group.
                    List<FamilyContentResult> lstRes = fcrs.Value
                        .OrderBy(s => s.Status)
                        .ThenBy(c => c.Category)
                        .ToList();
                    
                    foreach(FamilyContentResult fcr in lstRes)
                    {
                        sb.AppendLine("<tr><td>" + fcrs.Key + "</td><td>" + fcr.Status.ToString() + "</td><td>" + fcr.Category + "</td><td>" + fcr.Name + "</td><td>" + fcr.Message + "</td></tr>");
                    }
                }
				sb.Append("</tbody></table>");
                File.WriteAllText(ReportFile, sb.ToString());

            }catch(Exception ex)
            {
                _logFunc("Error Writing Report: " + ReportFile + ": " + ex.GetType().Name + ": " + ex.Message, true);
            }
        }
        /// <summary>
        /// A false return from ReIndexContent is only logged. An exception is logged with its stack
        /// trace and rethrown out of Execute.
        /// </summary>
        void reIndex()
        {
            try
            {
                _logFunc("Requesting a re-index of the content usage.", true);
                if (!ContentManager.GetContentManager(Server).ReIndexContent())
                {
                    _logFunc("NOTE: ReIndex was not successful... Check AdminWebServices logs...", true);
                }

            }
            catch (Exception ex)
            {
                _logFunc("Error while attempting to re-index the content", true); 
                _logFunc("Exception: " + ex.GetType().Name + ": " + ex.Message + " " + ex.StackTrace, false);
                throw;
            }
        }

        private void log(string ms)
        {
            _logFunc(ms, true);
        }

        /// <summary>
        /// Computes the share of each match kind and sends it with the model's file size and the
        /// Revit version. Any failure, including the missing-interface exception thrown below, is
        /// caught and logged, so Execute continues.
        /// </summary>
        void sendMetrics()
        {
            try
            {
                _logFunc("Sending Metrics...", true);               
                
               // Stays -1 unless getFileSize returns a value.
               long size = -1;

				size = RevitFileUtils.getFileSize(_doc, _task);
			
                // Math.Max keeps the divisor at least 1 when no families were found. For example,
                // 40 corporate matches out of 160 families gives 25%.
                float TotalMatches = (float)_results.Where(r => r.Match == FamilyContentResult.MatchEnum.CorporateContent).Count() / (float)Math.Max(_totalFamilies, 1) * 100.0F;
                float ProjectMatches = (float)_results.Where(r => r.Match == FamilyContentResult.MatchEnum.ProjectContent).Count() / (float)Math.Max(_totalFamilies, 1) * 100.0F;
                float NoMatches = (float)_results.Where(r => r.Match == FamilyContentResult.MatchEnum.Unmatched).Count() / (float)Math.Max(_totalFamilies, 1) * 100.0F;

                Dictionary<string, float> metrics = new Dictionary<string, float>();
                metrics.Add("% of Corporate Content", TotalMatches);
                metrics.Add("% of Project Content", ProjectMatches);
                metrics.Add("% of Unmatched Content", NoMatches);

                _logFunc("Sending in " + metrics.Count.ToString() + " Metrics...", true);


				var tm = DistributedTasksFactory.GetTaskManager(Server, "ClarityRevitTaskserver", (s) => { _logFunc(s, false); }, null);
				if (tm.TaskConfig != null)
				{
					_logFunc("Making sure that ModelId is in " + tm.TaskConfig.SendBIM360ModelIdentMethod + " format", false);
					// When the task configuration asks for the "CLD" identity format, MetricId is
					// converted through the task. If the conversion throws, the error is logged
					// and the old id is kept.
					if (tm.TaskConfig.SendBIM360ModelIdentMethod == "CLD")
					{
						try
						{
							string newModelId = _task.GetModelIdentFromTask(MetricId);
							if (newModelId != MetricId)
							{
								_logFunc("Changed Model Id to: " + newModelId + " from " + MetricId, false);
								MetricId = newModelId;
							}
						}
						catch (Exception exMId)
						{
							_logFunc("Encountered an exception figuring out the new ModelIdentifier? " + exMId.GetType().Name + ": " + exMId.Message, true);

						}
					}
				}
				// Sending needs the local model-info interface. If the task manager lacks it, the
				// exception thrown here lands in the catch below.
				if (!(tm is Clarity.DistributedTasks.Interfaces.ILocalModelInfoTaskManager))
                    throw new ClarityException("Unable to cast task manager to ILocalMetricsTaskManager type!", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.NullOrMissingParameters);
                (tm as Clarity.DistributedTasks.Interfaces.ILocalModelInfoTaskManager).SendModelMetrics(
                    MetricId, "TaskServer", _doc.Application.VersionNumber + "." + _doc.Application.VersionBuild, metrics, DateTime.UtcNow, size, _task.ClarityProjectId);

                
                _logFunc("Successfully sent in metrics...", true);
            }catch(Exception ex)
            {
                _logFunc("Error Sending Metrics: " + ex.GetType().Name + ": " + ex.Message, true);
            }
        }

        /// <summary>
        /// Opens the family's own document, finds the standard rows that share its category and
        /// file name, and sets the match kind and version status. It then sets the usage count of
        /// the chosen content row to the number of placed instances. On any failure it drops what
        /// it added to _results and rethrows, so Execute can count the error.
        /// </summary>
        void testFamily(Family f)
        {
            Document familyDoc = null;
            // Snapshot of the list size, so that the catch can remove exactly the results added
            // for this family.
            int resultCount = _results.Count;
            try
            {
                // EditFamily opens a separate family document; the finally block closes it without
                // saving.
                familyDoc = _doc.EditFamily(f);
                int catId = (int)f.FamilyCategoryId.AsLong();
                // For example, "Door Single" becomes "DOOR SINGLE.rfa". A name that already ends
                // in .rfa keeps an upper-case ".RFA".
                string filename = f.Name.ToUpper();
                if (!filename.ToUpper().EndsWith(".RFA"))
                    filename += ".rfa";
                // The version GUID and the save count are compared with the DocumentVersion and
                // NumberOfSaves columns of the standard rows.
                DocumentVersion ver = Document.GetDocumentVersion(familyDoc);

                DataRow[] rows = lookupStandard(catId, filename);
                if (rows == null || rows.Length == 0)
                {
                    _results.Add(new FamilyContentResult(f)
                    {
                        Match = FamilyContentResult.MatchEnum.Unmatched,
                        Status = FamilyContentResult.StatusEnum.NotApplicable,
                        Message = "This family does not exist in the defined central or project libraries."
                    });
                }
                else
                {
                    // Defaults to the first matching row. It is replaced by the row whose version
                    // GUID matched.
                    int contentId = (int)rows[0]["Id"];
                    FamilyContentResult fcr = new FamilyContentResult(f);
                    _results.Add(fcr);
                    if(rows.Length > 1)
                    {
                        fcr.Message = "Family Matches " + rows.Length + " items in the project/central libraries. ";
                    }
                    // Each row sets Match according to whether its ProjectId is null. The loop
                    // stops at the first row whose GUID matches. If none match, Status stays
                    // Unknown, Match reflects the last row, and the message collects one note per
                    // row.
                    foreach (DataRow row in rows)//learn over all the items that match this particular name/category
                    {
                        if (row["ProjectId"] == null || row["ProjectId"] == System.DBNull.Value)
                        {
                            fcr.Match = FamilyContentResult.MatchEnum.CorporateContent;
                        }
                        else
                        {
                            fcr.Match = FamilyContentResult.MatchEnum.ProjectContent;
                        }

                        //we know the name + category match...so now look at the DocumentVersion next...
                        if(ver.VersionGUID.ToString() == row["DocumentVersion"].ToString())
                        {
                            // For example, 12 saves against 10 in the standard gives Changed, 8
                            // against 10 gives OutOfDate, and 10 against 10 gives UpToDate.
                            if (ver.NumberOfSaves > (int)row["NumberOfSaves"])
                            {
                                fcr.Status = FamilyContentResult.StatusEnum.Changed;
                                fcr.Message += "# of Saves: " + ver.NumberOfSaves.ToString() + " vs " + row["NumberOfSaves"].ToString() + " in the standard content.";
                                contentId = (int)row["Id"];
                            }
                            if (ver.NumberOfSaves < (int)row["NumberOfSaves"])
                            {
                                fcr.Status = FamilyContentResult.StatusEnum.OutOfDate;
                                fcr.Message += "# of Saves: " + ver.NumberOfSaves.ToString() + " vs" + row["NumberOfSaves"].ToString() + " in the standard content.";
                                contentId = (int)row["Id"];
                            }
                            if (ver.NumberOfSaves == (int)row["NumberOfSaves"])
                            {
                                fcr.Status = FamilyContentResult.StatusEnum.UpToDate;
                                fcr.Message += "Exact Match.";
                                contentId = (int)row["Id"];
                            }
                        }
                        else
                        {
                            fcr.Status = FamilyContentResult.StatusEnum.Unknown;
                            fcr.Message += "Document Version: " + ver.VersionGUID.ToString() + " does not match standard: " + row["DocumentVersion"].ToString() + " in " + fcr.Match.ToString() + " ";
                        }

                        if (fcr.Status != FamilyContentResult.StatusEnum.Unknown)
                            break;
                    }

                    // Gets the usage row for this content, creating one in _usage if this model
                    // has none yet.
                    DataRow existingUsage = lookupExistingUsage(contentId);

                    // Builds an OR of one FamilyInstanceFilter per type of the family, so that
                    // instances of any of its types are counted.
                    ISet<ElementId> setIds = f.GetFamilySymbolIds();
                    List<ElementFilter> lstSymbols = new List<ElementFilter>();
                    foreach(ElementId eid in setIds)
                    {
                        lstSymbols.Add(new FamilyInstanceFilter(_doc, eid));
                    }
                    LogicalOrFilter symbolFilter = new LogicalOrFilter(lstSymbols);
                    int count = new FilteredElementCollector(_doc).WherePasses(symbolFilter).GetElementCount();

                    // Overwrites the stored count with this model's current count rather than
                    // adding to it.
                    existingUsage["UsageCount"] = count;
                }

            }
            catch(Exception ex)
            {
                _logFunc("Error handling content: " + f.Name + ": " + ex.GetType().Name + ": " + ex.Message, true);
                _results.RemoveRange(resultCount, _results.Count - resultCount);
                throw;
            }
            finally
            {
                if (familyDoc != null)
                    familyDoc.Close(false);
            }
        }

        /// <summary>
        /// Runs a DataTable filter expression in memory, not a query on the server. escapeSQL
        /// doubles any quote, so "DOOR'S.rfa" stays inside the literal as 'DOOR''S.rfa'.
        /// </summary>
        DataRow[] lookupStandard(int catId, string name)
        {
            return _standards.Select("CategoryId=" + catId.ToString() + " AND Filename='" + escapeSQL(name) + "'");
        }

        /// <summary>
        /// A newly created row is added to _usage in the Added state, so updateDatabase inserts it.
        /// A row that already exists is returned so that changing its count marks it for update.
        /// </summary>
        DataRow lookupExistingUsage(int contentId)
        {
            DataRow[] rows = _usage.Select("ContentId=" + contentId.ToString());
            if (rows == null || rows.Length == 0)
            {
                DataRow row = _usage.NewRow();
                _usage.Rows.Add(row);

                row["ContentId"] = contentId;
                row["ModelPath"] = ModelPath;
                row["ProjectId"] = ProjectId;
                row["UsageCount"] = 0;

                return row;
            }
            else
            {
                return rows[0];
            }
        }

        string escapeSQL(string input)
        {
            return input.Replace("'", "''");
        }

        /// <summary>
        /// Loads both tables through the shared connection. The usage adapter's command builder is
        /// kept for the later save.
        /// </summary>
        void setupDatabase()
        {
            string tablename = "RevitContent";
			SqlCommand com = _sql.CreateCommand();
			_standards = new DataTable(tablename);
			SqlDataAdapter adapterStandard = new SqlDataAdapter(com);
			SqlCommandBuilder standardCmdBuilder = new SqlCommandBuilder(adapterStandard);
			standardCmdBuilder.QuotePrefix = "[";
            standardCmdBuilder.QuoteSuffix = "]";

            // Selects the corporate content, which has a null ProjectId, plus the current
            // project's content. A null ProjectId is passed as an empty string.
            standardCmdBuilder.DataAdapter.SelectCommand.CommandText = "SELECT * FROM " + tablename + 
                " WHERE ProjectId IS NULL";
            standardCmdBuilder.DataAdapter.SelectCommand.CommandText += 
                " OR ProjectId=@projectId";
            standardCmdBuilder.DataAdapter.SelectCommand.Parameters.AddWithValue("@projectId", ProjectId ?? "");
            standardCmdBuilder.RefreshSchema();

            adapterStandard.Fill(_standards);
            // With no indexed content nothing can match, so this exception stops Execute before
            // any family is opened.
            if(_standards.Rows.Count == 0)
            {
                throw new ApplicationException("There is currently no indexed content for the firm or for this project. " +
                            "This task cannot be run until you have run the 'Index Families' task for either centralized content " +
                            "or project content first.");
            }

            tablename = "RevitContentUsage";
            com = _sql.CreateCommand();
            _usage = new DataTable(tablename);
			SqlDataAdapter adapterUsage = new SqlDataAdapter(com);
			_cmdBuilder = new SqlCommandBuilder(adapterUsage);
			_cmdBuilder.QuotePrefix = "[";
            _cmdBuilder.QuoteSuffix = "]";

            // Loads only the usage rows for this project and model path, so the later save touches
            // only those rows and the new ones.
            _cmdBuilder.DataAdapter.SelectCommand.CommandText = "SELECT * FROM " + tablename + 
                " WHERE ProjectId = @projectId AND modelPath = @modelPath";
            _cmdBuilder.DataAdapter.SelectCommand.Parameters.AddWithValue("@projectId", ProjectId ?? "");
            _cmdBuilder.DataAdapter.SelectCommand.Parameters.AddWithValue("@modelPath", ModelPath ?? "");

            adapterUsage.Fill(_usage);
        }

        void updateDatabase()
        {
			_logFunc("Updating database...", true);

            // Collects the added, deleted and modified rows; unchanged rows are skipped.
            DataRow[] changedRows = _usage.Select(null, null, DataViewRowState.Added |
                        DataViewRowState.Deleted |
                        DataViewRowState.ModifiedCurrent |
                        DataViewRowState.ModifiedOriginal);
            if(changedRows.Length == 0)
            {
                _logFunc("No data to update...", true);
                return;
            }

            _logFunc("Updating database for " + changedRows.Length.ToString() + " pieces of content.", true);

            // The builder derives these commands from the select command's schema.
            _cmdBuilder.DataAdapter.InsertCommand = _cmdBuilder.GetInsertCommand();
            _cmdBuilder.DataAdapter.UpdateCommand = _cmdBuilder.GetUpdateCommand();
            _cmdBuilder.DataAdapter.DeleteCommand = _cmdBuilder.GetDeleteCommand();

            // One transaction on the select command's connection covers all three commands, so the
            // rows are saved all or nothing. A failure rolls back and rethrows, and reIndex is
            // then never reached.
            SqlTransaction tran = _cmdBuilder.DataAdapter.SelectCommand.Connection.BeginTransaction();
            _cmdBuilder.DataAdapter.SelectCommand.Transaction = tran;
            _cmdBuilder.DataAdapter.InsertCommand.Transaction = tran;
            _cmdBuilder.DataAdapter.UpdateCommand.Transaction = tran;
            _cmdBuilder.DataAdapter.DeleteCommand.Transaction = tran;
            try
            {
                _cmdBuilder.DataAdapter.Update(changedRows);
                tran.Commit();
                _logFunc("Update Completed.", true);
            }catch(Exception ex)
            {
                _logFunc("Error updating database: " + ex.GetType().Name + ": " + ex.Message, true);
                tran.Rollback();
                throw;
            }
        }

    }
}
