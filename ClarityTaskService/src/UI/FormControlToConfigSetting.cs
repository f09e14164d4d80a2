/*
 * Translates WinForms control names into the configuration setting names they edit. The
 * constructor fills a fixed table, and Get looks a control name up. For an unknown name, Get
 * stores and returns the name itself, so a control named after its setting needs no entry.
 */
using System.Collections.Generic;

namespace ClarityTaskService.UI
{
    /// <summary>
    /// Handles all the translation between UI controls and ConfigSettings
    /// </summary>
    class FormControlToConfigSetting
    {
        /// <summary>
        /// Keys are control names and values are setting names. Values can repeat: rbSelectedTime
        /// and rb24hr both map to Is24Hour, so a setting name does not identify a single control.
        /// </summary>
        private IDictionary<string, string> _nameToForm = new Dictionary<string, string>(); //[control.Name]

        public FormControlToConfigSetting()
        {
            // Dictionary.Add throws ArgumentException on a repeated key, so each control name may
            // appear only once in this list or construction fails.
            _nameToForm.Add("timePick1", "StartTime");
            _nameToForm.Add("timePick2", "EndTime");

            _nameToForm.Add("tbPollingInterval", "PollingFrequency");
            _nameToForm.Add("tbReleaseInterval", "ReleaseInterval");
            // An identity entry gives the same result Get would produce by its fallback.
            _nameToForm.Add("RevitInfoValues", "RevitInfoValues");

            
            
            _nameToForm.Add("cbUseViewer", "UseViewer");
            _nameToForm.Add("cbRunHidden", "RunHidden");

            _nameToForm.Add("cbEnableUpgrades", "EnableTasksWithUpgrades");
            _nameToForm.Add("cbFinishDeadTasks", "FinishApparentlyDeadTasks");
            _nameToForm.Add("cbAllowMultiple", "AllowMultipleHostAppSessions");
            _nameToForm.Add("cbValidatePaths", "ValidatePathsAccessible");
            _nameToForm.Add("cbValidateBIM360Login", "ValidateBIM360Login");

            _nameToForm.Add("tbAutoShutdown", "HostAppShutdown");            
            
            _nameToForm.Add("tbRevitFiles", "TempFileLocation");
            _nameToForm.Add("tbArtifactFolder", "ArtifactFileLocation");
            
            _nameToForm.Add("cbPingTest", "PingTestFileTasks");
            _nameToForm.Add("tbMaxPing", "MaxPingTime");
            _nameToForm.Add("cbPeriodicCleanup", "PeriodicCleanupRevit");
            _nameToForm.Add("cbPeriodicCleanArtifacts", "PeriodicCleanupArtifacts");
            _nameToForm.Add("cbPeriodicTempCleanup", "PeriodicCleanupTemp");
            _nameToForm.Add("cbPeriodicCleanupBIM360", "PeriodicCleanupBIM360Cache");
            _nameToForm.Add("rbSelectedTime", "Is24Hour");
            _nameToForm.Add("rb24hr", "Is24Hour");
            _nameToForm.Add("cbUserAddin", "UseUserFolderForAddin");
            _nameToForm.Add("cbSuppressRevitDlgs", "SuppressRevitDialogs"); 
            _nameToForm.Add("cbUpdateAsService", "UpdateAsAService");
            _nameToForm.Add("comboBoxPDFDriverType", "DefaultPDF");
            _nameToForm.Add("cbAllowMultipleRevitInstances", "AllowMultipleRevitInstances");
            _nameToForm.Add("tbMaximumInstanceNumber", "MaxInstancesOfRevit");
            _nameToForm.Add("tbMaxMemoryConsumption", "MaxRevitMemoryConsumptionPercentage");
            _nameToForm.Add("cbOverrideUNC", "OverrideArchiveWithHost");

            _nameToForm.Add("cbUseOtherPDFDrivers", "UseOtherPDFDrivers");
            _nameToForm.Add("cbPreempt", "PoachPostTaskActions");
            _nameToForm.Add("cbProcessWindowsTask", "ProcessWindowsTasks");
            _nameToForm.Add("tbScriptFolder", "ScriptFolder");
            _nameToForm.Add("cbRunService", "TaskServiceEnabled");
            _nameToForm.Add("cbSendOpenTimes", "SendFileOpenTimes");
            _nameToForm.Add("cbcbAdjustDesktopConnectorProjects", "cbAdjustDesktopConnectorProjects");
            _nameToForm.Add("cbRevitErrorHandling", "RevitErrorHandleOptions");
            _nameToForm.Add("clbRevitErrors.Name", "SpecifiedRevitErrorsToHandle");
            _nameToForm.Add("dgvDialogs", "DialogOverrideOptions");
            _nameToForm.Add("cbResetFailedTasks", "ResetTaskWhenOpenFails");

        }

        /// <summary>
        /// Get changes the table whenever it sees an unknown name. For example, Get("tbFoo") adds
        /// "tbFoo" → "tbFoo" and returns "tbFoo", and later calls find that stored entry. Known
        /// names such as "timePick1" return "StartTime".
        /// </summary>
        internal string Get(string control)
        {
            if (!_nameToForm.ContainsKey(control))
            {
                _nameToForm.Add(control, control);
            }

            return _nameToForm[control];
        }
    }
}
