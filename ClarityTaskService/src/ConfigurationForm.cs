/*
 * Runs the settings window and tray icon for the task service. On load it fetches a
 * TaskConfiguration from the Controller, copies each setting into a control, and disables any
 * control whose setting is locked. On OK it validates the inputs, copies the controls back into
 * that same object and passes it to the Controller to write. The form is also the Controller's
 * IView, so status text, log lines and host connection results come back through ShowStatus,
 * AddToLog and UpdateServerStatus, with calls from other threads marshalled to the UI thread.
 * Showing the window pauses the Controller and hiding it starts the Controller again.
 */
using Sytatra.Services.WinForms;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Telsavia.RevitTaskPlugins;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.SysUtils;
using ClarityClient.UI;
using Clarity.DesktopConnectorService.DesktopConnector;
using ClarityTaskService.UI;

namespace ClarityTaskService
{
    public partial class ConfigurationForm : Form, IView
    {
        #region fields
        /// <summary>
        /// Logger whose category is this class's type, found by reflection so it follows the class
        /// name.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Maps a control's Name to the setting key that IsConfigSettingLocked checks; every
        /// lock-based enable decision in this form goes through it.
        /// </summary>
        UI.FormControlToConfigSetting _formControlToConfigSetting = new UI.FormControlToConfigSetting();
        /// <summary>
        /// Cleared by the first Shown event, so the startup hide and the disabling of the artifact
        /// box happen only once.
        /// </summary>
        private bool _firstShow = true;
        /// <summary>
        /// Built with this form as its IView so it can report status, log lines and host results
        /// back here; also pauses and starts the polling work.
        /// </summary>
        private Controller _controller;
        /// <summary>
        /// Nothing in the class changes this from true, so the tray-open handlers log which path
        /// opened the window every time.
        /// </summary>
        private bool _tempDebugShowCallerOnShowDialog = true;
        /// <summary>
        /// The one configuration object that the controls are filled from and written back into; it
        /// is replaced whenever configuration is reloaded from the Controller.
        /// </summary>
        private TaskConfiguration _config;
        /// <summary>
        /// Installed products found at the last UI refresh; updateRevitInfo searches this list to
        /// decide whether a saved product choice is still installed.
        /// </summary>
        private List<RevitProductClone> _products;
        /// <summary>
        /// First entry in every product combo; updateRevitVersion stores it as an empty string in
        /// WhichRevit.
        /// </summary>
        private const string NONETEXT = "(None)";
        /// <summary>
        /// True when the form starts as a visible settings dialog: the Controller is not started on
        /// load and the window is not hidden on its first show.
        /// </summary>
        private bool _configFirst;
        /// <summary>
        /// Office names cached after the first dropdown fetch that returns; stays null when the
        /// fetch throws, so the next dropdown tries again.
        /// </summary>
        private string[] _offices;
        /// <summary>
        /// Host name mapped to that host's artifact path setting. Each background fetch replaces
        /// the whole dictionary, and it feeds the override tooltip and the override check in
        /// doValidation.
        /// </summary>
        Dictionary<string, string> archiveFolder = new Dictionary<string, string>();
        /// <summary>
        /// Service name handed to WindowsServiceManager, which uses it for every status, start and
        /// stop call.
        /// </summary>
        private string _windowsTaskServiceName = "Clarity Windows Task Server";
        private WindowsServiceManager _sm;
        /// <summary>
        /// Set when a changed setting or a host edit requires a running service to reread
        /// configuration; setServiceToNeedConfigRefreshing reads it on OK.
        /// </summary>
        private bool _needsServiceRestart;
        /// <summary>
        /// Warnings fetched from a host; once it is non-null, selecting the warnings tab again does
        /// not fetch them again.
        /// </summary>
        private IList<RevitWarning> _cachedWarnings;
        /// <summary>
        /// A second ToolTip, so cbOverrideUNC carries both the explanatory tip set through toolTip1
        /// in the designer and the per-host path list set through this one.
        /// </summary>
        private readonly ToolTip _archiveFolderToolTip = new ToolTip();
        #endregion
        #region constructor
        /// <summary>
        /// configFirst chooses between starting as a visible dialog and starting hidden in the tray
        /// with the Controller running.
        /// </summary>
        public ConfigurationForm(bool configFirst)
        {
            // Must run first so the tray icon and menu items exist before the handlers below are
            // attached to them.
            InitializeComponent();
            _controller = new Controller(this);
            // The Click handlers for the tray menu's Open, About and Exit items are wired here
            // because the designer leaves them unset.
            notifyIcon1.ContextMenuStrip = contextMenuStrip1;
            exitToolStripMenuItem.Click += new EventHandler(exitToolStripMenuItem_Click);
            openToolStripMenuItem.Click += new EventHandler(openToolStripMenuItem_Click);
            aboutToolStripMenuItem.Click += new EventHandler(aboutToolStripMenuItem_Click);
            _configFirst = configFirst;
        }
        #endregion
        #region methods
        /// <summary>
        /// Loads configuration, adds it to the binding source, and then fills the controls. The
        /// service manager is created before updateUIFromConfig because InitializeServiceUI, called
        /// from inside it, returns early while _sm is null.
        /// </summary>
        private void ConfigurationForm_Load(object sender, EventArgs e)
        {
            _config = _controller.GetConfiguration(false, null);//IMG-921

            // Any exception from adding the object to the binding source is swallowed, so the form
            // still loads with the controls filled by hand below.
            try
            {
                taskConfigurationBindingSource.Add(_config);
            }
            catch { }
            _sm = new WindowsServiceManager(_windowsTaskServiceName);
            updateUIFromConfig();
            // In configFirst mode the Controller is not started here; showWindow(false) starts it
            // when the dialog is confirmed or cancelled.
            if (!_configFirst)
            {
                _controller.Start();
            }
        }

