// Stand-in for the Model Checker add-in's data model: checksets, the report of a run, export options, progress.
// A checkset file (the stand-in's own format):
//   <CheckSet Author="BIM team" Description="Project standards">
//     <Check Name="Walls have a Mark" Category="Walls" Parameter="Mark" Value="^W-" />
//   </CheckSet>
// A check fails for each element of the category whose parameter is empty (or does not match Value, a regex).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ADSK.AIT.ModelChecker.API.DataModel
{
    public class CheckSet
    {
        public string Author { get; set; } = "";
        public string Description { get; set; } = "";
        public IList<Check> Checks { get; } = new List<Check>();
    }

    public class Check
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string Parameter { get; set; }
        public string Value { get; set; }
    }

    public class CheckResult
    {
        public CheckResult(Check check, IList<long> failingElementIds)
        {
            Check = check;
            FailingElementIds = failingElementIds;
        }

        public Check Check { get; }
        public IList<long> FailingElementIds { get; }
        public bool Passed => FailingElementIds.Count == 0;
    }

    public class FileResult
    {
        private readonly IList<CheckResult> _checks;

        public FileResult(string fileName, IList<CheckResult> checks)
        {
            FileName = fileName;
            _checks = checks;
        }

        public string FileName { get; }

        public int FailCount => _checks.Count(c => !c.Passed);

        public IList<CheckResult> GetAllChecks() => _checks;
    }

    public class ReportRun
    {
        public ReportRun(CheckSet checkSet, IList<FileResult> fileResults)
        {
            CheckSet = checkSet;
            FileResults = fileResults;
            Date = DateTime.Now;
        }

        public CheckSet CheckSet { get; }
        public IList<FileResult> FileResults { get; }
        public DateTime Date { get; }
    }

    // Where an exporter writes (the HTML exporter: a folder; the Excel exporter: a file), and whether it lists
    // the failing elements.
    public class ExportOptions
    {
        public string ExportLocation { get; set; }
        public bool ExportLists { get; set; }
    }

    public class ProgressData
    {
        public string FileDescription { get; set; }
        public string StepDescription { get; set; }
        public double StepPercent { get; set; }
    }
}
