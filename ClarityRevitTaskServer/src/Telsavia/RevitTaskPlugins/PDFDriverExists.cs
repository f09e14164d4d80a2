using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Telsavia.RevitTaskPlugins
{
    internal class PDFDriverExists
    {

        //Force installation of printer
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int AddPrinterConnection(string pszBuffer);


        //how to add a printer to test suite that did not exist on machine
        //sc stop spooler
        //del in C:\Windows\System32\spool\PRINTERS
        //net start spooler
        // printer will be taken out of Clarity Print computer list but should auto add after revit open/ use of printer



        //This version will attempt to install the printer if it cannot be found
        public static System.Boolean CanGetPrinter(string printerName, bool checkSetup = false, Action<string> logFunction = null)
        {
            System.String DriverNameU = printerName.ToUpper().Replace(" ", String.Empty);

            if (IsPrinterInstalled(DriverNameU, null)) { return true; }

            //maybe we cannot see the printer because it is not instantiated, so try adding it
            int result = InstallPrinter(printerName, logFunction);

            //nonzero: great; on 0 the error code below is read from the last Win32 error
            //1801: Invalid Parameter - Printer Name is NULL or invalid
            //1930: Incompatible Printer Driver
            //5: Access is Denied

            if (result == 0)
            {
                logFunction?.Invoke("Unable to install printer because " + printerResultToString(Marshal.GetLastWin32Error()));
            }

            //if we did indeed add it, then it should show now
            return IsPrinterInstalled(DriverNameU, logFunction);
        }

        private static string printerResultToString(int result)
        {
            switch (result)
            {
                case 5:
                    return "access is denied.";
                case 1801:
                    return "invalid printer name.";
                case 1930:
                    return "incompatible printer driver.";
                default:
                    return "unknown error";
            }
        }

        // Accepts names like PDF-XChange, BLUEBEAM PDF or ADOBE PDF
        public static System.Boolean CanGetDriver(string driverName, bool checkSetup = false, Action<string> logFunction = null)
        {
            String DriverNameU = driverName.ToUpper().Replace(" ", String.Empty);

            if (IsXChange(driverName))
            {
                DriverNameU = "PDF-XCHANGE";
            }

            switch (DriverNameU)
            {
                // The types stored in the registry do not match the name of the printer when standard.
                // The standard printer requires all capitals and no spaces.
                case "CLARITYPDF":
                    break;
                case "PDF-XCHANGE":
                    return IsPrinterInstalled(driverName.ToUpper().Replace(" ", String.Empty), logFunction);
                case "BLUEBEAMPDF":
                case "BLUEBEAM PDF":
                // Validate that the Registry Key still exists for Bluebeam.
                // If the registry key does not exist, no access to settings
                List<String> keys = new List<String>();
                    
                    findRegKeysForBluebeam("Software\\Bluebeam Software\\", keys);
                    if (keys == null || keys.Count == 0 || Registry.CurrentUser.OpenSubKey(keys.First()) == null)
                    {
                        if (logFunction != null)
                        {
                            logFunction.Invoke("Unable to find Bluebeam Registry Key 'Printer Driver' in 'CurrentUser\\Software\\Bluebeam Software\\'");
                        }
                        return false;
                    }
                    return IsPrinterInstalled(DriverNameU, logFunction);

                case "ADOBE PDF":
                case "ADOBEPDF":
                // Validate that the Registry Key still exists for Adobe Acrobat Distiller.
                // If the registry key does not exist, no access to settings
                    if (Registry.CurrentUser.OpenSubKey("Software\\Adobe\\Acrobat Distiller\\") == null)
                    {
                        if (logFunction != null)
                        {
                            logFunction.Invoke("Unable to find Adobe Registry Key 'CurrentUser\\Software\\Adobe\\Acrobat Distiller'");
                        }
                        return false;
                    }
                    // Unable to access the settings for the Adobe drivers make sure
                    // they are installed.
                    // Validate that the Registry Key still exists for Adobe Acrobat Distiller AdobePDFOutputFolder.
                    // If the Job Options have absolute folder, the registry key does not exist, no access to settings
                        if ( checkSetup )
                        {
                        if (String.IsNullOrEmpty(findRegKeyForDistiller("AdobePDFOutputFolder", "")))
                        {
                            if (logFunction != null)
                            {
                                logFunction.Invoke("Unable to find Adobe Registry Key 'AdobePDFOutputFolder' in 'CurrentUser\\Software\\Adobe\\Acrobat Distiller'");
                            }
                            return false;
                        }
                        return IsPrinterInstalled(DriverNameU, logFunction);
                        }
                        return IsPrinterInstalled(DriverNameU, logFunction);

                // Validate that the Registry Key still exists for EDocPrinter PDF.
                // If the registry key does not exist, no access to settings
                case "EDOCPRINTER PDF PRO":
                case "EDOCPRINTERPDFPRO":
                    if (Registry.CurrentUser.OpenSubKey("Software\\ITEKSOFT\\eDocPrinter\\PDF\\5.0\\Profiles\\eDocPrinter PDF Pro\\") == null)
                    {
                        if (logFunction != null)
                        {
                            logFunction.Invoke("Unable to find EdocPrinter Registry Key 'CurrentUser\\Software\\ITEKSOFT\\eDocPrinter\\PDF\\5.0\\Profiles\\eDocPrinter PDF Pro\\'");
                        }
                        return false;
                    }
                    return IsPrinterInstalled(DriverNameU, logFunction);

                // Validate that the directory structure is still intact for PDF Writer - bioPDF
                // If the directory structure does not exist, no access to settings
                case "NEWFORMAPDF":
                case "PDFWRITER-BIOPDF":
                    bool foundPrinter = false;
                    // We expect to find a "PDF Writer" directory containing 1 or more subdirectories representing a different PDF printer.
                    string directory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PDF Writer");
                    if (Directory.Exists(directory))
                    {
                        foreach (string subDirectory in Directory.GetDirectories(directory))
                        {
                            string lastFolderName = Path.GetFileName(Path.GetFullPath(subDirectory).TrimEnd(Path.DirectorySeparatorChar));
                            if (lastFolderName.Replace(" ", String.Empty).ToUpper() == DriverNameU && BioPDFPrintersSupported.Contains(lastFolderName))
                            {
                                foundPrinter = true;
                                break;
                            }
                        }
                    }

                    if ( !foundPrinter )
                    {
                        if (logFunction != null)
                        {
                            logFunction.Invoke("Unable to find PDF Writer Directory '" + directory + "'");
                        }
                        return false;
                    }

                    return IsPrinterInstalled(DriverNameU, logFunction);
            }

            return IsPrinterInstalled(DriverNameU, logFunction);
        }

        public static string[] MutexedDriverNames = new String[] { "CLARITYPDF", "BLUEBEAM PDF", "ADOBE PDF", "EDOCPRINTER PDF PRO", "PDF WRITER - BIOPDF", "NEWFORMA PDF" };

        public static System.Boolean NeedsSharedResourceMutex(string driverName)
        {
            if (IsXChange(driverName)) { return false; }
            return true;
        }

        public static System.Boolean IsXChange(string driverName)
        {            
            String type = "";
            if (getPrinterDriverTypeFromRegistry(driverName, out type) && type.ToUpper().StartsWith("PDF-XCHANGE")) { return true; } 
            return false;
        }

        public static List<String> GetAllXChange()
        {
            List<String> retVal = new List<string>();
            String key = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Printers";
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key, false);
            if (regKey != null)
            {
                string[] subkeyNames = regKey.GetSubKeyNames();

                foreach (string drivKey in subkeyNames)
                {
                    try
                    {
                        RegistryKey kk = regKey.OpenSubKey(drivKey);
                        Object o = kk.GetValue("Printer Driver");
                        if (o != null && o is String && o.ToString().ToUpper().StartsWith("PDF-XCHANGE"))
                        {
                            //get the name
                            Object n = kk.GetValue("Name");
                            if (n != null && n is String)
                            {
                                String name = n.ToString();
                                if (!name.Contains("XChange Dev") && !retVal.Contains(name)) retVal.Add(name);
                            }
                                
                        }
                    } catch { }
                }
            }

            return retVal;
        }

        private static System.Int32 InstallPrinter(String printerName, Action<string> logFunction)
        {
            return AddPrinterConnection(printerName);
        }

        public static System.Boolean CanQueryInstalledPrinters(Action<string> logFunction)
        {
            try
            {
                PrinterSettings.StringCollection printers = PrinterSettings.InstalledPrinters;
                if (printers == null || printers.Count == 0)
                {
                    throw new SystemException("No installed printers found!");
                }
            }
            catch (Exception e)
            {
                if (logFunction != null)
                {
                    logFunction.Invoke("Unable to access installed printers. Verify the Clarity Task Tray user has permissions to the print spooler on the machine. Details: " + e.Message);
                }
                return false;
            }
            return true;
        }

        private static System.Boolean IsPrinterInstalled(String DriverNameU, Action<string> logFunction)
        {
            if ( !CanQueryInstalledPrinters(logFunction) ) { return false; }
            
            //iterate through all printers, is there one that looks like DriverName?
            System.Boolean isInstalled = false;
            List<String> installedDriverNames = new List<string>();
            foreach (var printer in PrinterSettings.InstalledPrinters)
            {
                String installedName = ((String)printer).ToUpper().Replace(" ", String.Empty);
                installedDriverNames.Add(installedName);
                if (installedName == DriverNameU)
                { isInstalled = true; }
            }

            if (!isInstalled && logFunction != null)
            {
                logFunction.Invoke(
                    String.Format("Unable to find printer '{0}' in the list of installed printers {1}", 
                      DriverNameU, String.Join(", ", installedDriverNames)
                      ));
            }
            return isInstalled;
        }

        // Bluebeam has Sub registry keys with unique subkeys. So we need to find all the subkeys that could point to our Printer Driver setting.
        // The name of the subkeys are different between installed machines. And another nuance of the unique keys is that the "full path" is not
        // stored with the Printer Driver setting on install. So once we find the subkey, we need to save the path so that the full path
        // can be saved with the Printer Driver setting.
        public static void findRegKeysForBluebeam(String keyStart, List<String> keys)
        {
            String key = keyStart;
            String seekKey = "Printer Driver";
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(key, false);

            if (regKey != null)
            {
                string[] subkeyNames = regKey.GetSubKeyNames();

                foreach (string drivKey in subkeyNames)
                {
                    try
                    {
                        // Found key is ignore case equal to compare item.
                        // Add to list of registry keys.
                        if (string.Compare(drivKey, seekKey, true) == 0)
                        {
                            keys.Add(key + drivKey);
                        }
                        // Recursive call for down into subkeys.
                        findRegKeysForBluebeam(key + drivKey + "\\", keys);
                    }
                    catch { }
                }
                regKey.Close();
            }
        }

        // Get the value from Printers Key where the driverName from the Printer only part of the entire Printer Driver path.
        public static System.Boolean getPrinterDriverTypeFromRegistry(String driverName, out String type)
        {
            String key = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Printers";
            type = "";
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key, false);
            if (regKey != null)
            {
                string[] subkeyNames = regKey.GetSubKeyNames();

                foreach (string drivKey in subkeyNames)
                {
                    try
                    {
                        // If the key is the same, there are no funny chars to consider.
                        // Return if found.
                        if (string.Compare(drivKey, driverName, true) == 0)
                        {
                            RegistryKey newKey = regKey.OpenSubKey(drivKey);
                            Object o = newKey.GetValue("Printer Driver");
                            if (o != null && o is String)
                            {
                                type = o.ToString();
                                return true;
                            }
                        }
                    }
                    catch { }
                }
            }
            return false;
        }

        // Find the location of the existing registry key for the "CurrentUser\Software\Adobe\Acrobat Distiller" keys.
        // The registry keys may have different subkeys but we will return the key if we find the option or the subkey.
        // The orginal driver has folder structures so we need to find the correct location.
        public static String findRegKeyForDistiller(String keyToFind, string defaultString)
        {
            String key = "Software\\Adobe\\Acrobat Distiller\\";

            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(key, false);
            if (regKey != null)
            {
                string[] subkeyNames = regKey.GetSubKeyNames();

                foreach (string keyName in subkeyNames)
                {
                    try
                    {
                        // If the key is the same, there are no funny chars to consider.
                        // Return if found.
                        if (string.Compare(keyName, keyToFind, true) == 0)
                        {
                            return key + keyName;
                        }
                        // Else lets look at the subkeys. Letting the exception occur if it cannot be found.
                        RegistryKey newKey = regKey.OpenSubKey(keyName, true); 

                        string[] subIcmKeyNames = newKey.GetSubKeyNames();

                        foreach (string icmKeyName in subIcmKeyNames)
                        {
                            if (string.Compare(icmKeyName, keyToFind, true) == 0)
                            {
                                return key + keyName + "\\" + icmKeyName;
                            }
                        }
                    }
                    catch { }

                }
            }

            return defaultString;
        }

        internal static Boolean DoesMutexExist(String mutexName)
        {
            try {
                Mutex m = Mutex.OpenExisting(mutexName);
                m.Dispose();
                return true;
            } catch {}
            return false;
        }

        public static string TASKSERVERMUTEX_USERSPECIFICRESOURCES = "{96188ffc-0348-49a2-94c6-8d854786f502}";
        public static string PDF_USER_SPECIFIC_RESOURCE = "PDFREGISTRY";
        public static List<String> GetUnusedDrivers()
        {
            List<String> retVal = new List<string>();

            foreach (String name in MutexedDriverNames)
            {
                if (!DoesMutexExist(TASKSERVERMUTEX_USERSPECIFICRESOURCES + PDF_USER_SPECIFIC_RESOURCE + name))  //mutex not present, not in use
                {
                    if (CanGetDriver(name, true))
                        retVal.Add(name);
                }
            }
            return retVal;
        }

        internal static Boolean IsDriverUnused(string pDFDefault, Action<string> logFunction)
        {
            String n = pDFDefault.ToUpper();
            if (!DoesMutexExist(TASKSERVERMUTEX_USERSPECIFICRESOURCES + PDF_USER_SPECIFIC_RESOURCE + n))  //mutex not present, not in use
            {
                if (CanGetDriver(n, true,logFunction))
                    return true;
            }
            return false;
        }

        public static string[] BioPDFPrintersSupported = new string[] { "PDF Writer - bioPDF", "Newforma PDF" };
    }
}
