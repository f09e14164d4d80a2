/*
 * Builds a window in code that shows a CustomerErrorReport's Details in a read-only, scrollable
 * text box, with buttons to copy the text and to close.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Sytatra.Services.WinForms
{
    /// <summary>Shows an error report, which the user can copy (for a support request) before closing.</summary>
    public class CustomerErrorReportForm : Form
    {
        public CustomerErrorReportForm(CustomerErrorReport report)
        {
            Text = "Unexpected Error - " + CustomerErrorReport.ApplicationName;
            ClientSize = new Size(560, 360);
            StartPosition = FormStartPosition.CenterParent;
            // Details is normalised so every line break is CRLF, since a lone LF does not break a
            // line in a multiline TextBox; turning CRLF into LF first keeps existing CRLF from
            // becoming CR CR LF.
            var details = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Text = report.Details.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Location = new Point(8, 8), Size = new Size(544, 310),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // The bottom-right anchors keep both buttons in the corner when the form is resized.
            var copy = new Button { Text = "&Copy", Location = new Point(396, 326), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            copy.Click += (s, e) => Clipboard.SetText(details.Text);
            var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Location = new Point(477, 326), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            Controls.AddRange(new Control[] { details, copy, close });
            // Enter closes the form; when the form is shown with ShowDialog, the Close button's
            // DialogResult ends it with OK.
            AcceptButton = close;
        }
    }
}
