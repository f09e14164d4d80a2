// Stand-in for the BIM modeller's API: a print that is not printed to a file goes to the system's printer of the
// chosen name as a print job: the print's PDF is handed to the CUPS queue of that name (`lp -d <printer>`), which
// is the printers' stand-in (README: the ClarityPDF queue, whose cups-pdf back end writes the PDF in its folder).
using System.Diagnostics;
using System.IO;

namespace Autodesk.Revit.DB
{
    public partial class PrintManager
    {
        private bool printOnPrinter(PdfSharp.Pdf.PdfDocument pdf, int views)
        {
            var app = _document.Application;
            var file = Path.Combine(Path.GetTempPath(), "RevitPrint." + System.Guid.NewGuid().ToString("N") + ".pdf");
            pdf.Save(file);
            try
            {
                var start = new ProcessStartInfo("lp", $"-d \"{PrinterName}\" -t \"{_document.Title}\" \"{file}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                using (var lp = Process.Start(start))
                {
                    var output = lp.StandardOutput.ReadToEnd().Trim();
                    var error = lp.StandardError.ReadToEnd().Trim();
                    lp.WaitForExit();
                    app.WriteJournalComment(lp.ExitCode == 0
                        ? $"Printed {views} view(s) on {PrinterName}: {output}"
                        : $"The printer {PrinterName} refused the print of {views} view(s): {error}", true);
                    return lp.ExitCode == 0;
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                app.WriteJournalComment($"No printer {PrinterName} to print {views} view(s) on: {ex.Message}", true);
                return false;
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
