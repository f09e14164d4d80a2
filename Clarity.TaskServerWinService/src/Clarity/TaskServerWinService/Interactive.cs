/*
 * A Windows Forms window that shows the process's log4net output as it happens. The constructor
 * attaches a CustomAppender to the root logger, so events from every logger are rendered with a
 * date pattern and handed back to this form. The appender sends events above Info to Error, which
 * paints them red, and sends the rest to Log. Both methods may be called from any thread: they
 * re-enter themselves on the UI thread through Invoke, trim the text box to a fixed line count and
 * scroll to the newest entry.
 */
using log4net;
using log4net.Config;
using log4net.Layout;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Clarity.TaskServerWinService
{
    internal class Interactive : Form
    {
        static ILog logger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        private delegate void safeCall(string msg);
        private RichTextBox richTextUpdateStatus;
        private Button btnClose;
        ServiceController _controller = null;
        /// <summary>
        /// Cap on kept lines. Each append removes at most one line from the top, so the box settles
        /// at about this many lines.
        /// </summary>
        private int _maxLines = 200;
        public Interactive(ServiceController controller)
        {
            InitializeComponent();

            // The pattern ends in %newline, so each rendered message already carries its own line
            // break, and Log and Error append it as it is.
            var layout = new PatternLayout("%date - %message%newline");
            layout.ActivateOptions();
            var appender = new CustomAppender(this)
            {
                Layout = layout,
                Threshold = log4net.Core.Level.All,
            };

            appender.ActivateOptions();

            // Applies log4net's basic configuration to the default repository, then adds the
            // window's appender to that repository's root logger so it receives events from all
            // loggers.
            BasicConfigurator.Configure(LogManager.GetRepository());
            ((log4net.Repository.Hierarchy.Logger)logger.Logger).Hierarchy.Root.AddAppender(appender);
            logger.Info("Windows Task Server : Started logging.");

            _controller = controller;
        }

        public void Log(string msg)
        {
            // Controls may only be touched on the thread that created them, so a call from a
            // worker thread is re-posted synchronously through the delegate.
            if (this.InvokeRequired)
            {
                safeCall sc = new safeCall(Log);
                this.Invoke(sc, new object[] { msg });
            }
            else
            {
                try
                {
                    // Example: with 201 lines, the first line is dropped before the new message is
                    // appended. Any exception while updating the box is swallowed, so logging
                    // never fails the caller.
                    if (richTextUpdateStatus.Lines.Length > _maxLines)
                        richTextUpdateStatus.Lines = richTextUpdateStatus.Lines.Skip(1).ToArray();
                    richTextUpdateStatus.AppendText(msg);
                    richTextUpdateStatus.SelectionStart = richTextUpdateStatus.Text.Length;
                    // scroll it automatically
                    richTextUpdateStatus.ScrollToCaret();
                }
                catch { }
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        public void Error(string msg)
        {
            if (this.InvokeRequired)
            {
                safeCall sc = new safeCall(Error);
                this.Invoke(sc, new object[] { msg });
            }
            else
            {
                if (richTextUpdateStatus.Lines.Length > _maxLines)
                    richTextUpdateStatus.Lines = richTextUpdateStatus.Lines.Skip(1).ToArray();
                // Moving the caret to the end before setting SelectionColor makes the appended
                // text red. The colour is reset to ForeColor afterwards so that later Log text is
                // not red.
                richTextUpdateStatus.SelectionStart = richTextUpdateStatus.Text.Length;
                richTextUpdateStatus.SelectionColor = System.Drawing.Color.Red;
                richTextUpdateStatus.AppendText(msg);
                richTextUpdateStatus.SelectionColor = richTextUpdateStatus.ForeColor;
                richTextUpdateStatus.ScrollToCaret();
            }
        }

        private void InitializeComponent()
        {

            this.richTextUpdateStatus = new System.Windows.Forms.RichTextBox();
            this.btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.richTextUpdateStatus.EnableAutoDragDrop = true;
            this.richTextUpdateStatus.Location = new System.Drawing.Point(12, 12);
            this.richTextUpdateStatus.Name = "richTextUpdateStatus";
            this.richTextUpdateStatus.Size = new System.Drawing.Size(579, 273);
            this.richTextUpdateStatus.TabIndex = 0;
            this.richTextUpdateStatus.Text = "";

            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.Location = new System.Drawing.Point(490, 303);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(93, 31);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "&Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            this.ClientSize = new System.Drawing.Size(603, 346);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.richTextUpdateStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "Interactive";
            this.Text = "Clarity Windows Task Server";
            this.Shown += new System.EventHandler(this.Interactive_Shown);
            this.ResumeLayout(false);
        }

        private void Interactive_Shown(object sender, EventArgs e)
        {
        }
    }

    class CustomAppender : log4net.Appender.AppenderSkeleton
    {
        private Interactive _myWindow = null;

        internal CustomAppender(Interactive myWindow)
        {
            _myWindow = myWindow;
        }

        protected override void Append(log4net.Core.LoggingEvent loggingEvent)
        {
            // Levels compare by numeric value, so Warn, Error, Fatal and any other level above
            // Info go to Error, while Info, Debug and lower levels go to Log.
            if (loggingEvent.Level.Value > log4net.Core.Level.Info.Value)
                _myWindow.Error(this.RenderLoggingEvent(loggingEvent));
            else
                _myWindow.Log(this.RenderLoggingEvent(loggingEvent));
        }
    }
}
