// Stand-in for the Model Checker add-in's services: reading checksets and exporting reports.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using ADSK.AIT.ModelChecker.API.DataModel;
using ClosedXML.Excel;

namespace ADSK.AIT.ModelChecker.API.Services
{
    public delegate void ProgressChangedDelegate(ProgressData progress);
}

namespace ADSK.AIT.ModelChecker.API.Services.Implementation
{
    public class PreBuiltOptionsService
    {
    }

    public class CheckSetProviderService
    {
        public CheckSetProviderService(PreBuiltOptionsService options)
        {
        }

        public CheckSet GetCheckSet(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The checkset file does not exist: " + path, path);
            }
            var root = XDocument.Load(path).Root;
            if (root == null || root.Name.LocalName != "CheckSet")
            {
                throw new InvalidDataException("Not a checkset: " + path);
            }
            var set = new CheckSet { Author = (string)root.Attribute("Author") ?? "", Description = (string)root.Attribute("Description") ?? "" };
            foreach (var c in root.Elements("Check"))
            {
                set.Checks.Add(new Check
                {
                    Name = (string)c.Attribute("Name") ?? "",
                    Category = (string)c.Attribute("Category") ?? "",
                    Parameter = (string)c.Attribute("Parameter") ?? "",
                    Value = (string)c.Attribute("Value"),
                });
            }
            return set;
        }
    }

    // One HTML file per checked model, named after the model, in the export folder.
    public class ReportExporterHtml
    {
        public void Export(ReportRun run, ExportOptions options)
        {
            Directory.CreateDirectory(options.ExportLocation);
            foreach (var file in run.FileResults)
            {
                var html = new StringBuilder();
                html.AppendLine("<html><head><meta charset=\"UTF-8\"></head><body>");
                html.AppendLine("<h2>Model Checker: " + WebUtility.HtmlEncode(file.FileName) + "</h2>");
                html.AppendLine("<p>" + WebUtility.HtmlEncode(run.CheckSet.Description) + " (" + WebUtility.HtmlEncode(run.CheckSet.Author) + "), " + run.Date.ToString("g") + "</p>");
                html.AppendLine("<p>Failed checks: " + file.FailCount + " of " + file.GetAllChecks().Count + "</p>");
                html.AppendLine("<table border='1'><tr><th>Check</th><th>Result</th><th>Failing elements</th></tr>");
                foreach (var check in file.GetAllChecks())
                {
                    html.AppendLine("<tr><td>" + WebUtility.HtmlEncode(check.Check.Name) + "</td><td>" + (check.Passed ? "Pass" : "Fail") + "</td><td>"
                        + (options.ExportLists ? string.Join(", ", check.FailingElementIds) : check.FailingElementIds.Count.ToString()) + "</td></tr>");
                }
                html.AppendLine("</table></body></html>");
                File.WriteAllText(Path.Combine(options.ExportLocation, Path.GetFileNameWithoutExtension(file.FileName) + ".html"), html.ToString(), Encoding.UTF8);
            }
        }
    }

    // A workbook with a sheet of the checks of each model (and a sheet of failing elements when lists are asked for).
    public class ReportExporterExcel
    {
        public void Export(ReportRun run, ExportOptions options)
        {
            using (var workbook = new XLWorkbook())
            {
                var summary = workbook.Worksheets.Add("Checks");
                summary.Cell(1, 1).Value = "Model";
                summary.Cell(1, 2).Value = "Check";
                summary.Cell(1, 3).Value = "Result";
                summary.Cell(1, 4).Value = "Failing elements";
                var row = 2;
                foreach (var file in run.FileResults)
                {
                    foreach (var check in file.GetAllChecks())
                    {
                        summary.Cell(row, 1).Value = file.FileName;
                        summary.Cell(row, 2).Value = check.Check.Name;
                        summary.Cell(row, 3).Value = check.Passed ? "Pass" : "Fail";
                        summary.Cell(row, 4).Value = check.FailingElementIds.Count;
                        row++;
                    }
                }
                if (options.ExportLists)
                {
                    var elements = workbook.Worksheets.Add("Elements");
                    elements.Cell(1, 1).Value = "Check";
                    elements.Cell(1, 2).Value = "Element Id";
                    row = 2;
                    foreach (var check in run.FileResults.SelectMany(f => f.GetAllChecks()))
                    {
                        foreach (var id in check.FailingElementIds)
                        {
                            elements.Cell(row, 1).Value = check.Check.Name;
                            elements.Cell(row, 2).Value = id;
                            row++;
                        }
                    }
                }
                workbook.SaveAs(options.ExportLocation);
            }
        }
    }
}
