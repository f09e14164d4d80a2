// Stand-in for Clarity.DatasheetBatch's PrintDataSheets: prints the datasheets of a category into one PDF book.
// The items of a category are <Item> elements of DataSheets/<project id>/<category>.xml, their values in
// <Field name="..." value="..." />; each item gets a page (of the paper size) bookmarked with its name fields,
// after a table of contents page when asked for.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Clarity.DatasheetBatch
{
    public class PrintDataSheets
    {
        private readonly Controller _controller;
        private readonly DataSheetConfig _config;
        private SizeF _paperSize = new SizeF(8.5f, 11f);

        public PrintDataSheets(Controller controller, DataSheetConfig config)
        {
            _controller = controller;
            _config = config;
        }

        public Action<string, bool> LogFunction { get; set; }

        public bool DebugMode { get; set; }

        // The outcome of the last PrintAll.
        public DataSheetConst.StatusEnum Status { get; private set; }

        public int PrintCount { get; private set; }

        // The stand-in draws nothing on its pages, so it keeps no margins.
        public void SetMargin(double top, double bottom, double left, double right)
        {
        }

        /// <summary>Width and height in inches.</summary>
        public void SetPaperSize(SizeF size)
        {
            _paperSize = size;
        }

        public bool PrintAll()
        {
            var dataFile = Path.Combine(_controller.DataFolder, _config.Category + ".xml");
            if (!File.Exists(dataFile))
            {
                LogFunction?.Invoke("No datasheet data for " + _config.Category + ": " + dataFile, true);
                Status = DataSheetConst.StatusEnum.Failed;
                return false;
            }
            var items = XDocument.Load(dataFile).Root.Elements("Item")
                .Select(i => i.Elements("Field").ToDictionary(f => (string)f.Attribute("name"), f => (string)f.Attribute("value") ?? "", StringComparer.OrdinalIgnoreCase))
                .Where(matches).ToList();
            if (!string.IsNullOrEmpty(_config.Sort))
            {
                items = items.OrderBy(i => i.TryGetValue(_config.Sort, out var v) ? v : "", StringComparer.OrdinalIgnoreCase).ToList();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_controller.TargetFile)));
            using (var book = new PdfSharp.Pdf.PdfDocument())
            {
                book.Info.Title = expand(_config.TOCTitle ?? _config.Category, _config.Data);
                var contents = _config.IncludeTOC ? book.Outlines.Add(book.Info.Title, newPage(book), true) : null;
                foreach (var item in items)
                {
                    var page = newPage(book);
                    var name = expand(_config.ItemNameFields ?? "", item);
                    (contents?.Outlines ?? book.Outlines).Add(name, page);
                    PrintCount++;
                    if (DebugMode)
                    {
                        LogFunction?.Invoke("Printed datasheet " + name, false);
                    }
                }
                if (book.PageCount == 0)
                {
                    newPage(book);
                }
                book.Save(_controller.TargetFile);
            }
            LogFunction?.Invoke($"Printed {PrintCount} datasheet(s) of {_config.Category} to {_controller.TargetFile}", true);
            Status = DataSheetConst.StatusEnum.Completed;
            return true;
        }

        private PdfSharp.Pdf.PdfPage newPage(PdfSharp.Pdf.PdfDocument book)
        {
            var page = book.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromInch(_paperSize.Width);
            page.Height = PdfSharp.Drawing.XUnit.FromInch(_paperSize.Height);
            return page;
        }

        private bool matches(Dictionary<string, string> item)
        {
            foreach (var condition in (_config.Filter ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = condition.Split('=');
                if (parts.Length != 2 || !item.TryGetValue(parts[0].Trim(), out var value) || !string.Equals(value, parts[1].Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        private static string expand(string text, IDictionary<string, string> values) =>
            Regex.Replace(text, @"\[([^\]]+)\]", m => values.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
    }
}
