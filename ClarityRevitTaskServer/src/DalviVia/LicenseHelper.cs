/*
 * Checks out a product license through the license manager, trying two product names against three
 * license file locations. The version defaults to the executing assembly's major version.
 * Initialize can replace it and can add a view for user-visible messages, so it must run before
 * CheckLicense for those values to apply. Messages go to log4net and, when a view is set, to that
 * view.
 */
using System;
using System.Reflection;
using log4net;
using System.IO;
using System.Linq;
using IMAGINiTReprise;

namespace DalviVia
{
    internal static class LicenseHelper
    {
        private static string _Version = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString();
        private static ILog _Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static ILogView _View;
        internal static string AuthorizationCode = "";

        internal static void Initialize(ILogView view, string version)
        {
            _View = view;
            _Version = version;
        }

        internal static bool CheckLicense()
        {
            // The first path comes from an environment variable or from a folder beside the
            // install. The other two are fixed files under the common application data folder
            // whose folder names differ only by a space.
            var path = getLicensePath();
            var path2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IMAGINiTTechnologies", "IMAGINiT.lic");
            var path3 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IMAGINiT Technologies", "IMAGINiT.lic");
            string[] products = { "ClarityTask", "ClarityTaskODP" };

            try
            {
                LMHandle64 licHandle = null;
                LMHandle64 licHandle2 = null;
                LMHandle64 licHandle3 = null;

                // Each product is tried at all three paths before the next product is tried, and
                // the first zero return code counts as success and returns at once.
                foreach (var product in products)
                {
                    log("Checking out: " + product + " " + _Version + " from " + path);
                    int ret = LicenseManager.CheckOut(product, _Version, 1, path, "", ref licHandle);
                    if (ret == 0)
                        return true;

                    log("Checking out: " + product + " " + _Version + " from " + path2);
                    int ret2 = LicenseManager.CheckOut(product, _Version, 1, path2, "", ref licHandle2);
                    if (ret2 == 0)
                        return true;

                    log("Checking out: " + product + " " + _Version + " from " + path3);
                    int ret3 = LicenseManager.CheckOut(product, _Version, 1, path3, "", ref licHandle3);
                    if (ret3 == 0)
                        return true;

                    // Failure details for a product are logged only after all three of its
                    // attempts have failed.
                    log("Try 1: " + path);
                    log("  Checkout Error: " + ret.ToString());
                    log("  Checkout Error Message: " + LicenseManager.GetErrorMessage(ref licHandle));

                    log("Try 2: " + path2);
                    log("  Checkout Error: " + ret2.ToString());
                    log("  Checkout Error Message: " + LicenseManager.GetErrorMessage(ref licHandle2));

                    log("Try 3: " + path3);
                    log("  Checkout Error: " + ret3.ToString());
                    log("  Checkout Error Message: " + LicenseManager.GetErrorMessage(ref licHandle3));
                }

                log("License Checkout Failed!");
                return false;
            }
            catch (Exception ex)
            {
                // Any exception ends the search: it is logged as fatal, shown on the view if one
                // is set, and the method returns false.
                _Log.Fatal("Exception while checking out license (" + products.ToString() + "," + _Version + " from " + path + ")", ex);
                var message = "Fatal exception while checking out license: " + ex.GetType().Name + ": " + ex.Message;
                if (_View != null)
                    _View.WriteLine(message);
            }

            return false;
        }

        private static string getLicensePath()
        {
            // A CLARITYLICENSE environment variable wins. Otherwise the file is looked for in a
            // License folder beside the assembly's directory, so an assembly under ...\App\bin
            // resolves to ...\App\License.
            string path = Environment.GetEnvironmentVariable("CLARITYLICENSE");
            if (string.IsNullOrEmpty(path))
            {
                var diGlobal = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

                return Path.Combine(diGlobal.Parent.FullName, "License", "IMAGINiT.lic");
            }

            return path;
        }

        private static void log(string msg)
        {
            _Log.Info(msg);
            if (_View != null)
                _View.WriteLine(msg);
        }

    } //end of class
} //end of namespace
