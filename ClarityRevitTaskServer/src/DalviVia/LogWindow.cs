/*
 * Provides a WinForms window through which a task controller can stream log text, advance a
 * looping progress bar, set the window title, and hide or show the window. WriteLine and SetTitle
 * use Invoke when they are called from another thread, then call Application.DoEvents so the
 * window repaints while the work runs. The pause button switches the controller between
 * StartIdling(true) and StopIdling. The auto-shutdown checkbox writes the controller's
 * AutoShutdown flag, which Load and Pulse read back into the box. A null controller is accepted:
 * the pause button starts disabled and the other controller calls are skipped.
 */
using Clarity.TaskServerCommon;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalviVia
{
    public class LogWindow : Form, ILogView
    {
        Controller _controller;
        private IContainer components = null;
        private RichTextBox richTextBox1;
        private Button btnHide;
        private ProgressBar progressBar1;
        private Button btnPause;
        private CheckBox cbAlwaysOnTop;
        private CheckBox cbAutoShutdown;
        /// <summary>
        /// Starts true to match the initial "&amp;Pause" label; each toggle flips it before
        /// choosing which controller call to make.
        /// </summary>
        bool _isRunning = true;

        public LogWindow(Controller c)
        {
            InitializeComponent();
            _controller = c;
            // toggle dereferences the controller without a check, so the button is disabled when
            // there is none.
            btnPause.Enabled = (c != null);
        }

        public void WriteLine(string msg)
        {
            if (this.InvokeRequired)
            {
                // Invoke blocks the caller until the append runs on the UI thread, where the
                // recursive call takes the direct path.
                this.Invoke(new MethodInvoker(() => WriteLine(msg)));
                return;
            }
            this.richTextBox1.AppendText(msg + Environment.NewLine);
            // Moving the caret to the end before ScrollToCaret keeps the newest line in view.
            this.richTextBox1.SelectionStart = this.richTextBox1.Text.Length;
            this.richTextBox1.ScrollToCaret();
            this.richTextBox1.Update();
            
            if (!this.InvokeRequired)
            {
                // Pumps pending messages so the text repaints even while the caller keeps the UI
                // thread busy.
                Application.DoEvents();
            }
        }

        public void Pulse()
        {
            this.progressBar1.PerformStep();
            // Wraps the bar: with the default Maximum of 100 and Step of 10, the tenth step
            // reaches 100 and resets it to 0.
            if (this.progressBar1.Value >= this.progressBar1.Maximum)
            {
                this.progressBar1.Value = 0;
            }

            // Re-reading the flag on each pulse keeps the checkbox in step if the controller's
            // value changes.
            if (_controller != null)
                this.cbAutoShutdown.Checked = _controller.AutoShutdown;

        }
        /// <summary>
        /// provides a simple public API to stop the log interactions, such as cancel
        /// </summary>
        public void Disable()
        {
            btnPause.Text = "Disabled";
            btnPause.Enabled = false;
        }

        /// <summary>
        /// Set the title of the form
        /// </summary>
        public void SetTitle(string msg)
        {
            if (this.InvokeRequired)
            {
                _controller?.Application.WriteJournalComment("Invoking Set Title", false);
                this.Invoke(
                    new MethodInvoker(() =>
                    {
                        SetTitle(msg);
                    }));
            }
            else
            {
                try
                {
                    this.Text = "Clarity Task Log: " + msg;
                    Application.DoEvents();
                }
                catch (Exception ex)
                {
                    _controller?.Application.WriteJournalComment("Exception in logview: " + ex.Message, false);
                }
            }
        }

        private void LogWindow_Load(object sender, EventArgs e)
        {
            if (_controller != null)
                this.cbAutoShutdown.Checked = _controller.AutoShutdown;
            this.cbAlwaysOnTop.Checked = false;
        }

        private void btnHide_Click(object sender, EventArgs e)
        {
            _controller?.Application.WriteJournalComment("Hiding logview", false);
            this.Hide();
        }

        private void btnPause_Click(object sender, EventArgs e)
        {
            toggle();

        }
        /// <summary>
        /// Assumes a non-null controller; it is reached only through the pause button.
        /// </summary>
        private void toggle()
        {
            _isRunning = !_isRunning;
            if (_isRunning)
            {
                _controller.StartIdling(true);
                btnPause.Text = "&Pause";
            }
            else
            {
                _controller.StopIdling();
                btnPause.Text = "&Resume";
            }
        }

        private void cbAlwaysOnTop_CheckedChanged(object sender, EventArgs e)
        {
            this.TopMost = this.cbAlwaysOnTop.Checked;
        }

        private void cbAutoShutdown_CheckedChanged(object sender, EventArgs e)
        {
            // Setting Checked from Load or Pulse also raises this handler, which writes the same
            // value back to the controller.
            if (_controller != null)
                _controller.AutoShutdown = this.cbAutoShutdown.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.richTextBox1 = new RichTextBox();
            this.btnHide = new Button();
            this.progressBar1 = new ProgressBar();
            this.btnPause = new Button();
            this.cbAlwaysOnTop = new CheckBox();
            this.cbAutoShutdown = new CheckBox();
            this.SuspendLayout();
            // 
            // richTextBox1
            // 
            this.richTextBox1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.richTextBox1.Location = new Point(12, 12);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new Size(332, 241);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "";
            // 
            // btnHide
            // 
            this.btnHide.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.btnHide.Location = new Point(269, 309);
            this.btnHide.Name = "btnHide";
            this.btnHide.Size = new Size(75, 23);
            this.btnHide.TabIndex = 1;
            this.btnHide.Text = "&Hide";
            this.btnHide.UseVisualStyleBackColor = true;
            this.btnHide.Click += new EventHandler(this.btnHide_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.progressBar1.Location = new Point(13, 309);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(100, 23);
            this.progressBar1.Style = ProgressBarStyle.Continuous;
            this.progressBar1.TabIndex = 2;
            // 
            // btnPause
            // 
            this.btnPause.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.btnPause.Location = new Point(176, 309);
            this.btnPause.Name = "btnPause";
            this.btnPause.Size = new Size(75, 23);
            this.btnPause.TabIndex = 3;
            this.btnPause.Text = "&Pause";
            this.btnPause.UseVisualStyleBackColor = true;
            this.btnPause.Click += new EventHandler(this.btnPause_Click);
            // 
            // cbAlwaysOnTop
            // 
            this.cbAlwaysOnTop.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.cbAlwaysOnTop.AutoSize = true;
            this.cbAlwaysOnTop.Location = new Point(176, 259);
            this.cbAlwaysOnTop.Name = "cbAlwaysOnTop";
            this.cbAlwaysOnTop.Size = new Size(98, 17);
            this.cbAlwaysOnTop.TabIndex = 4;
            this.cbAlwaysOnTop.Text = "Always On Top";
            this.cbAlwaysOnTop.UseVisualStyleBackColor = true;
            this.cbAlwaysOnTop.CheckedChanged += new EventHandler(this.cbAlwaysOnTop_CheckedChanged);
            // 
            // cbAutoShutdown
            // 
            this.cbAutoShutdown.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.cbAutoShutdown.AutoSize = true;
            this.cbAutoShutdown.Location = new Point(176, 282);
            this.cbAutoShutdown.Name = "cbAutoShutdown";
            this.cbAutoShutdown.Size = new Size(127, 17);
            this.cbAutoShutdown.TabIndex = 5;
            this.cbAutoShutdown.Text = "Auto-Shutdown Revit";
            this.cbAutoShutdown.UseVisualStyleBackColor = true;
            this.cbAutoShutdown.CheckedChanged += new EventHandler(this.cbAutoShutdown_CheckedChanged);
            // 
            // LogWindow
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(356, 344);
            this.ControlBox = false;
            this.Controls.Add(this.cbAutoShutdown);
            this.Controls.Add(this.cbAlwaysOnTop);
            this.Controls.Add(this.btnPause);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.btnHide);
            this.Controls.Add(this.richTextBox1);
            this.Name = "LogWindow";
            this.Text = "Clarity Task Log";
            this.Load += new EventHandler(this.LogWindow_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region ILogView API directly mapped against the WinForm API.
        /// <summary>
        /// Routes the interface calls to the Form's own Hide and Show.
        /// </summary>
        void ILogView.Hide()
        {
            this.Hide();
        }

        void ILogView.Show()
        {
            this.Show();
        }
        #endregion
    }
}
