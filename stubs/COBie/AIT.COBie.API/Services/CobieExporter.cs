// Stand-in for the COBie extension's exporter: writes each exported sheet of an export model into the workbook at
// the export's file path (the template's copy, made from the template when missing): one worksheet per sheet, its
// columns in the first row, then its rows. A sheet the template lacks is added.
using System;
using System.IO;
using System.Linq;
using ADSK.AIT.COBie.API.DataModel;
using ClosedXML.Excel;

namespace ADSK.AIT.COBie.API.Services.Implementation
{
    public class CobieExporter
    {
        private readonly string _template;

        public CobieExporter(string template)
        {
            _template = template;
        }

        public void Export(ExportModel model, out string errorMessage)
        {
            errorMessage = null;
            var file = model.Config.FilePath;
            if (string.IsNullOrEmpty(file))
            {
                errorMessage = "No file to export to.";
                return;
            }
            if (!File.Exists(file))
                File.Copy(_template, file);
            using (var workbook = new XLWorkbook(file))
            {
                foreach (var sheet in model.Sheets.Where(s => s != null && s.Export))
                {
                    var name = sheet.Sheet.ToString();
                    var worksheet = workbook.Worksheets.TryGetWorksheet(name, out var existing) ? existing : workbook.Worksheets.Add(name);
                    var columns = sheet.Rows.SelectMany(r => r.Select(v => v.Key)).Distinct().ToList();
                    var first = model.Config.CreateNew ? 2 : worksheet.LastRowUsed()?.RowNumber() + 1 ?? 2;
                    if (model.Config.CreateNew)
                        worksheet.Clear();
                    for (var c = 0; c < columns.Count; c++)
                        worksheet.Cell(1, c + 1).Value = columns[c];
                    for (var r = 0; r < sheet.Rows.Count; r++)
                        foreach (var value in sheet.Rows[r])
                            worksheet.Cell(first + r, columns.IndexOf(value.Key) + 1).Value = value.Value;
                }
                workbook.Save();
            }
        }
    }
}
