/*
 * Chooses the PDF output driver for a print task and supplies the registry helpers that BasePDF
 * subclasses share. GetDriver normalizes the requested name and checks through PDFDriverExists
 * that the matching driver is available. When the driver is unavailable or the name is unknown, it
 * falls back to ClarityPDF. GetPrinter instead returns a PrinterPDF for a plain printer, or null.
 * BasePDF holds the logger and a per-user registry helper; its protected get, set and delete
 * methods read and write settings under RegistrySubKey or a given key. PrinterPDF is a
 * pass-through driver whose setup and cleanup do nothing.
 */
using System;
using System.Linq;
using Microsoft.Win32;

using System.Printing;
using System.Xml.Serialization;
using System.IO.Compression;
using Telsavia.PluginAPI;


namespace Telsavia.RevitTaskPlugins
{
    public class PDFDriverFactory
    {
        /// <summary>
        /// When GetDriver creates a BioPDF, it picks index 0 or 1 by case label, so the order of
        /// these names matters.
        /// </summary>
        public static string[] BioPDFPrintersSupported = new string[] { "PDF Writer - bioPDF", "Newforma PDF" };

        /// <summary>
        /// In seconds; PrinterPDF reports this value as its minimum wait time.
        /// </summary>
        public static double MINIMUM_WAIT_TIME_DEFAULT = 1;

        public static bool CanGetDriver(string DriverName)
        {
            return PDFDriverExists.CanGetDriver(DriverName, false);
        }

        /// <summary>
        /// Returns a PrinterPDF only when PDFDriverExists finds the printer, and null otherwise.
        /// Unlike GetDriver, errMsg here is an input and is never set.
        /// </summary>
        public IPDFDriver GetPrinter(string PrinterName, string errMsg, ITaskLogger taskLog)
        {
            if (PDFDriverExists.CanGetPrinter(PrinterName, false))
            {
                return new PrinterPDF(PrinterName, taskLog);
            }
            return null;
        }

        /// <summary>
        /// Uppercases the name and strips spaces before the switch, so Clarity PDF becomes
        /// CLARITYPDF and returns a ClarityPDF. Names that IsXChange accepts are mapped to
        /// PDF-XCHANGE first. For the other drivers the availability check decides. When it fails,
        /// errMsg explains and control breaks out to the ClarityPDF return. An unknown name also
        /// gets ClarityPDF but leaves errMsg empty.
        /// </summary>
        public IPDFDriver GetDriver(string DriverName, out string errMsg, ITaskLogger taskLog)
        {
            errMsg = "";
            string driver = DriverName.ToUpper().Replace(" ", String.Empty);
            if (PDFDriverExists.IsXChange(DriverName)) driver = "PDF-XCHANGE"; // this matches the PDFXCHANGE naming from printing and the xChange style

            switch (driver)
            {
                case "CLARITYPDF" : return new ClarityPDF(taskLog);
                case "PDF-XCHANGE" :
                    // This branch checks availability with the caller's original name; the other
                    // branches check with the normalized one.
                    if (PDFDriverExists.CanGetDriver(DriverName, false))
                    {
                        return new XChangeStdPDF(taskLog);
                    }
                    errMsg = "Unable to get X-Change PDF driver, defaulting to ClarityPDF";
                    break;

              
                case "BLUEBEAMPDF":
                case "BLUEBEAM PDF":
                    if (PDFDriverExists.CanGetDriver(driver, false))
                    {
                        return new BluebeamPDF(taskLog);
                    }
                    errMsg = "Unable to get Bluebeam driver, defaulting to ClarityPDF";
                    break;
                case "ADOBE PDF":
                case "ADOBEPDF":
                    if (PDFDriverExists.CanGetDriver(driver, false))
                    {
                        return new AdobePDF(taskLog);
                    }
                    errMsg = "Unable to get Adobe PDF driver, defaulting to ClarityPDF";
                    break;
                case "EDOCPRINTER PDF PRO":
                case "EDOCPRINTERPDFPRO":
                    if (PDFDriverExists.CanGetDriver(driver, false))
                    {
                        return new EdocPrinterPDFPro(taskLog);
                    }
                    errMsg = "Unable to get EdocPrinter Pro PDF driver, defaulting to ClarityPDF";
                    break;
                case "PDFWRITER-BIOPDF":
                    if (PDFDriverExists.CanGetDriver(driver, false))
                    {
                        return new BioPDF(BioPDFPrintersSupported[0], taskLog);
                    }
                    errMsg = "Unable to get Bio PDF driver, defaulting to ClarityPDF";
                    break;
                case "NEWFORMAPDF":
                    if (PDFDriverExists.CanGetDriver(driver, false))
                    {
                        return new BioPDF(BioPDFPrintersSupported[1], taskLog);
                    }
                    errMsg = "Unable to get Newforma PDF driver, defaulting to ClarityPDF";
                    break;
                default:
                    break;
            }
            // Reached after every failed check and for unknown names, so this method never returns
            // null.
            return new ClarityPDF(taskLog);
        }
    
    }