        /// <summary>
        /// Pushes every _config value into its control, in an order that matters. The PDF driver
        /// list is pruned before the saved driver is matched, WhichRevit exists before the product
        /// combos read it, and lock-based disabling runs last because it reads checkbox states set
        /// here. It runs on load and again whenever configuration is reloaded.
        /// </summary>
        private void updateUIFromConfig()
        {
            // Schedule
            rb24hr.Checked = _config.Is24Hour;
            // The time labels follow the radio choice here; the pickers themselves are enabled
            // later, in DisableLockedControls, which also applies locks.
            rbSelectedTime.Checked = !rb24hr.Checked;
            lblTimeStart.Enabled = !rb24hr.Checked;
            lblTimeStop.Enabled = !rb24hr.Checked;

            // Server
            updateHostsUI();

            // Revit configuration
            updatePDFDriversUI();
            // Products are grouped by version, one group per combo. A version with nothing
            // installed gets an empty list, and its combo then holds only the (None) entry.
            _products = RevitInstanceManager.GetRevitVersions();
            List<RevitProductClone> prods2022 = _products.Where(p => p.Version == RevitVersion.Revit2022).ToList();
            List<RevitProductClone> prods2023 = _products.Where(p => p.Version == RevitVersion.Revit2023).ToList();
            List<RevitProductClone> prods2024 = _products.Where(p => p.Version == RevitVersion.Revit2024).ToList();
            List<RevitProductClone> prods2025 = _products.Where(p => p.Version == RevitVersion.Revit2025).ToList();
            List<RevitProductClone> prods2026 = _products.Where(p => p.Version == RevitVersion.Revit2026).ToList();

            // updateRevitInfo reads and removes WhichRevit keys, so a missing dictionary is
            // created first.
            if (_config.WhichRevit == null)
            {
                _config.WhichRevit = new Dictionary<string, string>();
            }

            // These version strings are the WhichRevit keys; on save, cleanupExtraRevits keeps
            // only these five.
            updateRevitInfo(cbRevit2022Prod, prods2022, "2022");
            updateRevitInfo(cbRevit2023Prod, prods2023, "2023");
            updateRevitInfo(cbRevit2024Prod, prods2024, "2024");
            updateRevitInfo(cbRevit2025Prod, prods2025, "2025");
            updateRevitInfo(cbRevit2026Prod, prods2026, "2026");

            cbUseIMSLogin.Checked = _config.UseProjectWiseIMSLogin;
            // The checkbox is shown only when the named assembly is found somewhere under the
            // application's base folder.
            cbUseIMSLogin.Visible = SysIOExtension.FileExistsRecursive(AppDomain.CurrentDomain.BaseDirectory, "Clarity.ProjectWiseFileAccessor.dll");
            cbAdjustDesktopConnectorProjects.Checked = _config.AdjustDesktopConnectorProjects;
            cbAdjustDesktopConnectorProjects.Visible = true;

            cbRunHidden.Checked = _config.RunHidden;
            cbUseViewer.Checked = _config.UseViewer;

            tbPollingInterval.Text = _config.PollingInterval.ToString();
            tbReleaseInterval.Text = _config.ReleaseInterval.ToString();
            tbRevitFiles.Text = _config.TempFileLocation;
            tbArtifactFolder.Text = _config.ArtifactFileLocation;
            tbAutoShutdown.Text = _config.HostAppShutdown.ToString();
            tbScriptFolder.Text = _config.ScriptFolder;
            cbAllowMultiple.Checked = _config.AllowMultipleHostAppSessions;
            cbAllowMultipleRevitInstances.Checked = _config.AllowMultipleRevitInstances;
            // The max-instance and max-memory rows are active only while multiple instances are
            // allowed; DisableLockedControls later applies locks to them as well.
            lbMaxRevits.Enabled = tbMaximumInstanceNumber.Enabled = cbAllowMultipleRevitInstances.Checked;
            lbMaxMemory.Enabled = tbMaxMemoryConsumption.Enabled = cbAllowMultipleRevitInstances.Checked;
            // ANDed with the state that updatePDFDriversUI left, so the box stays disabled when
            // only one driver is listed, even if multiple instances are allowed.
            cbUseOtherPDFDrivers.Enabled = cbUseOtherPDFDrivers.Enabled && cbAllowMultipleRevitInstances.Checked;
            tbMaximumInstanceNumber.Text = _config.MaxInstancesOfRevit.ToString();
            tbMaxMemoryConsumption.Text = _config.MaxRevitMemoryConsumptionPercentage.ToString();

            // Task settings
            cbEnableUpgrades.Checked = _config.EnableTasksWithUpgrades;
            cbValidatePaths.Checked = _config.ValidatePathsAccessible;
            cbValidateBIM360Login.Checked = _config.ValidateBIM360Login;
            cbFinishDeadTasks.Checked = _config.FinishApparentlyDeadTasks;
            cbPingTest.Checked = _config.PingTestFileTasks;
            tbMaxPing.Text = _config.MaxPingTime.ToString();

            // Task post actions
            cbSendOpenTimes.Checked = _config.SendFileOpenTimesToHost;
            cbPreventDisplaySleep.Checked = _config.PreventDisplaySleep;
            cbResetFailedTasks.Checked = _config.ResetTaskWhenOpenFails;

            // Cleanup settings
            cbPeriodicCleanup.Checked = _config.PeriodicCleanupRevitTemp;
            cbPeriodicCleanArtifacts.Checked = _config.PeriodicCleanupArtifacts;
            cbPeriodicTempCleanup.Checked = _config.PeriodicCleanupTemp;
            cbPeriodicCleanupBIM360.Checked = _config.PeriodicCleanupBIM360Cache;

            // Misc
            cbUserAddin.Checked = _config.UseUserFolderForAddin;
            cbSuppressRevitDlgs.Checked = _config.SuppressRevitDlgs;
            cbUpdateAsService.Checked = _config.UpdateAsAService;
            cbOverrideUNC.Checked = _config.OverrideArchiveWithHost;
            cbUseOtherPDFDrivers.Checked = _config.UseOtherPDFDrivers;
            cbPreempt.Checked = _config.PoachPostTaskActions;
            // Sets Text rather than a selection, so the saved office shows even though the
            // dropdown's items are only fetched on demand.
            cbOffice.Text = _config.Office;

            // Refreshes the service status label and the start/stop button.
            InitializeServiceUI();

            // The saved driver name is upper-cased with its spaces removed to choose a branch, so
            // a name like "Foo Bar PDF" becomes FOOBARPDF. Drivers that PDFDriverExists.IsXChange
            // recognises are matched by their exact name instead.
            var configProductType = _config.PDFDefault.ToUpper().Replace(" ", string.Empty);
            if (PDFDriverExists.IsXChange(_config.PDFDefault))
            {
                configProductType = "PDF-XCHANGE";
            }
            // Stays true when the saved driver is no longer in the list, for example because
            // updatePDFDriversUI pruned it; the first list entry is then selected instead.
            bool setDefaultDriver = true;
            switch (configProductType)
            {
                case "CLARITYPDF":
                // Unrecognised names fall through to the same handling as the built-in driver
                // entry.
                default:
                    if (comboBoxPDFDriverType.Items.Contains("Clarity PDF"))
                    {
                        comboBoxPDFDriverType.Text = "Clarity PDF";
                        setDefaultDriver = false;
                    }
                    break;
                case "PDF-XCHANGE":
                    // These drivers keep their full display name, because several may be installed
                    // and the name is what tells them apart.
                    if (comboBoxPDFDriverType.Items.Contains(_config.PDFDefault))
                    {
                        comboBoxPDFDriverType.Text = _config.PDFDefault;
                        setDefaultDriver = false;
                    }
                    break;
                case "ADOBEPDF":
                case "ADOBE PDF":
                    if (comboBoxPDFDriverType.Items.Contains("Adobe PDF"))
                    {
                        comboBoxPDFDriverType.Text = "Adobe PDF";
                        setDefaultDriver = false;
                    }
                    break;
                case "BLUEBEAMPDF":
                case "BLUEBEAM PDF":
                    if (comboBoxPDFDriverType.Items.Contains("Bluebeam PDF"))
                    {
                        comboBoxPDFDriverType.Text = "Bluebeam PDF";
                        setDefaultDriver = false;
                    }
                    break;
                case "EDOCPRINTERPDFPRO":
                case "EDOCPRINTER PDF PRO":
                    if (comboBoxPDFDriverType.Items.Contains("eDocPrinter PDF Pro"))
                    {
                        comboBoxPDFDriverType.Text = "eDocPrinter PDF Pro";
                        setDefaultDriver = false;
                    }
                    break;
                case "PDFWRITER-BIOPDF":
                case "PDFWRITER - BIOPDF":
                    if (comboBoxPDFDriverType.Items.Contains("PDF Writer - bioPDF"))
                    {
                        comboBoxPDFDriverType.Text = "PDF Writer - bioPDF";
                        setDefaultDriver = false;
                    }
                    break;
                case "NEWFORMAPDF":
                    if (comboBoxPDFDriverType.Items.Contains("Newforma PDF"))
                    {
                        setDefaultDriver = false;
                        comboBoxPDFDriverType.Text = "Newforma PDF";
                    }
                    break;
            }
            // Example: if the saved driver was removed because its registry entries are missing,
            // no branch clears the flag, so Items[0] becomes the selection and is what OK saves.
            if (setDefaultDriver && (comboBoxPDFDriverType.Items.Count > 0))
            {
                comboBoxPDFDriverType.SelectedItem = comboBoxPDFDriverType.Items[0];
            }

            // Revit
            cbRevitErrorHandling.SelectedItem = _config.RevitErrorHandleOptions;
            // The saved list is a comma-joined string of names. Each name not yet in the checklist
            // is added and ticked; names already present are left as they are.
            if (!string.IsNullOrEmpty(_config.SpecifiedRevitErrorsToHandle))
            {
                var specifiedErrors = _config.SpecifiedRevitErrorsToHandle.Split(',');
                foreach (var error in specifiedErrors)
                {
                    if (!clbRevitErrors.Items.Contains(error))
                    {
                        var index = clbRevitErrors.Items.Add(error);
                        clbRevitErrors.SetItemChecked(index, true);
                    }
                }
            }
            // DialogOverrideOptions holds ';'-separated 'id,answer' pairs, the same format that
            // updateModelFromUI writes back.
            var dialogItems = DialogAnswer.GetFromString(_config.DialogOverrideOptions);
            dgvDialogs.DataSource = dialogItems;

            // Runs after all values are set, because several enable rules read checkbox states and
            // the selected error-handling option.
            DisableLockedControls();

            // The value is only logged; no control in the form edits it.
            if (!String.IsNullOrEmpty(_config.CADLanguage))
            {
                AddToLog("NOTE: CADLanguage=" + _config.CADLanguage);
            }
        }

