// Stand-in for the Model Checker add-in's Revit services: running a checkset on a model, and what the add-in
// keeps in the model (its project information's "Model Checker Checkset" and "Model Checker Results").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ADSK.AIT.Common.API.Services;
using ADSK.AIT.ModelChecker.API.DataModel;
using ADSK.AIT.ModelChecker.API.Services;
using Autodesk.Revit.DB;

namespace ADSK.AIT.ModelChecker.Revit.API.Services.Implementation
{
    public class RevitIniService
    {
        public RevitIniService(IIniService iniService, int revitVersion)
        {
        }
    }

    public class DocCheckRunner
    {
        private readonly Document _doc;

        public DocCheckRunner(Document doc, RevitIniService iniService)
        {
            _doc = doc;
        }

        public event ProgressChangedDelegate ProgressChanged;

        // Checks the model (the stand-in opens no links: checkAllLinks checks the host model only).
        public ReportRun Run(bool checkAllLinks, CheckSet checkSet)
        {
            var results = new List<CheckResult>();
            for (var i = 0; i < checkSet.Checks.Count; i++)
            {
                var check = checkSet.Checks[i];
                ProgressChanged?.Invoke(new ProgressData { FileDescription = _doc.Title, StepDescription = check.Name, StepPercent = 100.0 * i / checkSet.Checks.Count });
                var failing = new FilteredElementCollector(_doc).WhereElementIsNotElementType().ToElements()
                    .Where(e => e.Category != null && string.Equals(e.Category.Name, check.Category, StringComparison.OrdinalIgnoreCase))
                    .Where(e => !passes(e, check)).Select(e => e.Id.Value).ToList();
                results.Add(new CheckResult(check, failing));
            }
            return new ReportRun(checkSet, new List<FileResult> { new FileResult(_doc.Title, results) });
        }

        private static bool passes(Element element, Check check)
        {
            var value = element.LookupParameter(check.Parameter)?.AsValueString();
            return !string.IsNullOrEmpty(value) && (string.IsNullOrEmpty(check.Value) || Regex.IsMatch(value, check.Value));
        }
    }

    public class FileLocationRepository
    {
        private readonly Document _doc;

        public FileLocationRepository(Document doc) { _doc = doc; }

        public string GetCurrentFileLocation() => _doc.ProjectInformation?.LookupParameter("Model Checker Checkset")?.AsString();
    }

    public class ReportRunRepository
    {
        private readonly Document _doc;

        public ReportRunRepository(Document doc) { _doc = doc; }

        // Keeps the run's summary in the project information's "Model Checker Results", which the model must have.
        public void SaveRun(ReportRun run)
        {
            var parameter = _doc.ProjectInformation?.LookupParameter("Model Checker Results")
                ?? throw new InvalidOperationException("The model has no 'Model Checker Results' parameter to keep the results in.");
            var summary = run.Date.ToString("s") + ": " + string.Join("; ", run.FileResults.Select(f => f.FileName + " " + f.FailCount + "/" + f.GetAllChecks().Count + " checks failed"));
            Transaction transaction = null;
            if (!_doc.IsModifiable)
            {
                transaction = new Transaction(_doc, "Model Checker Results");
                transaction.Start();
            }
            parameter.Set(summary);
            transaction?.Commit();
        }
    }
}
