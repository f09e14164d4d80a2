// Stand-in for the CAD drawing program's own commands, as scripts and add-ins call them: setting a system variable
// (FILEDIA, SECURELOAD, CMDECHO), NETLOAD, QUIT, -EXPORT (to PDF: a page for each layout plotted) and NWCOUT (the
// Navisworks exporter's: the drawing's model-space entities, one line each). A file name given without a folder, and
// the one offered when the answer is blank, is taken in the program's current folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCADHost
{
    internal static class BuiltInCommands
    {
        private static readonly string[] SystemVariables = { "FILEDIA", "SECURELOAD", "CMDECHO" };

        internal static void AddTo(CommandLine commandLine)
        {
            foreach (string variable in SystemVariables)
            {
                if (!Application.SystemVariables.ContainsKey(variable))
                    Application.SystemVariables[variable] = 1;
                commandLine.Add(variable, () => setVariable(commandLine, variable));
            }
            commandLine.Add("NETLOAD", () => netload(commandLine));
            commandLine.Add("QUIT", () => commandLine.Quitting = true);
            commandLine.Add("-EXPORT", () => export(commandLine));
            commandLine.Add("NWCOUT", () => nwcout(commandLine));
        }

        private static void setVariable(CommandLine commandLine, string variable)
        {
            string value = commandLine.Answer("Enter new value for " + variable + " <" + Application.SystemVariables[variable] + ">: ");
            int number;
            if (!string.IsNullOrEmpty(value) && int.TryParse(value, out number))
                Application.SystemVariables[variable] = number;
            else if (!string.IsNullOrEmpty(value))
                Console.WriteLine("Requires an integer value.");
        }

        private static void netload(CommandLine commandLine)
        {
            string file = (commandLine.Answer("Assembly file name: ") ?? "").Trim().Trim('"');
            if (!File.Exists(file))
                throw new FileNotFoundException("Cannot load assembly. Error details: file not found: " + file, file);
            commandLine.Load(file);
        }

        // -EXPORT: file format [Dwf/dwfX/Pdf], plot area [Current layout/All layouts], detailed plot configuration
        // [Yes/No] (the stand-in plots each layout as it is), file name.
        private static void export(CommandLine commandLine)
        {
            Database db = commandLine.Document.Database;
            string format = keyword(commandLine.Answer("Enter file format [Dwf/dwfX/Pdf] <dwfX>: "), "dwfX", "Dwf", "dwfX", "Pdf");
            string area = keyword(commandLine.Answer("Enter plot area [Current layout/All layouts]<Current Layout>: "), "Current", "Current", "All");
            keyword(commandLine.Answer("Detailed plot configuration? [Yes/No] <No>: "), "No", "Yes", "No");
            List<Layout> layouts = db.Objects.OfType<Layout>().OrderBy(l => l.TabOrder)
                .Where(l => area == "All" ? !l.ModelType : l.LayoutName == db.CurrentLayout).ToList();
            string name = Path.GetFileNameWithoutExtension(commandLine.Document.Name) + (area == "All" ? "" : "-" + db.CurrentLayout) + "." + format.ToLowerInvariant();
            string file = fileName(commandLine.Answer("Enter file name <" + name + ">: "), name);
            if (format != "Pdf")
                throw new NotSupportedException("The stand-in exports PDF files only.");

            using (var pdf = new PdfSharp.Pdf.PdfDocument())
            {
                pdf.Info.Title = commandLine.Document.Name;
                foreach (Layout layout in layouts)
                {
                    var page = pdf.AddPage();
                    page.Orientation = PdfSharp.PageOrientation.Landscape;
                    pdf.Outlines.Add(layout.LayoutName, page);
                    Console.WriteLine("Plotting layout " + layout.LayoutName + " to " + file);
                }
                pdf.Save(file);
            }
        }

        private static void nwcout(CommandLine commandLine)
        {
            Database db = commandLine.Document.Database;
            string name = Path.GetFileNameWithoutExtension(commandLine.Document.Name) + ".nwc";
            string file = fileName(commandLine.Answer("Save As <" + name + ">: "), name);
            var transaction = db.TransactionManager.StartTransaction();
            var blocks = (BlockTable)transaction.GetObject(db.BlockTableId, OpenMode.ForRead);
            var model = blocks.Records.Select(id => (BlockTableRecord)id.Object).First(r => r.Name == BlockTableRecord.ModelSpace);
            var lines = new List<string> { "NWC " + Path.GetFileName(commandLine.Document.Name) };
            lines.AddRange(model.Entities.Select(id => id.Object.DxfName + " " + id.Object.Layer));
            File.WriteAllLines(file, lines);
            Console.WriteLine("Exported " + model.Entities.Count + " objects to " + file);
        }

        // An answer naming one of the keywords (by its start, with or without the leading "_"); blank takes the default.
        private static string keyword(string answer, string defaultKeyword, params string[] keywords)
        {
            string given = (answer ?? "").Trim().TrimStart('_');
            if (given.Length == 0)
                return defaultKeyword;
            string match = keywords.FirstOrDefault(k => k.StartsWith(given, StringComparison.OrdinalIgnoreCase));
            if (match == null)
                throw new ArgumentException("Invalid option keyword: " + answer);
            return match;
        }

        private static string fileName(string answer, string offered)
        {
            string given = (answer ?? "").Trim().Trim('"');
            return Path.GetFullPath(given.Length == 0 ? offered : given);
        }
    }
}