        /// <summary>
        /// Locked controls via parameters
        /// </summary>
        private void DisableLockedControls()
        {
            // Each control is enabled only if the setting it maps to through
            // _formControlToConfigSetting is not locked, combined with any rule of its own. The
            // time pickers also need the selected-time schedule.
            timePick1.Enabled = !rb24hr.Checked && !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(timePick1.Name));
            timePick2.Enabled = !rb24hr.Checked && !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(timePick2.Name));
            rbSelectedTime.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(rbSelectedTime.Name));
            rb24hr.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(rb24hr.Name));
            // All five product combos share one lock key rather than one key per control.
            cbRevit2022Prod.Enabled = cbRevit2023Prod.Enabled = cbRevit2024Prod.Enabled = cbRevit2025Prod.Enabled = cbRevit2026Prod.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get("RevitInfoValues"));
            cbRunHidden.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbRunHidden.Name));
            cbUseViewer.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbUseViewer.Name));
            tbPollingInterval.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(tbPollingInterval.Name));
            tbReleaseInterval.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(tbReleaseInterval.Name));
            tbRevitFiles.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(tbRevitFiles.Name));
            // Stays disabled while the host-path override is ticked; updateModelFromUI and
            // needsSave skip the artifact path whenever this box is disabled.
            tbArtifactFolder.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(tbArtifactFolder.Name)) && !cbOverrideUNC.Checked;
            tbAutoShutdown.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(tbAutoShutdown.Name));
            cbPreventDisplaySleep.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbPreventDisplaySleep.Name));
            cbUseIMSLogin.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbUseIMSLogin.Name));
            cbAdjustDesktopConnectorProjects.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbAdjustDesktopConnectorProjects.Name));
            tbScriptFolder.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(tbScriptFolder.Name));
            // Reads the instance checkbox's Enabled value before the next line reassigns it.
            cbAllowMultiple.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbAllowMultiple.Name)) && cbAllowMultipleRevitInstances.Enabled;
            cbAllowMultipleRevitInstances.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbAllowMultipleRevitInstances.Name));
            // cbUseOtherPDFDrivers is narrowed twice in this method, each time ANDed with its
            // current value, so here it can only go from enabled to disabled.
            // cbAllowMultipleRevitInstances_CheckedChanged is what enables it again.
            cbUseOtherPDFDrivers.Enabled = cbUseOtherPDFDrivers.Enabled && !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbUseOtherPDFDrivers.Name)) && cbAllowMultipleRevitInstances.Checked;
            tbMaximumInstanceNumber.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(tbMaximumInstanceNumber.Name)) && cbAllowMultipleRevitInstances.Checked;
            tbMaxMemoryConsumption.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(tbMaxMemoryConsumption.Name)) && cbAllowMultipleRevitInstances.Checked;
            cbEnableUpgrades.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbEnableUpgrades.Name));
            cbValidatePaths.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbValidatePaths.Name));
            cbValidateBIM360Login.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbValidateBIM360Login.Name));
            cbFinishDeadTasks.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbFinishDeadTasks.Name));
            cbPingTest.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbPingTest.Name));
            tbMaxPing.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(tbMaxPing.Name));
            cbSendOpenTimes.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbSendOpenTimes.Name));
            cbPeriodicCleanup.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbPeriodicCleanup.Name));
            cbPeriodicCleanArtifacts.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbPeriodicCleanArtifacts.Name));
            cbPeriodicTempCleanup.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbPeriodicTempCleanup.Name));
            cbPeriodicCleanupBIM360.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbPeriodicCleanupBIM360.Name));
            cbUserAddin.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbUserAddin.Name));
            cbSuppressRevitDlgs.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbSuppressRevitDlgs.Name));
            cbUpdateAsService.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbUpdateAsService.Name));
            cbOverrideUNC.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbOverrideUNC.Name));
            cbUseOtherPDFDrivers.Enabled = cbUseOtherPDFDrivers.Enabled && !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbUseOtherPDFDrivers.Name));
            cbPreempt.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbPreempt.Name));
            comboBoxPDFDriverType.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(comboBoxPDFDriverType.Name));
            cbRevitErrorHandling.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbRevitErrorHandling.Name));
            // The error checklist is editable only for the "Specified" option;
            // OnRevitErrorHandlingChange applies the same rule when the option changes.
            clbRevitErrors.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(clbRevitErrors.Name)) && cbRevitErrorHandling.SelectedItem?.ToString() == "Specified";
            dgvDialogs.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(dgvDialogs.Name));
        }

        /// <summary>
        /// A status of -1 is treated as not installed and hides the start/stop button. Any other
        /// value is cast to ServiceControllerStatus and shown by name, and the button offers Stop
        /// only while the service is Running.
        /// </summary>
        private void InitializeServiceUI()
        {
            if (_sm == null)
            {
                return;
            }
            if (_sm.GetStatus() == -1)
            {
                lbServerStatus.Text = "NOT INSTALLED!";
                btnStopStartService.Visible = false;
            }
            else
            {
                btnStopStartService.Visible = true;
                ServiceControllerStatus status = (ServiceControllerStatus)_sm.GetStatus();
                lbServerStatus.Text = status.ToString();
                if (status == ServiceControllerStatus.Running)
                {
                    btnStopStartService.Text = "Stop";
                }
                else
                {
                    btnStopStartService.Text = "Start";
                }
            }
        }

        /// <summary>
        /// Counts Running and StartPending as running, and updates the status label as a side
        /// effect. Returns false when there is no manager or the service is not installed.
        /// </summary>
        private bool IsServiceRunning()
        {
            if (_sm == null)
            {
                return false;
            }
            if (_sm.GetStatus() == -1)
            {
                return false;
            }

            ServiceControllerStatus status = (ServiceControllerStatus)_sm.GetStatus();
            lbServerStatus.Text = status.ToString();
            return status == ServiceControllerStatus.Running || status == ServiceControllerStatus.StartPending;
        }

        /// <summary>
        /// Removes the PDF drivers whose registry entries cannot be found and adds the installed PDF-XChange drivers.
        /// </summary>
        private void updatePDFDriversUI()
        {
            // Driver names are collected first and removed afterwards, because removing from Items
            // while the foreach enumerates it would throw.
            _log.Info("Updating PDF Drivers UI");
            var toRemove = new List<string>();
            foreach (string item in comboBoxPDFDriverType.Items)
            {
                if (!PDFDriverExists.CanGetDriver(item, false))
                {
                    AddToLog("Unable to find registry entries for the PDF driver: " + item + ". Removing from driver selection.");
                    toRemove.Add(item);
                }
            }
            foreach (var remove in toRemove)
            {
                comboBoxPDFDriverType.Items.Remove(remove);
            }
            //add any missing PDF-Xchange Drivers (from other sessions)
            var xChangeDrivers = PDFDriverExists.GetAllXChange();
            // Drivers recognised by GetAllXChange are appended after pruning, so CanGetDriver does
            // not check them. The other-drivers box is then enabled only when more than one entry
            // remains; for example, if one built-in entry survives and nothing is appended, the
            // count is 1 and the box is disabled.
            foreach (var xChangeDriver in xChangeDrivers)
            {
                comboBoxPDFDriverType.Items.Add(xChangeDriver);
            }
            //if there is only one PDF Driver detected, no need to show the other PDFs option
            cbUseOtherPDFDrivers.Enabled = comboBoxPDFDriverType.Items.Count > 1;

        }

        /// <summary>
        /// Fills one version combo with (None) plus each installed product name, then selects the
        /// saved choice for that version. A saved name that matches no installed product is dropped
        /// from WhichRevit and (None) is selected. For example, a "2024" entry naming an
        /// uninstalled product is removed and the 2024 combo shows (None).
        /// </summary>
        private void updateRevitInfo(ComboBox cbRevit, List<RevitProductClone> prods, string version)
        {
            // Cleared first because this runs again on every configuration reload.
            cbRevit.Items.Clear();
            cbRevit.Items.Add(NONETEXT);

            if (prods != null)
            {
                foreach (RevitProductClone rpi in prods)
                {
                    cbRevit.Items.Add(rpi.Name);
                }

                if (_config.WhichRevit.ContainsKey(version))
                {
                    // Searches every installed product by exact name, not just this version's
                    // group.
                    RevitProductClone rp = _products.FirstOrDefault(p => p.Name == _config.WhichRevit[version]);
                    if (rp != null)
                    {
                        cbRevit.SelectedItem = rp.Name;
                    }
                    else
                    {
                        _config.WhichRevit.Remove(version);
                    }
                }
                if (cbRevit.SelectedItem == null)
                {
                    cbRevit.SelectedItem = NONETEXT;
                }
            }
            else
            {
                // Without a product list, the saved choice for this version is discarded.
                if (_config.WhichRevit.ContainsKey(version))
                {
                    _config.WhichRevit.Remove(version);
                }
            }
        }

        /// <summary>
        /// Rebuilds the host list from configuration. Each item's Tag holds its HostConfig, which
        /// edit, delete, test and updateServerInfo read back. Image 0 means no host controller
        /// exists yet, 1 a valid connection and 2 an invalid one, indexing the three images added
        /// to the designer's image list.
        /// </summary>
        private void updateHostsUI()
        {
            lvHosts.Items.Clear();
            foreach (HostConfig hc in _config.HostConfigs)
            {
                ListViewItem lvi = new ListViewItem(hc.HostDisplayName);
                lvi.Tag = hc;

                HostController hcOnly = _controller.GetHostController(hc);
                lvi.ImageIndex = 0;
                if (hcOnly != null)
                {
                    if (hcOnly.ValidConnection)
                    {
                        lvi.ImageIndex = 1;
                    }
                    else
                    {
                        lvi.ImageIndex = 2;
                    }
                }
                lvHosts.Items.Add(lvi);
            }
        }

        /// <summary>
        /// Copies every control back into _config without validating. The Double and Int32 parses
        /// throw FormatException on bad text, so callers run doValidation first. The artifact path
        /// is written only while its box is enabled, so the placeholder text that onTabChange shows
        /// for a single local host is never saved.
        /// </summary>
        private void updateModelFromUI()
        {
            _config.Is24Hour = rb24hr.Checked;
            _config.RunHidden = cbRunHidden.Checked;
            _config.UseViewer = cbUseViewer.Checked;
            _config.StartingTime = timePick1.Value;
            _config.EndTime = timePick2.Value;

            if (_config.WhichRevit == null)
            {
                _config.WhichRevit = new Dictionary<string, string>();
            }
            // Each call stores the combo's choice under its version key, with (None) stored as an
            // empty string; the next call then removes keys for any other versions.
            updateRevitVersion(cbRevit2022Prod, "2022");
            updateRevitVersion(cbRevit2023Prod, "2023");
            updateRevitVersion(cbRevit2024Prod, "2024");
            updateRevitVersion(cbRevit2025Prod, "2025");
            updateRevitVersion(cbRevit2026Prod, "2026");
            cleanupExtraRevits();

            // Trailing backslashes are stripped, so C:\Temp\ is stored as C:\Temp; needsSave trims
            // both sides the same way before comparing.
            _config.TempFileLocation = tbRevitFiles.Text.TrimEnd('\\');
            if (tbArtifactFolder.Enabled)
            {
                _config.ArtifactFileLocation = tbArtifactFolder.Text.TrimEnd('\\');
            }
            _config.HostAppShutdown = Double.Parse(tbAutoShutdown.Text);
            _config.ValidatePathsAccessible = cbValidatePaths.Checked;
            _config.ValidateBIM360Login = cbValidateBIM360Login.Checked;
            _config.EnableTasksWithUpgrades = cbEnableUpgrades.Checked;
            _config.PollingInterval = Double.Parse(tbPollingInterval.Text);
            _config.ReleaseInterval = Double.Parse(tbReleaseInterval.Text);
            _config.ResetTaskWhenOpenFails = cbResetFailedTasks.Checked;
            _config.AllowMultipleHostAppSessions = cbAllowMultiple.Checked;
            _config.AllowMultipleRevitInstances = cbAllowMultipleRevitInstances.Checked;
            _config.MaxInstancesOfRevit = Int32.Parse(tbMaximumInstanceNumber.Text);
            _config.MaxRevitMemoryConsumptionPercentage = Double.Parse(tbMaxMemoryConsumption.Text);
            _config.PreventDisplaySleep = cbPreventDisplaySleep.Checked;
            _config.UseProjectWiseIMSLogin = cbUseIMSLogin.Checked;
            _config.FinishApparentlyDeadTasks = cbFinishDeadTasks.Checked;
            _config.PingTestFileTasks = cbPingTest.Checked;
            _config.MaxPingTime = Double.Parse(tbMaxPing.Text);
            _config.SendFileOpenTimesToHost = cbSendOpenTimes.Checked;
            _config.PeriodicCleanupRevitTemp = cbPeriodicCleanup.Checked;
            _config.PeriodicCleanupArtifacts = cbPeriodicCleanArtifacts.Checked;
            _config.PeriodicCleanupTemp = cbPeriodicTempCleanup.Checked;
            _config.PeriodicCleanupBIM360Cache = cbPeriodicCleanupBIM360.Checked;
            _config.UseUserFolderForAddin = cbUserAddin.Checked;
            _config.SuppressRevitDlgs = cbSuppressRevitDlgs.Checked;
            _config.UpdateAsAService = cbUpdateAsService.Checked;
            _config.OverrideArchiveWithHost = cbOverrideUNC.Checked;
            _config.UseOtherPDFDrivers = cbUseOtherPDFDrivers.Checked;
            _config.ScriptFolder = tbScriptFolder.Text;
            _config.PoachPostTaskActions = cbPreempt.Checked;
            _config.Office = cbOffice.Text;
            _config.AdjustDesktopConnectorProjects = cbAdjustDesktopConnectorProjects.Checked;

            // Maps the chosen entry back to a stored name. Spaces are removed and the text
            // upper-cased to pick a case, so the built-in entry's display name becomes CLARITYPDF
            // and is stored without its space. Drivers recognised by IsXChange are stored under
            // their full display name.
            var pdfProductType = comboBoxPDFDriverType.Text.ToUpper().Replace(" ", string.Empty);
            if (PDFDriverExists.IsXChange(comboBoxPDFDriverType.Text))
            {
                pdfProductType = "PDF-XCHANGE";
            }
            switch (pdfProductType)
            {
                case "CLARITYPDF":
                default:
                    _config.PDFDefault = "ClarityPDF";
                    break;
                case "PDF-XCHANGE":
                    _config.PDFDefault = comboBoxPDFDriverType.Text;
                    break;
                case "ADOBEPDF":
                    _config.PDFDefault = "Adobe PDF";
                    break;
                case "BLUEBEAMPDF":
                    _config.PDFDefault = "Bluebeam PDF";
                    break;
                case "EDOCPRINTERPDFPRO":
                case "EDOCPRINTER PDF PRO":
                    _config.PDFDefault = "eDocPrinter PDF Pro";
                    break;
                case "PDFWRITER-BIOPDF":
                    _config.PDFDefault = "PDF Writer - bioPDF";
                    break;
                case "NEWFORMAPDF":
                    _config.PDFDefault = "Newforma PDF";
                    break;
            }

            // Null when nothing is selected.
            _config.RevitErrorHandleOptions = cbRevitErrorHandling.SelectedItem?.ToString();
            var specifiedErrors = new List<string>();
            // Only ticked entries are saved, joined with commas, the format that
            // updateUIFromConfig splits on load.
            foreach (var item in clbRevitErrors.CheckedItems)
            {
                specifiedErrors.Add(item.ToString());
            }
            _config.SpecifiedRevitErrorsToHandle = string.Join(",", specifiedErrors);

            var dialogOverrides = new List<string>();
            // Rows missing either cell are skipped. For example, rows (A, 1) and (B, 2) serialise
            // to A,1;B,2.
            foreach (DataGridViewRow item in dgvDialogs.Rows)
            {
                if (item.Cells[0].Value != null && item.Cells[1].Value != null)
                {
                    dialogOverrides.Add($"{item.Cells[0].Value}{","}{item.Cells[1].Value}");
                }
            }
            _config.DialogOverrideOptions = string.Join(";", dialogOverrides);
        }

        /// <summary>
        /// Drops every WhichRevit key other than the five versions the form shows. Keys are
        /// collected first because a dictionary cannot be modified while it is being enumerated.
        /// </summary>
        private void cleanupExtraRevits()
        {
            IList<string> toRemove = new List<string>();
            foreach (var kvp in _config.WhichRevit)
            {
                if (kvp.Key != "2026" &&  kvp.Key != "2022" && kvp.Key != "2023" && kvp.Key != "2024" && kvp.Key != "2025")
                    toRemove.Add(kvp.Key);
            }

            foreach (string removalKey in toRemove)
            {
                _config.WhichRevit.Remove(removalKey);
            }
        }

        /// <summary>
        /// Compares the controls with _config and returns true at the first difference found.
        /// _needsServiceRestart is set only when that first difference is a path, override or
        /// post-action setting. Any parse error or other exception is logged and reported as no
        /// change. Settings not compared here, such as product choices or schedule times, never
        /// count as changes.
        /// </summary>
        bool needsSave()
        {
            if (_config == null)
            {
                return false;
            }
            try
            {
                if (_config.Is24Hour != rb24hr.Checked)
                {
                    return true;
                }
                if (_config.RunHidden != cbRunHidden.Checked)
                {
                    return true;
                }
                if (_config.UseViewer != cbUseViewer.Checked)
                {
                    return true;
                }
                // Both sides are trimmed of trailing backslashes, so C:\Temp and C:\Temp\ compare
                // as equal.
                if (_config.TempFileLocation.TrimEnd('\\') != tbRevitFiles.Text.TrimEnd('\\'))
                {
                    _needsServiceRestart = true;
                    return true;
                }
                // Only the text box side is trimmed here, and the comparison is skipped while the
                // box is disabled.
                if (tbArtifactFolder.Enabled && (_config.ArtifactFileLocation != tbArtifactFolder.Text.TrimEnd('\\')))
                {
                    _needsServiceRestart = true;
                    return true;
                }
                // Double.Parse throws on non-numeric text; the catch below turns that into a false
                // result.
                if (_config.HostAppShutdown != Double.Parse(tbAutoShutdown.Text))
                {
                    return true;
                }
                if (_config.ValidatePathsAccessible != cbValidatePaths.Checked)
                {
                    return true;
                }
                if (_config.ValidateBIM360Login != cbValidateBIM360Login.Checked)
                {
                    return true;
                }
                if (_config.EnableTasksWithUpgrades != cbEnableUpgrades.Checked)
                {
                    return true;
                }
                if (_config.ResetTaskWhenOpenFails != cbResetFailedTasks.Checked)
                {
                    return true;
                }
                if (_config.PollingInterval != Double.Parse(tbPollingInterval.Text))
                {
                    return true;
                }
                if (_config.ReleaseInterval != Double.Parse(tbReleaseInterval.Text))
                {
                    return true;
                }
                if (_config.AllowMultipleHostAppSessions != cbAllowMultiple.Checked)
                {
                    return true;
                }
                if (_config.AllowMultipleRevitInstances != cbAllowMultipleRevitInstances.Checked)
                {
                    return true;
                }
                if (_config.MaxInstancesOfRevit != Int32.Parse(tbMaximumInstanceNumber.Text))
                {
                    return true;
                }
                if (_config.MaxRevitMemoryConsumptionPercentage != Double.Parse(tbMaxMemoryConsumption.Text))
                {
                    return true;
                }
                if (_config.FinishApparentlyDeadTasks != cbFinishDeadTasks.Checked)
                {
                    return true;
                }
                if (_config.PingTestFileTasks != cbPingTest.Checked)
                {
                    return true;
                }
                if (_config.MaxPingTime != Double.Parse(tbMaxPing.Text))
                {
                    return true;
                }
                if (_config.SendFileOpenTimesToHost != cbSendOpenTimes.Checked)
                {
                    return true;
                }
                if (_config.PeriodicCleanupRevitTemp != cbPeriodicCleanup.Checked)
                {
                    return true;
                }
                if (_config.PeriodicCleanupArtifacts != cbPeriodicCleanArtifacts.Checked)
                {
                    return true;
                }
                if (_config.PeriodicCleanupTemp != cbPeriodicTempCleanup.Checked)
                {
                    return true;
                }
                if (_config.PeriodicCleanupBIM360Cache != cbPeriodicCleanupBIM360.Checked)
                {
                    return true;
                }
                if (_config.UseUserFolderForAddin != cbUserAddin.Checked)
                {
                    return true;
                }
                if (_config.SuppressRevitDlgs != cbSuppressRevitDlgs.Checked)
                {
                    return true;
                }
                if (_config.UpdateAsAService != cbUpdateAsService.Checked)
                {
                    return true;
                }
                if (_config.OverrideArchiveWithHost != cbOverrideUNC.Checked)
                {
                    _needsServiceRestart = true;
                    return true;
                }
                if (_config.UseOtherPDFDrivers != cbUseOtherPDFDrivers.Checked)
                {
                    return true;
                }
                if (_config.ScriptFolder != tbScriptFolder.Text)
                {
                    return true;
                }
                if (_config.PoachPostTaskActions != cbPreempt.Checked)
                {
                    _needsServiceRestart = true;
                    return true;
                }
                if (_config.Office != cbOffice.Text)
                {
                    return true;
                }
                // Compared upper-case with spaces removed, so a stored name and its spaced display
                // form count as equal.
                if (_config.PDFDefault.ToUpper().Replace(" ", string.Empty) != comboBoxPDFDriverType.Text.ToUpper().Replace(" ", string.Empty))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                AddToLog("Exception occured when checking needs save!" + e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Writes the combo's selection under the version key, mapping (None) to an empty string;
        /// with no selection the existing entry is left unchanged.
        /// </summary>
        private void updateRevitVersion(ComboBox product, string version)
        {
            if (product.SelectedItem != null)
            {
                string name = product.SelectedItem.ToString();

                if (_config.WhichRevit.ContainsKey(version))
                {
                    _config.WhichRevit[version] = name == NONETEXT ? "" : name;
                }
                else
                {
                    _config.WhichRevit.Add(version, name == NONETEXT ? "" : name);
                }
            }
        }

        /// <summary>
        /// Checks the inputs and throws UIValidationException, naming the offending control, at the
        /// first problem found. With silent false it offers to create missing folders and asks
        /// before accepting a UNC artifact path. With silent true there are no prompts, missing
        /// folders are not created, and a UNC artifact path is accepted. The connector check at the
        /// end shows its message boxes in either mode.
        /// </summary>
        private void doValidation(bool silent = false)
        {
            // Starts a background refresh of each host's artifact path; the override check further
            // down reads archiveFolder as it stands at that moment.
            if (cbOverrideUNC.Checked)
                getArchiveFolders();

            if (!System.IO.Directory.Exists(tbRevitFiles.Text))
            {
                if (!String.IsNullOrEmpty(tbRevitFiles.Text))
                {
                    if (!silent)
                    {
                        // Yes creates the folder; No or Cancel leaves it missing, and the check
                        // below then throws.
                        if (MessageBox.Show("The specified Revit Temporary Folder does not exist: " + tbRevitFiles.Text + " - do you want to try to create it?", "Create Directory?", MessageBoxButtons.YesNoCancel) == DialogResult.Yes)
                        {
                            System.IO.Directory.CreateDirectory(tbRevitFiles.Text);
                        }
                    }
                }
            }
            // An empty path also fails here, because no folder exists for it.
            if (!System.IO.Directory.Exists(tbRevitFiles.Text))
            {
                throw new UIValidationException("The Revit Temporary Folder does not exist!", tbRevitFiles);
            }
            if (tbArtifactFolder.Enabled)
            {
                if (!System.IO.Directory.Exists(tbArtifactFolder.Text))
                {
                    if (!String.IsNullOrEmpty(tbArtifactFolder.Text))
                    {
                        if (!silent)
                        {
                            if (MessageBox.Show("The specified Artifact Folder does not exist: " + tbArtifactFolder.Text + " - do you want to try to create it?", "Create Directory?", MessageBoxButtons.YesNoCancel) == DialogResult.Yes)
                            {
                                System.IO.Directory.CreateDirectory(tbArtifactFolder.Text);
                            }
                        }
                    }
                    if (!System.IO.Directory.Exists(tbArtifactFolder.Text))
                    {
                        throw new UIValidationException("The Artifact Folder does not exist!", tbArtifactFolder);
                    }
                }
                // IsUnc also treats mapped network drives as UNC paths.
                if (IsUnc(tbArtifactFolder.Text) && !cbOverrideUNC.Checked)
                {
                    var result = DialogResult.Yes;
                    if (!silent)
                    {
                        result = MessageBox.Show("The configured artifacts folder is a UNC path. However, for a task server this should NOT be the same folder as configured on the host server - this must be a local/temporary folder, and artifact files will be transmitted to the host when completed. Are you SURE that you want this folder location?", "UNC Artifact Path: Confirm?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                    }
                    if (result != DialogResult.Yes)
                    {
                        throw new UIValidationException("Please configure a temporary location for artifacts on this server.", tbArtifactFolder);
                    }
                }
                // An exact text match is rejected here; the check below rejects nesting, ignoring
                // case. For example, temp folder C:\Work with artifacts in C:\Work\Out fails,
                // because the upper-cased artifact path contains C:\WORK.
                if (tbArtifactFolder.Text == tbRevitFiles.Text)
                {
                    throw new UIValidationException("The Artifact folder must be separate from the Temporary Revit Files folder!", tbArtifactFolder);
                }
                if (tbArtifactFolder.Text.ToUpper().Contains(tbRevitFiles.Text.ToUpper()))
                {
                    throw new UIValidationException("You should not put the artifacts folder under the Temporary Revit Files folder!", tbArtifactFolder);
                }
            }

            // The TryParse calls below reuse these two variables. Afterwards intDummy holds the
            // maximum instance count and doubleDummy holds the memory percentage, since that is
            // the last Double parsed; the checks under the multiple-instance option rely on this
            // order.
            double doubleDummy = 0;
            int intDummy = 0;

            if (!Double.TryParse(tbAutoShutdown.Text, out doubleDummy))
            {
                throw new UIValidationException("The Autoshutdown must be a valid number!", tbAutoShutdown);
            }
            if (!Double.TryParse(tbPollingInterval.Text, out doubleDummy))
            {
                throw new UIValidationException("The Polling Interval must be a valid number!", tbPollingInterval);
            }
            if (!Double.TryParse(tbReleaseInterval.Text, out doubleDummy))
            {
                throw new UIValidationException("The Release Interval must be a valid number!", tbReleaseInterval);
            }
            if (!Double.TryParse(tbMaxPing.Text, out doubleDummy))
            {
                throw new UIValidationException("The Max Ping Time must be a valid number!", tbMaxPing);
            }
            if (!Int32.TryParse(tbMaximumInstanceNumber.Text, out intDummy))
            {
                throw new UIValidationException("The Maximum Revit Instance number must be a valid number!", tbMaximumInstanceNumber);
            }
            if (!Double.TryParse(tbMaxMemoryConsumption.Text, out doubleDummy))
            {
                throw new UIValidationException("The Maximum Memory Consumption number must be a valid number!", tbMaxMemoryConsumption);
            }
            // Example: with multiple instances allowed, 0 instances or 120 percent memory is
            // rejected; with the option off, the values only need to parse.
            if (cbAllowMultipleRevitInstances.Checked)
            {
                if (intDummy <= 0)
                {
                    throw new UIValidationException("The Maximum Revit Instance number must be a valid positive number!", tbMaximumInstanceNumber);
                }
                if (doubleDummy > 100)
                {
                    throw new UIValidationException("The Maximum Memory Consumption number must be a valid percentage!", tbMaxMemoryConsumption);
                }
            }
            if (cbOverrideUNC.Checked)
            {
                try
                {
                    // Values are copied with ToList before looping; a non-UNC host path is only
                    // logged, not rejected.
                    foreach (string s in archiveFolder.Values.ToList())
                    {
                        if (IsUnc(s) == false)
                        {
                            AddToLog("Override Unc is specified for a non-unc folder: " + s);
                        }
                    }
                }
                catch { }
            }

            // Ticking both the override and the artifact cleanup is rejected.
            if (cbOverrideUNC.Checked && cbPeriodicCleanArtifacts.Checked)
            {
                throw new UIValidationException("The Override Artifact Path with UNC folder and 'Periodic Cleanup' of Artifact Path are inconsistent. Please choose only one of them.", cbOverrideUNC);
            }

            if (!String.IsNullOrEmpty(tbScriptFolder.Text) && !Directory.Exists(tbScriptFolder.Text))
            {
                throw new UIValidationException("The specified Script folder does not seem to exist? " + tbScriptFolder.Text, tbScriptFolder);
            }
            // Warns rather than throws. On an older connector version it also unticks the option,
            // so the value saved afterwards is false.
            if (cbAdjustDesktopConnectorProjects.Checked)
            {
                if (!DesktopConnUtils.IsMyDesktopConnectorRunning())
                {
                    MessageBox.Show("Desktop connector is not running. Auto-select for new projects will not occur.");
                }
                else if (!DesktopConnectorVersion.Is16PlusDesktopConnectorInstalled())
                {
                    MessageBox.Show("Auto-select for new projects is only supported in Desktop connector version 16 and greater.");
                    cbAdjustDesktopConnectorProjects.Checked = false;
                }
            }
        }

        /// <summary>
        /// True when the path's root starts with two backslashes or its drive is a network drive.
        /// For example, \\srv\share\a has root \\srv\share and returns true, and Z:\a returns true
        /// only when Z: is a network drive. A relative path returns false, because its root is
        /// empty, DriveInfo rejects it, and the exception is caught.
        /// </summary>
        public static bool IsUnc(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            try
            {
                var pathRoot = Path.GetPathRoot(path);
                if (pathRoot.StartsWith(@"\\"))
                {
                    return true;
                }
                var driveInfo = new DriveInfo(pathRoot);
                if (driveInfo.DriveType == DriveType.Network)
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        #region UI events
        /// <summary>
        /// Runs the checks in order: warnings, silent validation, the service refresh flag, the
        /// save, and finally showWindow(false), which restarts the Controller. A validation failure
        /// moves focus to the offending control and leaves the window open. Any exception stops the
        /// remaining steps.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                checkWarnings();
                // In silent mode missing folders are not offered for creation; they simply fail
                // validation.
                doValidation(true);
                setServiceToNeedConfigRefreshing(); // IMG-380 need to have it before SaveToConfig(), due to save of config to registry
                SaveToConfig();
                MessageBox.Show("The configuration was updated.");
                showWindow(false);
            }
            catch (UIValidationException validationEx)
            {
                MessageBox.Show(validationEx.Message, "Validation Problem", MessageBoxButtons.OK, MessageBoxIcon.Error);
                validationEx.RelatedControl.Focus();
            }
            catch (ApplicationException appEx)
            {
                MessageBox.Show(appEx.Message);
            }
            catch (Exception appEx)
            {
                // Unexpected exceptions are shown in an error report form built from the exception
                // and this assembly.
                var f = new CustomerErrorReportForm(new Sytatra.Services.CustomerErrorReport(appEx, GetType().Assembly));
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Only informs the user; the message box has just an OK button, so the save goes ahead
        /// regardless.
        /// </summary>
        private void checkWarnings()
        {

            if (cbOverrideUNC.Checked)
            {
                if (cbAllowMultipleRevitInstances.Checked || cbAllowMultiple.Checked)
                { 
                    MessageBox.Show("Use of the 'Override Artifact Path' and multiple Revit instance options may have unintended consequences if the same model is processed at the same time");
                }
            }
        }

        /// <summary>
        /// Also handed to the host edit dialog, which can use it to save this form's current state.
        /// </summary>
        private void SaveToConfig()
        {
            updateModelFromUI();
            _controller.Write(_config);
        }

        /// <summary>
        /// Writes a per-user value of 1 in the 64-bit registry view asking the service to reread
        /// configuration. This happens only when the service is running and an earlier change has
        /// set _needsServiceRestart. Registry errors are ignored.
        /// </summary>
        private void setServiceToNeedConfigRefreshing()
        {
            if (IsServiceRunning())
            {
                if (_needsServiceRestart)
                {
                    try
                    {
                        using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                        using (var regKey = baseKey.CreateSubKey(@"SOFTWARE\VelbeDor\GENERAL"))
                        {
                            if (regKey != null)
                            {
                                regKey.SetValue("RefreshConfigNeeded", 1);
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            showWindow(false);
        }

        /// <summary>
        /// Showing pauses the Controller, reloads configuration if the Controller asked for a
        /// refresh, and briefly sets TopMost so the window comes to the front, then restores the
        /// old TopMost value. Hiding sets the tray status and restarts the Controller. Exceptions
        /// are logged, not rethrown.
        /// </summary>
        private void showWindow(bool show)
        {
            try
            {
                if (show)
                {
                    // Paused when we show the dialog
                    _controller.Pause();
                    // Pausing happens before the window appears, so no work runs while settings
                    // are being edited.
                    Show();
                    // NeedsUIRefresh is cleared after the reload, so later shows skip it unless
                    // the Controller sets it again.
                    if (_controller.NeedsUIRefresh)
                    {
                        _config = _controller.GetConfiguration(false, null);//IMG-921
                        updateUIFromConfig();
                        _controller.NeedsUIRefresh = false;
                    }
                    // If for some reason we get hidden by another window, we will take back the focus
                    bool tempTopMost = TopMost;
                    TopMost = true;
                    // Lets the window paint in front while TopMost is set, before the old value is
                    // restored.
                    Application.DoEvents();
                    TopMost = tempTopMost;
                }
                else
                {
                    Hide();
                    // Processes pending messages so the hide takes effect before the Controller
                    // starts.
                    Application.DoEvents();
                    ShowStatus("Watching for Clarity Tasks...");
                    _controller.Start();
                }
            }
            catch (Exception ex)
            {
                AddToLog("Exception occured when showing the configuration form window!" + ex.ToString());
            }
        }

        /// <summary>
        /// Handles both radio buttons, so switching fires it twice; the outcome depends only on the
        /// current state. Labels and pickers are enabled only for a selected-time schedule whose
        /// picker setting is not locked.
        /// </summary>
        void onScheduleCheckChanged(object sender, EventArgs e)
        {
            lblTimeStart.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(timePick1.Name)) && !rb24hr.Checked;
            lblTimeStop.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(timePick2.Name)) && !rb24hr.Checked;
            timePick1.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(timePick1.Name)) && !rb24hr.Checked;
            timePick2.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(timePick2.Name)) && !rb24hr.Checked;
        }

        /// <summary>
        /// Recomputes the rows that depend on the multiple-instance option, each of which also
        /// needs its own setting unlocked. The other-drivers box additionally needs more than one
        /// PDF driver in the list.
        /// </summary>
        private void cbAllowMultipleRevitInstances_CheckedChanged(object sender, EventArgs e)
        {
            lbMaxRevits.Enabled = tbMaximumInstanceNumber.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(tbMaximumInstanceNumber.Name)) && cbAllowMultipleRevitInstances.Checked;
            lbMaxMemory.Enabled = tbMaxMemoryConsumption.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(tbMaxMemoryConsumption.Name)) && cbAllowMultipleRevitInstances.Checked;
            cbUseOtherPDFDrivers.Enabled = comboBoxPDFDriverType.Items.Count > 1 && !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbUseOtherPDFDrivers.Name)) && cbAllowMultipleRevitInstances.Checked;
        }

        void openToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            if (this._tempDebugShowCallerOnShowDialog)
            {
                AddToLog("Showing Task Tray Window: openToolStripMenuItem_Click");
            }
            showWindow(true);
        }

        void aboutToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            // Version comes from the executing assembly's name.
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            MessageBox.Show("VelbeDor Clarity Task Server" + Environment.NewLine + "Version: " + version, "About...");
        }

        void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Application.Exit raises FormClosing, which tells the Controller that the application
            // is closing.
            Application.Exit();
        }
        #endregion

        #region IView
        /// <summary>
        /// Turns the tray icon off and immediately back on, leaving it visible.
        /// </summary>
        public void HideStatus()
        {
            notifyIcon1.Visible = false;
            notifyIcon1.Visible = true;
        }

        /// <summary>
        /// An empty message clears the tray text and balloon text and is not logged. Otherwise a
        /// five-second balloon is shown, the tray text is set, and the message is logged.
        /// </summary>
        public void ShowStatus(string msg)
        {
            if (msg == String.Empty)
            {
                notifyIcon1.Text = String.Empty;
                notifyIcon1.BalloonTipText = String.Empty;
                return;
            }

            notifyIcon1.ShowBalloonTip(5 * 1000, "VelbeDor Clarity", msg, ToolTipIcon.Info);
            string status = "Clarity: " + Environment.NewLine + msg;
            // The tray text is cut to 63 characters. The prefix plus a two-character newline take
            // 11, so a 60-character message keeps its first 52.
            if (status.Length > 63)
            {
                status = status.Substring(0, 63);
            }
            notifyIcon1.Text = status;

            AddToLog(msg);
        }

        public void AddToLog(string msg)
        {
            // Lines are prefixed with local time in year/month/day, 24-hour format.
            string line = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + ": " + msg + Environment.NewLine;

            // AppendText is called through reflection on the UI thread, so the Controller and
            // background workers can log from their own threads.
            UpdateMethodThreadSafe(rtbLog, "AppendText", line);
        }

        public void UpdateServerStatus(HostConfig hc, bool connected, string connectInfo)
        {
            updateServerInfo(hc, connected, connectInfo);
        }

        public void HideWindow()
        {
            showWindow(false);
        }
        #endregion

        /// <summary>
        /// Does nothing when called off the UI thread. Otherwise every list item whose host name
        /// matches gets the info as its tooltip, plus icon 1 if connected or icon 2 if not.
        /// </summary>
        private void updateServerInfo(HostConfig hc, bool connected, string info)
        {
            if (!lvHosts.InvokeRequired)
            {
                foreach (ListViewItem lvi in lvHosts.Items)
                {
                    HostConfig hcLvi = lvi.Tag as HostConfig;
                    if (hcLvi.HostName == hc.HostName)
                    {
                        lvi.ToolTipText = info;
                        lvi.ImageIndex = connected ? 1 : 2;
                    }
                }
            }
        }

        private void onTabIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// On the first show the artifact box is disabled (onTabChange enables it when that
        /// applies), and in tray mode the window hides again at once. On every show with
        /// configuration loaded, status is refreshed; in configFirst mode with hosts configured,
        /// connections are also tested.
        /// </summary>
        private void onFormShown(object sender, EventArgs e)
        {
            if (_firstShow)
            {
                tbArtifactFolder.Enabled = false;
                _firstShow = false;
                if (!_configFirst)
                {
                    Hide();
                }
            }
            if (_config != null)
            {
                refreshStatus();
                if (_configFirst && _config.HostConfigs.Count > 0)
                {
                    btnTestConn_Click(sender, e);
                }
            }
        }

        private delegate void SetControlPropertyThreadSafeDelegate(Control control, string propertyName, object propertyValue);

        /// <summary>
        /// Called from another thread, it re-enters itself through Control.Invoke, which blocks
        /// until the UI thread runs it. On the UI thread it sets the named public property by
        /// reflection, so a misspelled name fails only at run time.
        /// </summary>
        public static void SetControlPropertyThreadSafe(Control control, string propertyName, object propertyValue)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(new SetControlPropertyThreadSafeDelegate(SetControlPropertyThreadSafe), new object[] { control, propertyName, propertyValue });
            }
            else
            {
                control.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, control, new object[] { propertyValue });
            }
        }

        private delegate void UpdateMethodThreadSafeDelegate(Control control, string methodName, object value);

        /// <summary>
        /// Same pattern as above, but it calls the named public method with one argument; AddToLog,
        /// for example, calls AppendText with the line.
        /// </summary>
        public static void UpdateMethodThreadSafe(Control control, string methodName, object value)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(new UpdateMethodThreadSafeDelegate(UpdateMethodThreadSafe), new object[] { control, methodName, value });
            }
            else
            {
                control.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, control, new object[] { value });
            }
        }

        private void taskConfigurationBindingSource_CurrentChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Refuses to open the window while the Controller reports pipe processing; a null flag
        /// counts as not processing.
        /// </summary>
        void onNotifyClick(object sender, System.EventArgs e)
        {
            if (_controller.IsInPipeProcessingForSelectUI.HasValue && _controller.IsInPipeProcessingForSelectUI.Value)
            {
                AddToLog("Task Tray Status Popup unable to show UI because the Pipe Server is in Processing for Desktop Connector");
                return;
            }

            if (this._tempDebugShowCallerOnShowDialog)
            {
                AddToLog("Showing Task Tray Window: onNotifyClick Balloon Popups");
            }
            showWindow(true);
        }

        /// <summary>
        /// Tab indexes follow the order in which the designer adds the tabs: 1 is Options, 3 is the
        /// error/dialog tab and 4 is Windows Service.
        /// </summary>
        private void onTabChange(object sender, EventArgs e)
        {
            if (tabControl1.SelectedIndex == 1)
            {
                // With no hosts, or a single host that is this machine, the artifact box shows a
                // placeholder and is disabled, so updateModelFromUI does not save it. The override
                // is also cleared and disabled.
                if (_config.HostConfigs.Count < 1 || (_config.HostConfigs.Count == 1 && _config.HostConfigs.First().IsCurrentMachine()))
                {
                    tbArtifactFolder.Text = "Set By The Clarity Server Settings...";
                    tbArtifactFolder.Enabled = false;
                    btnBrowseArtifacts.Enabled = false;
                    cbOverrideUNC.Checked = false;
                    cbOverrideUNC.Enabled = false;
                }
                else
                {
                    // Otherwise the saved path is restored, and the box is enabled only when
                    // neither the override nor a lock applies.
                    tbArtifactFolder.Text = _config.ArtifactFileLocation;
                    if (!cbOverrideUNC.Checked && !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(tbArtifactFolder.Name)))
                    {
                        tbArtifactFolder.Enabled = true;
                    }
                    btnBrowseArtifacts.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(btnBrowseArtifacts.Name));
                    cbOverrideUNC.Enabled = !_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(cbOverrideUNC.Name));
                }
                if (_config.HostConfigs.Count > 0)
                {
                    // Refreshes each host's artifact path in the background for the override
                    // tooltip.
                    getArchiveFolders();
                }
            }
            else if (tabControl1.SelectedIndex == 3)
            {
                // Revit tab is selected
                try
                {
                    // Once getWarnings has filled the cache, selecting this tab again does not
                    // fetch; a configured host is needed for a fetch.
                    if (_cachedWarnings == null)
                    {
                        if (_config.HostConfigs?.Count > 0)
                        {
                            _log.Info("Need to retrieve warning info...");
                            getWarnings();
                        }
                    }
                }
                catch (Exception e1)
                {
                    _log.Error("Error Retrieving warnings...", e1);
                }
            }
            else if (tabControl1.SelectedIndex == 4)
            {
                // Checks the service start mode, which may prompt or start the service, then
                // redraws the status.
                CheckServiceStatus();
                InitializeServiceUI();
            }
        }

        private void refreshStatus()
        {
            // Refreshes the configuration's status first so the status bar and host icons show
            // current values.
            _config.RefreshStatus();
            toolStripStatusLabel2.Text = "Revit Status: " + _config.RevitStatus;
            updateHostsUI();
        }

        /// <summary>
        /// Opens the add/edit dialog with a status object that carries whether this form has
        /// unsaved changes, together with its validate and save methods, so the dialog can act on
        /// this form's settings. A new host shows ping status Unknown; an existing host is pinged
        /// first.
        /// </summary>
        private void ShowHostConfigForm(HostConfig c, bool add)
        {
            ConfigFormStatusUpdate cfsu = new ConfigFormStatusUpdate(needsSave(), doValidation, SaveToConfig, _config);
            cfsu.PingSuccess = add ? "Unknown" : (_controller.PingSuccess(c) ? "Success" : "Failed");

            // The last argument tells the dialog whether any configured host is a cloud host.
            HostAddEditForm haef = new HostAddEditForm(_controller, c, cfsu, _config.HostConfigs.Any(x => x.IsClarityCloud));
            if (haef.ShowDialog() == DialogResult.OK)
            {
                // If this is a NEW host server...
                if (add)
                {
                    // A new host joins the list only after the dialog returns OK.
                    _config.HostConfigs.Add(c);
                }
                if (haef.RefreshAllConfig)
                {
                    // Reloads configuration with this host's settings and repaints every control
                    // from it.
                    _config = _controller.GetConfiguration(true, c);//IMG-921
                    updateUIFromConfig();
                }
                _controller.ReinitializeHosts();
                updateHostsUI();
                if (haef.RefreshOtherTaskServers)
                {
                    // Marks that a running service should reread configuration on the next OK.
                    _needsServiceRestart = true;
                }
                // Retests every listed host, which also updates their icons.
                btnTestConn_Click(this, new EventArgs());
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Starts from an empty HostConfig; nothing is stored if the dialog is cancelled.
            HostConfig nhc = new HostConfig();

            ShowHostConfigForm(nhc, true);
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            if (lvHosts.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select a host to edit...");
                return;
            }
            // Edits the first selected host's configuration object in place.
            HostConfig c = lvHosts.SelectedItems[0].Tag as HostConfig;
            if (c == null)
            {
                return;
            }

            ShowHostConfigForm(c, false);
        }

        private void btnHostDelete_Click(object sender, EventArgs e)
        {
            if (lvHosts.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select a host to remove...");
                return;
            }
            HostConfig c = lvHosts.SelectedItems[0].Tag as HostConfig;
            // Removal of a host with centralized settings reloads configuration before removing it
            // and clears centralized settings afterwards, then repaints every control from
            // configuration.
            if (MessageBox.Show(this, "Confirm removal of host: " + c.HostName, "Remove Host", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                //When removing a host, if that host is using centralized settings, they need the "GetConfiguration" because it removes those settings.
                if (c.UseCentralizedSettings)
                {
                    // we want to refresh config before to have un-changed config for all hosts
                    _config = _controller.GetConfiguration(true, c);     //IMG-921
                }

                // The host is removed from both the configuration list and the Controller.
                _config.HostConfigs.Remove(c);
                _controller.RemoveHost(c);
                // when we removed a host - remove also centralized settings for this host in UI
                if (c.UseCentralizedSettings)
                {
                    // Clears the centralized settings from configuration before the UI is
                    // repainted from it.
                    _config.SetCentralizedSettings(null);
                    updateUIFromConfig();
                }
                updateHostsUI();
            }
        }

        /// <summary>
        /// Tests each listed host in turn on the UI thread, pumping messages between steps so icons
        /// and status text update. An exception for one host is logged and shown in its tooltip,
        /// and the loop continues with the next.
        /// </summary>
        private void btnTestConn_Click(object sender, EventArgs e)
        {
            if (_config.HostConfigs.Count == 0)
            {
                MessageBox.Show("There are no host servers to test!");
                return;
            }
            foreach (ListViewItem lvi in lvHosts.Items)
            {
                try
                {
                    this.Cursor = Cursors.WaitCursor;
                    HostConfig c = lvi.Tag as HostConfig;
                    AddToLog("Testing connection to " + c.HostName);
                    toolStripStatusLabel1.Text = "Testing: " + c.HostName;
                    Application.DoEvents();
                    bool pinged = _controller.TestConnection(_config, c);
                    lvi.ImageIndex = pinged ? 1 : 2;
                    lvi.ToolTipText = pinged ? "Good" : "Error. Check Logs.";
                    Application.DoEvents();
                }
                catch (Exception ex)
                {
                    lvi.ToolTipText = "Exception: " + ex.GetType().Name + ": " + ex.Message;
                    AddToLog("Encountered Exception: " + ex.GetType().Name + ": " + ex.Message);
                    if (ex.InnerException != null)
                    {
                        AddToLog(" ==> " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
                    }
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
                toolStripStatusLabel1.Text = "Done.";
            }
        }

        private void onVisibleChanged(object sender, EventArgs e)
        {
            // Runs on both show and hide.
            if (_config != null)
            {
                refreshStatus();
            }
        }

        private void btnBrowseTemp_Click(object sender, EventArgs e)
        {
            // The three browse buttons share one folder dialog; Cancel leaves the text unchanged.
            if (this.folderBrowserDialog1.ShowDialog(this) == DialogResult.OK)
            {
                tbRevitFiles.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        private void btnBrowseArtifacts_Click(object sender, EventArgs e)
        {
            if (this.folderBrowserDialog1.ShowDialog(this) == DialogResult.OK)
            {
                tbArtifactFolder.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        private void btnSendDiagnostics_Click(object sender, EventArgs e)
        {
            DiagnosticsForm f = new DiagnosticsForm(_controller);
            f.ShowDialog(this);
        }

        private void ConfigurationForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Also fires when the tray menu's Exit calls Application.Exit.
            _controller.Closing();
        }

        /// <summary>
        /// On a background thread, reads each host's artifact path setting, pausing half a second
        /// after each host. It then replaces archiveFolder and updates the override tooltip, which
        /// marshals itself to the UI thread. Hosts without a controller are skipped.
        /// </summary>
        private void getArchiveFolders()
        {
            BackgroundWorker x = new BackgroundWorker();

            x.DoWork += ((object o, DoWorkEventArgs args) =>
            {
                var folders = new Dictionary<string, string>();
                if (this._config.HostConfigs.Count >= 1)
                {
                    foreach (HostConfig c in this._config.HostConfigs)
                    {
                        HostController h = this._controller.GetHostController(c);
                        if(h != null )
                        {
                            var af = h.GetSetting("Project Artifact Path");
                            // Add throws if two hosts share a name; the worker then ends before
                            // storing any results.
                            folders.Add(c.HostName, af);
                        }
                        Thread.Sleep(500);
                    }

                    this.archiveFolder = folders;
                    SetArchiveFolderTooltip();
                }
            });

            x.RunWorkerAsync();
        }

        /// <summary>
        /// On a background thread, asks the first non-cloud host for all warnings and caches them.
        /// It then adds the Error-severity names to the checklist through InvokeEx, sorted by name
        /// and skipping names already listed. Failures are logged.
        /// </summary>
        private void getWarnings()
        {
            BackgroundWorker x = new BackgroundWorker();

            x.DoWork += ((object o, DoWorkEventArgs args) =>
            {
                try
                {
                    if (this._config.HostConfigs.Count >= 1)
                    {
                        var taskServerConfig = this._config.HostConfigs.FirstOrDefault(h => !h.IsClarityCloud);
                        if (taskServerConfig != null)
                        {
                            var warningsManager = RevitWarningsManager.GetRevitWarningsManager(taskServerConfig.HostName, m => _log.Info(m));
                            _cachedWarnings = warningsManager.GetAllRevitWarnings();
                            foreach (RevitWarning w in _cachedWarnings.Where(p => p.RevitSeverity == "Error").OrderBy(r => r.Name))
                            {
                                if (!clbRevitErrors.Items.Contains(w.Name))
                                {
                                    clbRevitErrors.InvokeEx(f => f.Items.Add(w.Name));
                                }
                            }
                        }
                        Thread.Sleep(500);
                    }
                }
                catch (Exception e)
                {
                    _log.Error("Error retrieving Warnings to choose", e);
                }
            });

            x.RunWorkerAsync();
        }

        private delegate void SetRevitError(string error);
        private void addToRevitErrors(string warning)
        {
            if (!this.InvokeRequired)
            {
                this.clbRevitErrors.Items.Add(warning);
            }
            else
            {
                var invokingDelegate = new SetRevitError(addToRevitErrors);
                invokingDelegate.Invoke(warning);
            }
        }

        private delegate void SetToolTip();
        /// <summary>
        /// Builds one line per host in the form 'host, path', with a newline before every entry
        /// except the first. When called off the UI thread it re-invokes itself there and rebuilds
        /// the text. With no hosts or an empty dictionary the tooltip is left unchanged.
        /// </summary>
        private void SetArchiveFolderTooltip()
        {
            if (_config.HostConfigs.Count >= 1)
            {

                Dictionary<string, string> dict = null;

                dict = this.archiveFolder;

                if (dict.Count > 0)
                {
                    var t = _archiveFolderToolTip;

                    var tip = string.Empty;
                    foreach (var entry in dict)
                    {
                        // Example: hosts H1 at \\a\b and H2 at \\c\d give "H1, \\a\b", a newline,
                        // then "H2, \\c\d".
                        var toolTip = String.Format(
                    "{2}{0}, {1}",
                    entry.Key, entry.Value, String.IsNullOrEmpty(tip) ? string.Empty : Environment.NewLine);

                        tip += toolTip;


                    }
                    if (this.InvokeRequired)
                    {
                        var invokingDelegate = new SetToolTip(SetArchiveFolderTooltip);
                        this.Invoke(invokingDelegate, null);
                    }
                    else
                        t.SetToolTip(cbOverrideUNC, tip);
                }

            }

        }

        /// <summary>
        /// The artifact box is disabled while the host path overrides it or its setting is locked;
        /// the tooltip shows the host paths from the last fetch.
        /// </summary>
        private void cbOverrideUNC_CheckedChanged(object sender, EventArgs e)
        {
            SetArchiveFolderTooltip();
            tbArtifactFolder.Enabled = !cbOverrideUNC.Checked;
            if (_config.IsConfigSettingLocked(_formControlToConfigSetting.Get(tbArtifactFolder.Name)))
            {
                tbArtifactFolder.Enabled = false;
            }
        }

        private void btnBrowseScript_Click(object sender, EventArgs e)
        {
            if (this.folderBrowserDialog1.ShowDialog(this) == DialogResult.OK)
            {
                tbScriptFolder.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        /// <summary>
        /// Fetches offices the first time the dropdown opens. Any non-null result is cached, so
        /// later openings skip the fetch; an exception leaves the cache null, so the next opening
        /// retries.
        /// </summary>
        private void onDropDown(object sender, EventArgs e)
        {
            if (_offices == null)
            {
                this.Cursor = Cursors.WaitCursor;
                try
                {
                    _offices = _controller.GetAllOffices();
                    if (_offices != null && _offices.Length > 0)
                    {
                        cbOffice.Items.AddRange(_offices);
                    }
                }
                catch
                {
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Waits for this machine's service tasks to finish, then restarts the service. Busy tasks
        /// or a failed restart are reported with a message asking for a manual restart.
        /// </summary>
        private void StopAndStartService()
        {
            if (_sm == null)
            {
                return;
            }
            try
            {
                if (!waitOnTasksToStartService())
                {
                    throw new ApplicationException("Windows Task server is running tasks.");
                }
                _sm.Restart();
            }
            catch (ApplicationException ex)
            {
                MessageBox.Show("Unable to start service: " + ex.Message + ".  Please start manually.");
            }
            catch
            {
                MessageBox.Show("Failed to restart service.  Please do a manual restart.");
            }
        }

        /// <summary>
        /// Collects every host's tasks whose processor is the Windows or cloud task server type,
        /// compared ignoring case. It returns early with what it has if a host entry, controller or
        /// task list is null. If no product is chosen in WhichRevit it returns before reading any
        /// host, so the result is empty and no waiting happens.
        /// </summary>
        private List<Task> getCurrentWindowsTasksRunningOnServer()
        {
            List<Task> currentTasks = new List<Task>();
            foreach (HostConfig hc in _config.HostConfigs)
            {
                if (hc == null)
                {
                    return currentTasks;
                }
                if (_config.WhichRevit == null || _config.WhichRevit.Count == 0)
                {
                    return currentTasks;
                }
                HostController hcon = new HostController(hc);
                if (hcon == null)
                {
                    return currentTasks;
                }
                IList<Task> tasks = hcon.RetrieveMyTasks(true);
                if (tasks == null)
                {
                    return currentTasks;
                }
                foreach (Task t in tasks)
                {
                    if ((t.Processor.ToLower() != TaskManagerConsts.TaskServerProcessingTypes.ClarityWindowsTaskServer.ToString().ToLower()) && (t.Processor.ToLower() != TaskManagerConsts.TaskServerProcessingTypes.ClarityCloudTaskServer.ToString().ToLower()))
                    {
                        continue;
                    }
                    currentTasks.Add(t);
                }
            }
            return currentTasks;
        }

        /// <summary>
        /// While tasks remain, it waits up to two rounds of 120 seconds, pumping messages every 100
        /// ms, and recounts after each round. Example: 3 tasks, then 1, then still 1 returns false
        /// after about four minutes; 3 tasks then 0 returns true after about two.
        /// </summary>
        private bool waitOnTasksToStartService()
        {
            int retries = 0;
            int currentTasks = getCurrentWindowsTasksRunningOnServer().Count;
            while (currentTasks > 0 && retries < 2)
            {
                for (DateTime until = DateTime.Now.AddMilliseconds(1000 * 120); DateTime.Now < until; Thread.Sleep(100))
                    Application.DoEvents();
                currentTasks = getCurrentWindowsTasksRunningOnServer().Count;
                retries++;
            }
            return currentTasks <= 0;

        }
        /// <summary>
        /// Chooses start or stop from the status label's text: Stopped or Not Installed starts the
        /// service, and any other status, such as Running or StartPending, stops it.
        /// </summary>
        private void btnStopStartService_Click(object sender, EventArgs e)
        {
            if (_sm == null)
            {
                return;
            }
            if (lbServerStatus.Text.ToUpper() == "STOPPED" || lbServerStatus.Text.ToUpper() == "NOT INSTALLED")
            {
                AddToLog("Starting Service!");
                try
                {
                    // The start path validates with prompts and writes the current controls to
                    // configuration before starting.
                    doValidation();
                    updateModelFromUI();
                    _controller.Write(_config);

                    if (!waitOnTasksToStartService())
                    {
                        throw new ApplicationException("Windows Task server is running tasks.");
                    }

                    try
                    {
                        if (_sm.Start())
                        {
                            lbServerStatus.Text = "Running";
                            btnStopStartService.Text = "Stop";
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Warn("Unable to start service: " + ex.Message);
                        // A start failure is shown as Not Installed, and the button keeps offering
                        // Start.
                        lbServerStatus.Text = "Not Installed";
                        btnStopStartService.Text = "Start";
                    }
                }
                catch (ApplicationException ex)
                {
                    MessageBox.Show("Unable to start service: " + ex.Message + ".  Please start manually.");
                }
                catch
                {
                    MessageBox.Show("Failed to start Service.  Please start manually.");
                }
            }
            else
            {
                AddToLog("Stopping Service!");
                try
                {
                    _sm.Stop();
                    lbServerStatus.Text = "Stopped";
                    btnStopStartService.Text = "Start";
                }
                catch
                {
                    MessageBox.Show("Failed to stop Service.  Please start manually.");
                }
            }
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens a fixed web address with the shell's default handler.
            Process.Start("http://developer.autodesk.com");
        }

        /// <summary>
        /// Manual or Disabled start modes prompt to open the services console and return. Otherwise
        /// it tries to start the service and logs any failure.
        /// </summary>
        private void CheckServiceStatus()
        {
            ServiceStartMode start = (ServiceStartMode)_sm.GetStartType();
            if (start == ServiceStartMode.Manual)
            {
                if (MessageBox.Show("The Clarity Windows Task Service is set to start manually, automatic start is recommended.  Please change it to automatic. Do you want to start the services control panel?", "Service", MessageBoxButtons.YesNoCancel) == DialogResult.Yes)
                {
                    Process.Start("services.msc");
                }
                return;
            }
            if (start == ServiceStartMode.Disabled)
            {
                if (MessageBox.Show("The Clarity Windows Task Service is disabled, automatic start is recommended.  Please change it to automatic. Do you want to start the services control panel?", "Service", MessageBoxButtons.YesNoCancel) == DialogResult.Yes)
                {
                    Process.Start("services.msc");
                }
                return;
            }
            try
            {
                _sm.Start();
            }
            catch (Exception ex)
            {
                _log.Warn("Unable to start service: " + ex.Message);
            }
        }

        /// <summary>
        /// Only reacts when the user picks a non-first entry while the combo has focus, so
        /// selections made in code during load do not prompt. For the ADOBEPDF entry it warns when
        /// that driver's registry entries cannot be found.
        /// </summary>
        private void comboBoxPDFDriverType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBoxPDFDriverType.SelectedIndex == 0)
            {
                return;
            }

            if (string.IsNullOrEmpty(comboBoxPDFDriverType.Text))
            {
                return;
            }

            if (_config == null)
            {
                return;
            }

            if (!comboBoxPDFDriverType.IsHandleCreated || !comboBoxPDFDriverType.Focused)
            {
                return;
            }

            if (comboBoxPDFDriverType.SelectedItem == null)
            {
                return;
            }

            //This is the default for adobe since it will not let us control these key via printer settings (that are separate)
            var pdfConvert = comboBoxPDFDriverType.Text.Replace(" ", string.Empty).ToUpper();
            if (pdfConvert.Equals("ADOBE PDF") || pdfConvert.Equals("ADOBEPDF"))
            {
                if (!PDFDriverExists.CanGetDriver(pdfConvert, false))
                {
                    System.Windows.Forms.MessageBox.Show("Unable to find registry entries for " + pdfConvert +
                        " PDF driver. Configure the printer settings for PDF Output Folder to initialize the product.");
                }
            }
        }

        private void OnRevitErrorHandlingChange(object sender, EventArgs e)
        {
            // Same rule as in DisableLockedControls, but without the lock check.
            clbRevitErrors.Enabled = cbRevitErrorHandling.SelectedItem?.ToString() == "Specified";
        }

        private void btnAddDialog_Click(object sender, EventArgs e)
        {
            // Works only when the grid's source is a BindingList<DialogAnswer>; the new row starts
            // with an empty id and answer 1.
            var bindingList = dgvDialogs.DataSource as BindingList<DialogAnswer>;
            if (bindingList != null)
            {
                bindingList.Add(new DialogAnswer("","1"));
            }
        }

        private void btnRemoveDialog_Click(object sender, EventArgs e)
        {
            // Removes the first selected row; the grid itself does not let users delete rows, so
            // this button is how a row is removed.
            if (dgvDialogs.SelectedRows.Count>0)
            {
                dgvDialogs.Rows.Remove(dgvDialogs.SelectedRows[0]);
            }
            else
            {
                MessageBox.Show("You must select a row to remove...");
            }
        }
        #endregion        
    }
}