    /// <summary>
    /// Shared base for drivers. It keeps the logger and a registry helper for the Windows user
    /// given by WindowsUserSid, and defaults NeedsExtraSubmit, PostSubmit and
    /// InitPrintingPreferences to doing nothing.
    /// </summary>
    internal class BasePDF
    {
        public string Name { get; set; }
        protected string AppPath { get; private set; }

        public void SetAppPath(string path)
        {
            AppPath = path;
        }

        public ITaskLogger _log;
        public void SetLogger(ITaskLogger log)
        {
            _log = log;
        }

        public bool NeedsExtraSubmit()
        {
            return false;
        }

        public void PostSubmit()
        { }

        protected UserSidRegistryUtils _userSidRegistryUtils;

        private string _windowsUserSid;

        /// <summary>
        /// Setting the SID rebuilds the registry helper, so later registry calls use a helper built
        /// for that SID.
        /// </summary>
        public string WindowsUserSid
        {
            get { return _windowsUserSid; }
            set
            {
                _windowsUserSid = value;
                _userSidRegistryUtils = new UserSidRegistryUtils(value);
            }
        }

        public void InitPrintingPreferences(Task t)
        { }

        /// <summary>
        /// Empty by default; the registry helpers that take no key argument all work under this
        /// subkey.
        /// </summary>
        protected string RegistrySubKey = "";

        public BasePDF(ITaskLogger taskLog)
        {
            _log = taskLog;
            // Built here while WindowsUserSid is still unset; assigning the property later
            // replaces it.
            _userSidRegistryUtils = new UserSidRegistryUtils(WindowsUserSid);
        }

        /// <summary>
        /// Opens the subkey writable, creating it when it is missing, then sets the value. Any
        /// failure is logged and rethrown as ApplicationException, which carries only the original
        /// message and the current user name.
        /// </summary>
        protected void setPDFRegistry(string valueName, object value)
        {
            try
            {
                RegistryKey key = _userSidRegistryUtils.GetBaseKey().OpenSubKey(_userSidRegistryUtils.GetSubKey(this.RegistrySubKey), true);
                if (key == null)
                {
                    key = _userSidRegistryUtils.GetBaseKey().CreateSubKey(_userSidRegistryUtils.GetSubKey(this.RegistrySubKey), true);
                }
                using (key)
                {
                    key.SetValue(valueName, value);
                }
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Log("Unable to create PDF Registry entries with user " + Environment.UserName + ". Details: " + ex.Message);
                }
                throw new ApplicationException("Unable to create PDF Registry entries with user " + Environment.UserName + ". Details: " + ex.Message);
            }
        }

        protected void log(string msg, bool Host = false)
        {
            if (_log != null)
            {
                if (Host)
                {
                    _log.Log(msg, true);// include in the Host system log
                }
                else
                {
                    _log.Log(msg); // don't include in the system log
                }
            }
        }

