/*
 * A dialog that gathers diagnostics for the task server and either sends them to support with the
 * user's details or writes them to a zip archive. Collect is the single source for both paths: it
 * gets the settings and machine report from the controller and the latest tray log files from a
 * log collector. SaveArchive writes the description, settings and report into one text entry and
 * adds each log file once. Send failures are shown to the user and leave the dialog open, so the
 * archive can be saved instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ClarityTaskService;
using static Clarity.SysUtils.ProgramDataUtils;

namespace ClarityClient.UI
{
    /// <summary>
    /// Collects the task server's diagnostics (its settings, a machine report, the tray's latest logs) and sends
    /// them to support, or saves them as a zip archive.
    /// </summary>
    internal class DiagnosticsForm : Form
    {
        /// <summary>
        /// Name of the text entry in the archive that holds the description, settings and report.
        /// </summary>
        internal const string DetailsEntry = "Diagnostics.txt";
        private const string SupportEmail = "support@diagnostics.example";

        private readonly Controller _controller;
        private readonly TextBox tbFirstName = new TextBox();
        private readonly TextBox tbLastName = new TextBox();
        private readonly TextBox tbEmail = new TextBox();
        private readonly TextBox tbCase = new TextBox();
        /// <summary>
        /// The description box is the only multiline one; the layout loop gives it a taller row.
        /// </summary>
        private readonly TextBox tbDescription = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical };

        internal DiagnosticsForm(Controller controller)
        {
            _controller = controller;
            Text = "Send Diagnostics";
            ClientSize = new Size(420, 330);
            StartPosition = FormStartPosition.CenterParent;
            // Rows start at y=12 and advance 28 pixels for a single-line box and 140 for the
            // description: 12, 40, 68, 96 and 124, so the buttons sit at y=264 inside the
            // 330-pixel-high client area.
            var y = 12;
            foreach (var (label, box) in new[] { ("First Name:", tbFirstName), ("Last Name:", tbLastName), ("Your Email:", tbEmail), ("Existing Case:", tbCase), ("Description:", tbDescription) })
            {
                Controls.Add(new Label { Text = label, Location = new Point(12, y + 3), AutoSize = true });
                box.Location = new Point(110, y);
                box.Size = new Size(298, box.Multiline ? 130 : 20);
                Controls.Add(box);
                y += box.Multiline ? 140 : 28;
            }
            var btnSend = new Button { Text = "&Send", Location = new Point(171, y) };
            btnSend.Click += btnSend_Click;
            var btnSave = new Button { Text = "Sa&ve...", Location = new Point(252, y) };
            btnSave.Click += btnSave_Click;
            var btnClose = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(333, y) };
            Controls.AddRange(new Control[] { btnSend, btnSave, btnClose });
            // Pressing Esc triggers the Close button, which closes the dialog through its Cancel
            // result.
            CancelButton = btnClose;
        }

        /// <summary>The settings, the machine report and the tray's latest log files.</summary>
        internal void Collect(out Dictionary<string, string> config, out string details, out IList<string> files)
        {
            _controller.CollectDiagnosticInfo(out config, out details);
            // A null from the controller becomes an empty map, so callers can loop over the
            // settings without a null check.
            config = config ?? new Dictionary<string, string>();
            var logs = new LogCollector();
            logs.AddCollector(new CollectTaskTray(10));
            files = logs.CollectLogs();
        }

        /// <summary>Writes the diagnostics as a zip: Diagnostics.txt (settings and report) and the log files.</summary>
        internal void SaveArchive(string zipFile)
        {
            Collect(out var config, out var details, out var files);
            var text = new StringBuilder();
            text.AppendLine("Description: " + tbDescription.Text);
            foreach (var kv in config) text.AppendLine(kv.Key + ": " + kv.Value);
            text.AppendLine("-------");
            text.AppendLine(details);

            // ZipArchiveMode.Create cannot open a file that already exists, so an old archive is
            // deleted first.
            if (File.Exists(zipFile)) File.Delete(zipFile);
            using (var archive = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry(DetailsEntry).Open()))
                {
                    writer.Write(text.ToString());
                }
                // Entries are named by file name only, so files sharing a name (ignoring case) are
                // added once, and the first one wins. Files that no longer exist are skipped.
                foreach (var file in files.Where(File.Exists).GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
                {
                    // Logs may still be open for writing by the running program; sharing read,
                    // write and delete lets them be copied anyway.
                    using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var entry = archive.CreateEntry(Path.GetFileName(file)).Open())
                    {
                        source.CopyTo(entry);
                    }
                }
            }
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                Collect(out var config, out var details, out var files);
                // The user's email, case and description go with the same data that a saved
                // archive holds.
                CERController.SendDiagnostics(tbEmail.Text, SupportEmail, tbCase.Text, tbDescription.Text, config, details, files, tbFirstName.Text, tbLastName.Text);
                MessageBox.Show(this, "The diagnostics were sent.", Text);
                Close();
            }
            catch (Exception ex)
            {
                // Any failure in collecting or sending ends here and leaves the dialog open.
                MessageBox.Show(this, "Unable to send the diagnostics: " + ex.Message + Environment.NewLine + "Save them and send the file instead.", Text);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            using (var dialog = new SaveFileDialog { Filter = "Zip archive (*.zip)|*.zip", FileName = "ClarityDiagnostics.zip" })
            {
                // Cancelling the file dialog writes nothing.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                SaveArchive(dialog.FileName);
                MessageBox.Show(this, "The diagnostics were saved to " + dialog.FileName, Text);
            }
        }
    }
}
