/*
 * Checks out a license for one feature at this assembly's major version, using a license file path
 * taken from an environment variable or from a chain of fallback folders. CheckLicense resolves
 * the path, runs the checkout and keeps the returned license's Options in AuthorizationCode for
 * later callers. Any exception is logged as fatal and reported as false.
 */
using System;
using System.Reflection;
using System.IO;
using Telsavia.PluginAPI;
using Clarity.DistributedTasks;
using VelbeDor.Licensing;
using log4net;
using Clarity.DistributedTasks.Utilities;

namespace DalviVia
{
	internal static class LicenseHelper
	{
		private static string _Version = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString();
        private static ILog _Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Stays empty until a checkout hands back a non-null license.
        /// </summary>
        internal static string AuthorizationCode = "";

        internal static bool CheckLicense()
		{
            string licensePath = getLicensePath();
			string[] tasks = new string[] { "ClarityTask"};
			string version = _Version;

			try
			{
                VelbeDor.License.LicenseHandlerUI lh = new VelbeDor.License.LicenseHandlerUI();
				log("Checking out: " + String.Join(",", tasks) + " " + version + " from " + licensePath);

                LicenseHandle license;
                bool success = lh.Checkout(tasks, version, licensePath, out license);
				log("Checkout Success: " + success.ToString());
				// Options are stored whenever a handle comes back, even if success is false.
				if (license != null)
				{
					// if a license is successfully grabbed, store the authorization code
					// so we can use it later
					AuthorizationCode = license.Options;
				}
				return success;
			}
			catch (Exception ex)
			{
                _Log.Fatal("Exception while checking out license (" + String.Join(",", tasks) + "," + version + " from " + licensePath + ")", ex);
			}
			return false;
		}

        /// <summary>
        /// Try finding the license file in a couple places.
        /// </summary>
        /// <returns>string: path to license file.</returns>
        private static string getLicensePath()
        {
            string lp = Environment.GetEnvironmentVariable("CLARITYLICENSE");
            // A non-empty variable wins outright, with no check that the file exists.
            if (string.IsNullOrEmpty(lp))
            {
                // Probes the License folder beside the assembly's parent folder first, then the
                // assembly's own folder, then two spellings under CommonApplicationData.
                lp = Path.Combine(new DirectoryInfo(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).Parent.FullName, "License", "VelbeDor.lic");
                if (!File.Exists(lp))
                {
                    // The service can also be run without Server.exe, which means the Service folder is the root folder
                    lp = Path.Combine(new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName, "License", "VelbeDor.lic");
                }
                if (!File.Exists(lp))
                {
                    lp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelbeDor Technologies", "VelbeDor.lic");
                }
                if (!File.Exists(lp))
                {
                    lp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelbeDorTechnologies", "VelbeDor.lic");
                }
            }

            // If no candidate exists, the last CommonApplicationData path is returned anyway.
            return lp;

        }

		private static void log(string msg)
		{
            _Log.Info(msg);
		}

	}
}