        /// <summary>
        /// Reads one value after opening the subkey or creating it when missing, so a missing key
        /// or value yields null rather than an error. Failures are rethrown as
        /// ApplicationException.
        /// </summary>
        protected object getPDFRegistry(string valueName)
        {
            try
            {
                object result = null;
                RegistryKey key = _userSidRegistryUtils.GetBaseKey().OpenSubKey(_userSidRegistryUtils.GetSubKey(this.RegistrySubKey), false);
                if (key == null)
                {
                    key = _userSidRegistryUtils.GetBaseKey().CreateSubKey(_userSidRegistryUtils.GetSubKey(this.RegistrySubKey), false);
                }
                using (key)
                if (key != null)
                {
                    result = key.GetValue(valueName);
                }
                return result;
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Log("Unable to query PDF Registry entries with user " + Environment.UserName + ". Details: " + ex.Message);
                }
                throw new ApplicationException("Unable to query PDF Registry entries with user " + Environment.UserName + ". Details: " + ex.Message);
            }
        }

        /// <summary>
        /// Same as the other setter, but works under an explicit subkey instead of RegistrySubKey.
        /// </summary>
        protected void setPDFRegistry(string cuRegKey, string valueName, object value)
        {
            try
            {
                RegistryKey key = _userSidRegistryUtils.GetBaseKey().OpenSubKey(_userSidRegistryUtils.GetSubKey(cuRegKey), true);
                if (key == null)
                {
                    key = _userSidRegistryUtils.GetBaseKey().CreateSubKey(_userSidRegistryUtils.GetSubKey(cuRegKey), true);
                }
                using (key)
                key.SetValue(valueName, value);
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Log("Unable to create PDF Registry entries with user " + Environment.UserName + ". Details: " + ex.Message);
                }
                throw new ApplicationException("Unable to create PDF Registry entries with user " + Environment.UserName + ". Details: " + ex.Message);
            }
        }

        /// <summary>
        /// Read under an explicit subkey; returns null when the value is absent.
        /// </summary>
        protected object getPDFRegistry(string cuRegKey, string valueName)
        {
            try
            {
                RegistryKey key = _userSidRegistryUtils.GetBaseKey().OpenSubKey(_userSidRegistryUtils.GetSubKey(cuRegKey), false);
                if (key == null)
                {
                    key = _userSidRegistryUtils.GetBaseKey().CreateSubKey(_userSidRegistryUtils.GetSubKey(cuRegKey), false);
                }
                using (key)
                return key.GetValue(valueName);
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Log("Unable to query PDF Registry entries with user " + Environment.UserName + ". Details: " + ex.Message);
                }
                throw new ApplicationException("Unable to query PDF Registry entries with user " + Environment.UserName + ". Details: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a string value and accepts TRUE or FALSE in any case, so True and true both give
        /// true. A missing or empty value gives defaultB, and any other text gives false. A
        /// non-string value makes the cast throw, which is rethrown as ApplicationException.
        /// </summary>
        protected bool getPDFRegistryBool(string valuename, bool defaultB)
        {
            try
            {
                // some of the writers use TRUE/false and some use /True and /False we don't want to throw up on mismatches of those
                bool ret = false;
                RegistryKey key = _userSidRegistryUtils.GetBaseKey().OpenSubKey(_userSidRegistryUtils.GetSubKey(this.RegistrySubKey), false);
                if (key == null)
                {
                    key = _userSidRegistryUtils.GetBaseKey().CreateSubKey(_userSidRegistryUtils.GetSubKey(this.RegistrySubKey), false);
                }
                using (key)
                if (key != null)
                {

                    string str = (string)(key.GetValue(valuename));
                    if (string.IsNullOrEmpty(str)) return defaultB;

                    if (str.ToUpper() == "TRUE") return true;
                    if (str.ToUpper() == "FALSE") return false;
                    
                }
                return ret;
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Log("Unable to query PDF Registry entries with user " + Environment.UserName + ". Details: " + ex.Message);
                }
                throw new ApplicationException("Unable to query PDF Registry entries with user " + Environment.UserName + ". Details: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing value gives defaultB. The stored value must be an int, because the unboxing
        /// cast throws for strings and other types, and that error is rethrown as
        /// ApplicationException.
        /// </summary>
        protected int getPDFRegistryInt(string valuename, int defaultB)
        {
            try
            {
                int ret = 0;
                RegistryKey key = _userSidRegistryUtils.GetBaseKey().OpenSubKey(_userSidRegistryUtils.GetSubKey(this.RegistrySubKey), false);
                if (key == null)
                {
                    key = _userSidRegistryUtils.GetBaseKey().CreateSubKey(_userSidRegistryUtils.GetSubKey(this.RegistrySubKey), false);
                }
                using (key)
                if (key != null)
                {

                    object value = key.GetValue(valuename);
                    if (value == null) return defaultB;
                    ret = (int)value;
                }
                return ret;
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Log("Unable to query PDF Registry entries with user " + Environment.UserName + ". Details: " + ex.Message);
                }
                throw new ApplicationException("Unable to query PDF Registry entries with user " + Environment.UserName + ". Details: " + ex.Message);
            }

        }

        protected void deletePDFRegistryValue(string subKey, string val)
        {
            try
            {
                RegistryKey key = null;
                // With an explicit subkey and no SID, the value is deleted directly under
                // HKEY_CURRENT_USER. Otherwise the SID helper is used with the given subkey, or
                // with RegistrySubKey when none is given.
                if (!String.IsNullOrEmpty(subKey) && String.IsNullOrEmpty(WindowsUserSid))
                {
                    log("Deleting Current User key " + subKey, false);
                    key = Registry.CurrentUser.OpenSubKey(subKey, true);
                }
                else
                {
                    string targetKey = String.IsNullOrEmpty(subKey) ? this.RegistrySubKey : subKey;
                    log("Deleting Windows User key " + _userSidRegistryUtils.GetSubKey(targetKey), false);
                    key = _userSidRegistryUtils.GetBaseKey().OpenSubKey(_userSidRegistryUtils.GetSubKey(targetKey), true);
                }
                using (key)
                if (key != null)
                {
                    // DeleteValue throws when the value is absent; the catch only logs, so this
                    // cleanup never fails the caller.
                    key.DeleteValue(val);
                }

            }
            catch (Exception ex)
            {
                log($"Exception cleaning up PDF Registry: {ex.GetType().Name} : {ex.Message} - {subKey}", false);
            }
        }

        /// <summary>
        /// Deletes the whole RegistrySubKey. Passing false means a missing key is not an error, and
        /// any other failure is only logged.
        /// </summary>
        protected void deletePDFRegistry()
        {
            try
            {
                _userSidRegistryUtils.GetBaseKey().DeleteSubKey(_userSidRegistryUtils.GetSubKey(this.RegistrySubKey), false);
            }
            catch (Exception ex)
            {
                log("Exception cleaning up PDF Registry: " + ex.GetType().Name + ": " + ex.Message);
            }

        }
    }

    /// <summary>
    /// Driver for printing straight to a named printer. It reports IsToPrinter as true and cannot
    /// set an output folder, and its setup, cleanup and Dispose do nothing.
    /// </summary>
    internal class PrinterPDF : BasePDF, IPDFDriver, IDisposable
    {
        private string _name;

        public PrinterPDF(string printerName, ITaskLogger taskLog)
            : base(taskLog)
        {
            _name = printerName;
        }

        public double MinWaitTimeInSeconds { get { return PDFDriverFactory.MINIMUM_WAIT_TIME_DEFAULT; } }

        public bool CanSetFolder()
        {
            return false;
        }

        public void Dispose()
        {

        }

        public bool IsToPrinter()
        {
            return true;
        }

        public bool PrintCleanup()
        {
            return true;
        }

        public bool PrintSetup(string filename, string folder)
        {
            return true;
        }

        /// <summary>
        /// Explicit interface implementation: returns the printer name given to the constructor,
        /// which is kept apart from BasePDF.Name.
        /// </summary>
        string IPDFDriver.Name() { return _name; }
    }
}
