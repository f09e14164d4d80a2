/*
 * Exports the document's schedules to Excel workbooks through ExcelUtils, either one workbook per
 * schedule or one combined workbook with a sheet per schedule, optionally with XML metadata files
 * and zipped. Execute checks links, selects schedules with GetSchedules and drops title-block
 * revision schedules and templates. For each schedule, ProcessSection captures the header, body
 * and footer cells into ScheduleSectionData and CellData, and WriteSections writes them into the
 * current sheet, stacking the sections by row offset. The one ExcelUtils instance keeps its open
 * workbook across loop iterations: in combined mode the first schedule creates the file, later
 * ones add sheets, and the save happens after the loop. A failing schedule is logged and counted
 * while the rest continue; when zipping, CreateZip replaces the output list with the zip and
 * deletes the files it zipped.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Telsavia.RevitTaskPlugins.Print_Helpers;
using Clarity.TaskPlugInUtility;
using SpreadsheetGear;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telsavia.RevitTaskPlugins
{
    public class ScheduleExport : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Set by Initialize; Execute throws while it is null.
        /// </summary>
        private Document _doc = null;
        /// <summary>
        /// The "schedules" subfolder of the artifact folder; workbooks, XML files and the zip are
        /// all written here.
        /// </summary>
        private string _targetFolder = null;
        /// <summary>
        /// Set at the start of Execute so that log also writes to this task's log.
        /// </summary>
        private PluginAPI.Task _currentTask = null;

        public bool CanProcess(string taskType)
        {
            // Case-insensitive match; a null task type throws.
            if (taskType.ToUpper() == "SCHEDULEEXPORT")
            { 
                return true; 
            }

            return false;
        }

        public bool CanProcessTask(PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }

        /// <summary>
        /// Returns false only for a link problem, no matching schedules, or every schedule failing.
        /// Exceptions caught at the end still return true, so callers must read the task's error
        /// fields to see those failures.
        /// </summary>
        public bool Execute(PluginAPI.Task t)
        {
            // Registers the SpreadsheetGear license before ExcelUtils creates any workbook.
            SpreadsheetGear.Factory.SetSignedLicense("<SPREADSHEETGEAR_SIGNED_LICENSE>");
            _currentTask = t;
            if (_doc == null)
            {
                throw new Exception("The plugin has not been initialized with a document!");
            }
            log("Beginning ScheduleExport process...", true);
            string originalTitle = Path.GetFileName(t.OriginalPath);
            try 
            {
                if (MissingLinks.AreLinksOk(t, _doc) == false)
                {
                    // Returns without setting any error fields here.
                    return false;
                }
                string scheduleSet = TaskParameterUtilities.GetTaskParameterValue(t, "Schedule(s) to Export");
                // This query is deferred, so each Count() call and the foreach below run the
                // collector and filters again.
                IEnumerable<Element> schedules = GetSchedules(scheduleSet).Where(s => (s as ViewSchedule).IsTitleblockRevisionSchedule == false).Where(s => !(s as ViewSchedule).IsTemplate);

                // Only this exact string turns on combined mode; any other value gives one
                // workbook per schedule.
                bool combineVersions = TaskParameterUtilities.GetTaskParameterValue(t, "Excel Output") == "Single Excel File With All Schedules";
                bool zipFile = TaskParameterUtilities.GetTaskParameterBool(t, "Zip File(s)", false);
                string outputFilePath = null;

                ExcelUtils excelUtils = new ExcelUtils();
                List<string> outputFiles = new List<string>();
                int schedulesFailed = 0;
                log("Found " + schedules.Count().ToString() + " schedule(s)", true);
                bool includeXml = t.GetParameterBool("Include Schedule Metadata file", false);
                // An empty result counts as Completed when all schedules were requested, since
                // there was nothing to export, but as Failed when a specific name, wildcard or
                // expression matched nothing; both cases return false.
                if (schedules.Count() == 0)
                {
                    t.ErrorMessage = "There are no schedules to export.";
                    if (string.IsNullOrEmpty(scheduleSet) || scheduleSet.ToUpper() == "[ALL SCHEDULES]")
                    {
                        t.Status = PluginAPI.Task.TaskStatusEnum.Completed;
                    }
                    else
                    {
                        t.Status = PluginAPI.Task.TaskStatusEnum.Failed;
                    }
                    return false;
                }
                List<View> views = new List<View>();
                foreach (ViewSchedule viewSchedule in schedules)
                {
                    try
                    {
                        log("Collecting schedule sections: " + viewSchedule.Name,false);
                        ScheduleSectionData headers = ProcessSection(viewSchedule, SectionType.Header);
                        ScheduleSectionData body = ProcessSection(viewSchedule, SectionType.Body);
                        ScheduleSectionData footer = ProcessSection(viewSchedule, SectionType.Footer);
                        // In separate mode the template is expanded per schedule so names differ;
                        // in combined mode it is expanded at file level, so every schedule
                        // resolves to the same workbook name.
                        string excelTargetFileName = TaskParameterUtilities.GetTaskParameterValue(t, "Excel FileName"); 

                        if (combineVersions == false)
                        {
                            excelTargetFileName = RevitUtils.ParseViewFileName(excelTargetFileName, viewSchedule, _doc, originalTitle, t);
                        }
                        else
                        {
                            excelTargetFileName = RevitUtils.ParseFileName(excelTargetFileName, _doc, originalTitle, true, t);
                        }

                        string outputFileName = Path.Combine(_targetFolder, excelTargetFileName);
                        
                        // A new workbook is started for every schedule in separate mode, and only
                        // for the first schedule in combined mode (no file open yet); later
                        // combined schedules get a new sheet named after the schedule.
                        if (combineVersions == false || excelUtils.HasOpenFile() == false)
                        {
                            outputFiles.Add(Path.Combine(_targetFolder, excelTargetFileName));
                            excelUtils.NewFile(excelTargetFileName, viewSchedule.Name);
                            outputFilePath = outputFileName;
                        }
                        else
                        {
                            if (combineVersions)
                            {
                                excelUtils.AddSheet(viewSchedule.Name);
                                outputFilePath = outputFileName;
                            }
                        }

                        log("Exporting schedule: " + viewSchedule.Name, true);
                        // "Include Parameter Units" defaults to "Yes", which writes the schedule
                        // text as shown; any other value writes parsed numbers where the text
                        // parses.
                        WriteSections(new List<ScheduleSectionData>() { headers, body, footer }, TaskParameterUtilities.GetTaskParameterValue(t, "Include Parameter Units", "Yes") == "Yes", excelUtils);
                        excelUtils.AutofitColumn();
                        // In separate mode each workbook is saved at once; the optional metadata
                        // file reuses the workbook path with an .xml extension, e.g. "Doors.xlsx"
                        // becomes "Doors.xml".
                        if (combineVersions == false)
                        {
                            log("Saving schedule", true);
                            excelUtils.Save(_targetFolder);
                            if (includeXml == true)
                            {
                                log("Making XML metadata file for schedule", true);
                                string xmlPath = Path.ChangeExtension(outputFileName, "xml");
                                AssociateXml.CreateViewSheetXML(new List<View>() { viewSchedule }, _doc, xmlPath, "", "");
                                outputFiles.Add(xmlPath);
                            }
                        }
                        // Only schedules written without an exception are collected, for the
                        // combined metadata file.
                        views.Add(viewSchedule);
                    }
                    catch (Exception ex)
                    {
                        // The short message goes to the task log as public; the second call adds
                        // the stack trace for the journal and private log.
                        log("Error when processing schedule: " + viewSchedule.Name + " " + ex.Message, true);
                        log("Error when processing schedule: " + viewSchedule.Name + " " + ex.Message + " " + ex.StackTrace);
                        schedulesFailed++;

                    }
                }

                // Example: 4 schedules with 4 failures marks the task Failed and returns false;
                // with 4 schedules and 1 failure it continues below with a partial error message.
                if (schedulesFailed == schedules.Count())
                {
                    log("All schedules failed to export ending task.", true);
                    t.ErrorMessage = "Failed exporting schedules(more information in journal/logs).";
                    t.Status = PluginAPI.Task.TaskStatusEnum.Failed;
                    return false;
                }

                // A partial failure sets only the message; the status is left as is and the
                // successful outputs are still reported.
                if (schedulesFailed > 0)
                {
                    log(schedulesFailed.ToString() + " schedules failed exporting.", true);
                    t.ErrorMessage = "Failed exporting " + schedulesFailed.ToString() + " schedules(more information in journal/logs).";
                }
                string xmlFilePath = null;
                // Combined mode saves once after the loop and autofits the last sheet again. Its
                // metadata file covers every collected schedule and takes its path from the last
                // workbook path; when zipping, that XML stays out of the zip and is added next to
                // it.
                if (combineVersions)
                {
                    log("Saving schedule", true);
                    excelUtils.AutofitColumn();
                    excelUtils.Save(_targetFolder);
                    if (includeXml == true)
                    {
                        log("Making XML metadata file for schedule(s)", true);
                        xmlFilePath = Path.ChangeExtension(outputFilePath, "xml");
                        AssociateXml.CreateViewSheetXML(views, _doc, xmlFilePath, "", "");
                        if (zipFile == false)
                        {
                            outputFiles.Add(xmlFilePath);
                        }
                    }
                }

                string zipFileName = TaskParameterUtilities.GetTaskParameterValue(t, "ZIP Filename", "");

                if (zipFile)
                {
                    log("Creating zip of " + outputFiles.Count.ToString() + " file(s)...", true);
                    zipFileName = RevitUtils.ParseFileName(zipFileName, _doc, originalTitle, true, t);
                    // The zip replaces the Excel files in the outputs; CreateZip deletes the files
                    // it packed.
                    string filePath = CreateZip(t, zipFileName, outputFiles);
                    t.OutputFiles = new List<string>() { filePath };
                    if (string.IsNullOrEmpty(xmlFilePath) == false)
                    {
                        t.OutputFiles.Add(xmlFilePath);
                    }
                }
                else
                {
                    t.OutputFiles = outputFiles;
                }
            }
            catch(ClarityException ce) 
            {
                // A ClarityException carries its own error number and type, which are copied to
                // the task.
                t.ErrorMessage = ce.Message;
                t.Status = PluginAPI.Task.TaskStatusEnum.Failed;
                t.ErrorNumber = (int)ce.ClarityErrorCode;
                t.ErrorType = ce.ErrorType;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ae)
            {
                // Revit API exceptions are Serious; any other exception is Error and is also
                // journaled with its type and stack trace.
                t.ErrorType = PluginAPI.Task.TargetErrorType.Serious;
                t.ErrorMessage = ae.Message;
            }
            catch(Exception ex)
            {
                t.ErrorMessage = ex.Message;
                t.ErrorType = PluginAPI.Task.TargetErrorType.Error;
                log("Exception while processing Schedule Export Task: " + ex.GetType().Name + ": " + ex.Message + " Trace: " + ex.StackTrace);
            }

            return true;
        }

        /// <summary>
        /// Interprets the selection in order: empty or "[ALL SCHEDULES]" returns every schedule;
        /// text containing '=' is an expression filtered to schedules; text containing '*' is a
        /// wildcard name; anything else is an exact, case-insensitive name. Because of this order,
        /// "Type=Door*" is handled as an expression, "Door*" as a wildcard and "door schedule"
        /// matches "Door Schedule".
        /// </summary>
        private IEnumerable<Element> GetSchedules(string viewSet)
        {
            if (string.IsNullOrEmpty(viewSet) || viewSet.ToUpper() == "[ALL SCHEDULES]")
            {
                log("All Schedules...");
                FilteredElementCollector schedules = new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule));
                return schedules;
            }

            if (viewSet.Contains('='))
            {
                log("Retrieving views that match expression: " + viewSet, true);
                IEnumerable<View> filteredSchedules = ViewSetFinder.GetViewsFromExpression(_doc, viewSet, null).Where(v => v is ViewSchedule);
                return filteredSchedules;
            }

            if (viewSet.Contains("*"))
            {
                log("Returning views that match wildcard name " + viewSet, true);
                return RevitUtils.FilterByNameWithWildcard(new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).ToElements(), new List<string>() { viewSet });
            }

            log("Looking for specific view or sheet set...");
            return new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Where(schedule => schedule.Name.ToUpper() == viewSet.ToUpper());

        }

        /// <summary>
        /// Writes header, body and footer one after another. sectionStartRow grows by each written
        /// section's row count, so the body starts below the header rows; a null section is skipped
        /// without advancing.
        /// </summary>
        private void WriteSections(List<ScheduleSectionData> sections, bool formatNumbersAsText, ExcelUtils excelUtils)
        {
            int sectionStartRow = 0;
            foreach (ScheduleSectionData section in sections)
            {
                if (section != null)
                {
                    // Visible holds the section's HideSection value (see ProcessSection), so this
                    // branch writes the sections that are not hidden.
                    if (!section.Visible)
                    {
                        // We assume that the sections cells is in the right order!
                        foreach (CellData cell in section.Cells)
                        {
                            // Shifts merged-cell bounds into sheet rows. Example: header has 2
                            // rows and a body cell spans Top 0, Bottom 1, Left 3, Right 4; then
                            // top is 2, left 3, width 1, height 1, and the merge covers rows 2 to
                            // 3 and columns 3 to 4.
                            int top = cell.Boundaries.Top + sectionStartRow;
                            int left = cell.Boundaries.Left;
                            int width = Math.Abs(cell.Boundaries.Right - left);
                            int height = Math.Abs(cell.Boundaries.Bottom + sectionStartRow - top);

                            // write value
                            double formattedValue = 0;

                            // Empty cells get no value but still get alignment and merge below.
                            if (string.IsNullOrEmpty(cell.Value) == false)
                            {
                                bool canFormatNumber = false;
                                // This branch is used when the field has its own non-default
                                // formatting with a valid unit. Plain numeric text parses
                                // directly. Otherwise Revit parses the text with those options to
                                // an internal value, which is converted back to the field's
                                // display unit; e.g. "1000 mm" parses to about 3.28 internal feet
                                // and is written as 1000.
                                if (cell.CellFormatOptions != null && cell.CellFormatOptions.UseDefault == false && UnitUtils.IsMeasurableSpec(cell.CellUnit) && UnitUtils.IsValidUnit(cell.CellUnit, cell.CellFormatOptions.GetUnitTypeId()))
                                {
                                    ValueParsingOptions validationVp = new ValueParsingOptions();
                                    validationVp.SetFormatOptions(cell.CellFormatOptions);
                                    canFormatNumber = double.TryParse(cell.Value, out formattedValue);

                                    // Edge case where the schedule sees it as completely generic, but the formatting is actually a unit
                                    if (canFormatNumber == false)
                                    {
                                        canFormatNumber = Autodesk.Revit.DB.UnitFormatUtils.TryParse(_doc.GetUnits(), cell.CellUnit, cell.Value, validationVp, out formattedValue);
                                        if (canFormatNumber == true)
                                        {
                                            formattedValue = UnitUtils.ConvertFromInternalUnits(formattedValue, cell.CellFormatOptions.GetUnitTypeId());
                                        }
                                    }
                                }
                                else if (UnitUtils.IsMeasurableSpec(cell.CellUnit))
                                {
                                    canFormatNumber = double.TryParse(cell.Value, out formattedValue);

                                    // Edge case where the schedule sees it as completely generic, but the formatting is actually a unit
                                    if (canFormatNumber == false)
                                    {
                                        canFormatNumber = Autodesk.Revit.DB.UnitFormatUtils.TryParse(_doc.GetUnits(), cell.CellUnit, cell.Value, out formattedValue);
                                        if (canFormatNumber == true)
                                        {
                                            formattedValue = UnitUtils.ConvertFromInternalUnits(formattedValue, _doc.GetUnits().GetFormatOptions(cell.CellUnit).GetUnitTypeId());
                                        }
                                    }
                                }

                                // Numbers are written as numbers only when units are excluded and
                                // a parse succeeded; otherwise the cell gets the schedule's text
                                // unchanged.
                                if (formatNumbersAsText == false && canFormatNumber == true)
                                {
                                    excelUtils.WriteCell(top, left, formattedValue);
                                }
                                else
                                {
                                    excelUtils.WriteCell(top, left, cell.Value);
                                }

                            }
                            HAlign hAlign = GetHorizontalAlignment(cell.CellStyle.FontHorizontalAlignment);
                            VAlign vAlign = GetVerticalAlignment(cell.CellStyle.FontVerticalAlignment);
                            excelUtils.SetCellAlignment(top, left, hAlign, vAlign);
                            // Every cell is merged from its top-left to its shifted far corner; a
                            // single cell with zero width and height merges only with itself.
                            excelUtils.MergeCells(top, left, top + height, left + width);

                        }

                        sectionStartRow += section.NumberOfRows;
                    }
                }
            }
        }

        /// <summary>
        /// Captures every cell of one section in row-major order with its text, merged bounds,
        /// style, spec and, when the column index is within the visible fields, the format options
        /// of that field. Hidden fields are left out so that field indexes line up with visible
        /// columns; columns past the visible field count get null format options. Returns null when
        /// the table or section data is missing, and WriteSections skips such sections.
        /// </summary>
        private ScheduleSectionData ProcessSection(ViewSchedule schedule, SectionType sectionType)
        {
            log("Processing section: " + sectionType.ToString(),false);
            // Capture all data
            List<CellData> cells = new List<CellData>();

            // Get the table data.
            TableData tableData = schedule.GetTableData();
            if (tableData == null)
            {
                log("Schedule data for " + sectionType.ToString() + " does not exist!",false);
                return null;
            }

            // Get the section data for the header, to get the total of rows in order to calculate 
            // the positions of the cells.
            TableSectionData sectionData = tableData.GetSectionData(sectionType);
            if (sectionData == null)
            {
                log("Section data for " + sectionType.ToString() + " does not exist!",false);
                return null;
            }

            ScheduleDefinition definition = schedule.Definition;
            List<ScheduleField> shownFields = definition.GetFieldOrder().Select(id => definition.GetField(id)).Where(f => !f.IsHidden).ToList();
            int rows = sectionData.NumberOfRows;
            int columns = sectionData.NumberOfColumns;

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    ScheduleField se = null;
                    if (c < shownFields.Count)
                    {
                        se = shownFields[c];
                    }

                    FormatOptions formatOptions = se?.GetFormatOptions();

                    TableCellStyle cellStyle = sectionData.GetTableCellStyle(r, c);
                    ForgeTypeId cellSpec = sectionData.GetCellSpec(r, c);
                    TableMergedCell mergedCell = sectionData.GetMergedCell(r, c);

                    // get the text
                    string cellText = schedule.GetCellText(sectionType, r, c);
                    cells.Add(new CellData() { Value = cellText, Boundaries = mergedCell, CellStyle = cellStyle, CellUnit = cellSpec, CellFormatOptions = formatOptions });
                }
            }

            // Visible is filled from HideSection; WriteSections relies on this meaning.
            return new ScheduleSectionData() { NumberOfColumns = columns, NumberOfRows = rows, Cells = cells, Visible = sectionData.HideSection};
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // The task parameter definitions come from the embedded "ScheduleExport-Config.xml" in
            // this assembly's namespace.
            string taskParams = TaskProcessorOptions.ReadTaskConfigXML("ScheduleExport-Config.xml", "Telsavia.RevitTaskPlugins");
            plugIn.Set(new string[] { "ScheduleExport" }, taskParams, "File", "Create an excel file from the Revit model's schedule(s).", "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FSchedule_Export.htm", true, "", null, "CLOUD, REVIT, HYBRID", "Print/Export", "Schedule Export", false, "RVT");
        }

        public OpeningOptions GetOpenOptions(PluginAPI.Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        /// <summary>
        /// Must run before Execute, which throws without a document.
        /// </summary>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;

            // Set the file locations of everything we will be writing
            _targetFolder = Path.Combine(artifactFolder, "schedules");
        }
        /// <summary>
        /// Expands the zip name template without an original title and removes any existing zip at
        /// that path through the impersonation-aware delete. It then zips the listed files with a
        /// comment naming the target and local time, waits briefly, and deletes each source file,
        /// so only the zip remains in their place.
        /// </summary>
        protected string CreateZip(PluginAPI.Task t, string zipFilename, IList<string> filenames)
        {
            string finalZipFilename = RevitUtils.ParseFileName(zipFilename, _doc, null, true, t);
            log("Creating zip file: " + finalZipFilename, true);

            string zipfile = Path.Combine(_targetFolder, finalZipFilename);

            Clarity.SysUtils.SysIOExtension.DeleteFileImpersonating(zipfile, "pre-existing zip file", t.AddToLog, t.IsImpersonating());


            ZipTask.ZipFiles(filenames, zipfile, "Excels of " + t.Target + " from Clarity at " + DateTime.Now.ToString("G"));

            // Allow the file system to catch up...
            System.Threading.Thread.Sleep(100);

            foreach (string filename in filenames)
            {
                deleteFile(filename, "Created Excel");
            }

            return zipfile;

        }

        /// <summary>
        /// A file that is already missing is ignored; a failed delete is logged and does not stop
        /// the task.
        /// </summary>
        protected void deleteFile(string fullPath, string description)
        {
            try
            {
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
            }
            catch (Exception ex)
            {
                log("Error deleting " + description + " path: " + fullPath + ": " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Writes to the journal with a fixed prefix whenever a document is set, and to the task
        /// log whenever a task is current, passing isPublic through to AddToLog.
        /// </summary>
        private void log(string msg, bool isPublic = false)
        {
            if (_doc != null)
            {
                _doc.Application.WriteJournalComment("CLARITY:SCHEDULEEXPORT:" + msg, false);
            }

            if (_currentTask != null)
            {
                _currentTask.AddToLog(msg, isPublic);
            }
        }

        /// <summary>
        /// Left and Right map directly; any other style becomes Center.
        /// </summary>
        private HAlign GetHorizontalAlignment(HorizontalAlignmentStyle horizontal)
        {
            if (horizontal == HorizontalAlignmentStyle.Left)
            {
                return HAlign.Left;
            }
            else if (horizontal == HorizontalAlignmentStyle.Right)
            {
                return HAlign.Right;
            } 
            else
            {
                return HAlign.Center;
            }
        }

        /// <summary>
        /// Top and Bottom map directly; any other style becomes Center.
        /// </summary>
        private VAlign GetVerticalAlignment(VerticalAlignmentStyle vertical)
        {
            if (vertical == VerticalAlignmentStyle.Top)
            {
                return VAlign.Top;
            }
            else if (vertical == VerticalAlignmentStyle.Bottom)
            {
                return VAlign.Bottom;
            }
            else
            {
                return VAlign.Center;
            }

        }
    }
    /// <summary>
    /// Cells of one schedule section in row-major order, as built by ProcessSection; Visible holds
    /// the section's HideSection flag.
    /// </summary>
    class ScheduleSectionData
    {
        public List<CellData> Cells { get; set; }
        public int NumberOfRows { get; set; }
        public int NumberOfColumns { get; set; }
        public bool Visible { get; internal set; }
    }

    /// <summary>
    /// One schedule cell: its text, its merged bounds in section-local rows and columns, its style,
    /// its spec and the field format options used for number parsing.
    /// </summary>
    class CellData
    {
        public string Value { get; set; }
        
        public TableMergedCell Boundaries { get; set; }

        public TableCellStyle CellStyle { get; internal set; }
        public ForgeTypeId CellUnit { get; internal set; }
        public ForgeTypeId CellDisplayUnit { get; internal set; }
        public bool UseInternalFormat { get; internal set; }
        public FormatOptions CellFormatOptions { get; internal set; }
    }
}
