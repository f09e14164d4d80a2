using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Clarity.AutoCADPlugins;
using Clarity.DistributedTasks;
using Clarity.PluginAPI.TaskErrorCodes;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Telsavia.PluginAPI;
using Xunit;

namespace Clarity.AcadTaskProcessor.Tests
{
    public class AutoCADPluginTests
    {
        private static string tempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "acadplugin_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // The script loads the add-in built for the CAD release found in the install path (its last year) from
        // beside the running program; when the add-in is not there the script is not written and the task fails
        // with a plug-in error.
        [Fact]
        public void ScriptGeneratorReadsTheReleaseYearAndStopsWithoutTheAddIn()
        {
            string folder = tempFolder();
            var generator = new ScriptGenerator(folder, "AutoCADPDF", 7, "Plan.dwg", @"C:\Program Files\Autodesk\AutoCAD 2024\accoreconsole.exe", null);
            Assert.Equal(2025, generator.GetCADYearFromInstallLocation(@"D:\Apps 2019\AutoCAD 2025\acad.exe"));

            var task = new Telsavia.PluginAPI.Task(TaskSerializer.DeSerialize(@"{ ""Id"": 7, ""TypeName"": ""AutoCADPDF"", ""TaskParameters"": [] }"));
            var ex = Assert.Throws<ClarityException>(() => generator.Generate("ClarityExportPDF", task));
            Assert.Equal(ClarityErrorCode.TaskPluginUnknownError, ex.ClarityErrorCode);
            // an install path without a release year does not stop the generator: it too looks for the add-in
            var yearless = new ScriptGenerator(folder, "AutoCADPDF", 7, "Plan.dwg", @"D:\Apps\AutoCAD\accoreconsole.exe", null);
            Assert.Equal(ClarityErrorCode.TaskPluginUnknownError, Assert.Throws<ClarityException>(() => yearless.Generate("ClarityExportPDF", task)).ClarityErrorCode);
            Assert.Empty(Directory.GetFiles(folder, "*.scr"));
            Directory.Delete(folder, true);
        }

        // The plug-in config's appSetting replaces the items of the named task parameter (trimmed, blanks
        // dropped); a parameter or setting that is not there leaves the configuration as it was.
        [Fact]
        public void ConfigXmlModifierReplacesTheParameterItemsFromTheAppSetting()
        {
            string configFile = Path.Combine(Path.GetDirectoryName(typeof(ConfigXmlModifier).Assembly.Location), "Clarity.AutoCADPlugins.dll.config");
            File.WriteAllText(configFile, @"<configuration><appSettings><add key=""AutoCADProducts"" value=""Any, Civil3D,,Plant3D "" /></appSettings></configuration>");
            try
            {
                string config = @"<TaskParameters><TaskParameter name=""AutoCAD Product""><Item name=""Any"" /></TaskParameter></TaskParameters>";
                string unchanged = config;
                ConfigXmlModifier.Replace(ref config, "AutoCAD Product", "AutoCADProducts");
                var doc = new XmlDocument();
                doc.LoadXml(config);
                Assert.Equal(new[] { "Any", "Civil3D", "Plant3D" },
                    doc.SelectNodes("/TaskParameters/TaskParameter[@name='AutoCAD Product']/Item").Cast<XmlNode>().Select(n => n.Attributes["name"].Value));

                string other = unchanged;
                ConfigXmlModifier.Replace(ref other, "AutoCAD Version", "AutoCADProducts");
                ConfigXmlModifier.Replace(ref other, "AutoCAD Product", "AutoCADVersions");
                Assert.Equal(unchanged, other);
            }
            finally
            {
                File.Delete(configFile);
            }
        }

        // Sheets are merged in the given order: each sheet's pages with its bookmarks under one bookmark named
        // after the sheet; a missing sheet is left out, and the merged sheets are deleted.
        [Fact]
        public void CombinePDFsMergesTheSheetsWithTheirBookmarks()
        {
            string folder = tempFolder();
            var sheets = new List<string> { makeSheet(folder, "A-101", "Plan"), Path.Combine(folder, "missing.pdf"), makeSheet(folder, "A-201", "Section") };
            string target = Path.Combine(folder, "Set.pdf");
            var log = new List<string>();

            new CombinePDFs(log.Add).CombineIntegratedPDFs(sheets, target, true);

            using (PdfDocument merged = PdfReader.Open(target, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(2, merged.PageCount);
                Assert.Equal(new[] { "A-101", "A-201" }, merged.Outlines.Select(o => o.Title));
                Assert.Equal("A-201_Section", merged.Outlines[1].Outlines[0].Title);
                Assert.Same(merged.Pages[1], merged.Outlines[1].DestinationPage);
            }
            Assert.Contains(log, l => l.Contains("Files not found") && l.Contains("missing.pdf"));
            Assert.False(File.Exists(sheets[0]));
            Directory.Delete(folder, true);
        }

        // A sheet with more pages than bookmarks (a plot whose later pages carry none) gives all its pages to the set.
        [Fact]
        public void CombinePDFsKeepsThePagesThatHaveNoBookmark()
        {
            string folder = tempFolder();
            var document = new PdfDocument();
            document.Outlines.Add("Detail", document.AddPage());
            document.AddPage();
            string sheet = Path.Combine(folder, "A-301.pdf");
            document.Save(sheet);
            string target = Path.Combine(folder, "Set.pdf");

            new CombinePDFs(m => { }).CombineIntegratedPDFs(new List<string> { sheet }, target, false);

            using (PdfDocument merged = PdfReader.Open(target, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(2, merged.PageCount);
                Assert.Equal("A-301_Detail", merged.Outlines[0].Outlines[0].Title);
            }
            Directory.Delete(folder, true);
        }

        private static string makeSheet(string folder, string name, string bookmark)
        {
            var sheet = new PdfDocument();
            sheet.Outlines.Add(bookmark, sheet.AddPage());
            string file = Path.Combine(folder, name + ".pdf");
            sheet.Save(file);
            return file;
        }
    }
}
