/*
 * Starts and tracks one background Revit process that runs tasks for the tray. Before each launch
 * it rewrites the task server add-in manifest in the release's add-ins folder. Then it starts
 * Revit.exe from its install folder with command-line switches and environment variables,
 * optionally under another account, and sets its priority. Status moves from NotStarted to
 * Starting and Started, and becomes Stopped when the start fails, when isAlive finds the process
 * gone, or after Kill. The static helpers check a process id and remove the manifest with the same
 * folder rule as the install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Clarity.ProcessUtils.Utilities;
using log4net;

namespace ClarityTaskService
{
    /// <summary>
    /// One Revit that the tray launches to run tasks: it registers the task server add-in for the product's release
    /// (ClarityRevitTaskServer.addin in the Revit add-ins folder), starts the product's Revit.exe with the settings the
    /// add-in reads (CLARITYHOSTSERVER, CLARITYTASKINSTANCE, CLARITYPDFDRIVER, -RUNHIDDEN), and watches its process.
    /// </summary>
    internal class BackgroundRevitManager
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string AddinFile = "ClarityRevitTaskServer.addin";
        private const string AddinAssembly = "ClarityRevitTaskServer.dll";

        /// <summary>
        /// Lifecycle: NotStarted after construction, Starting during LaunchRevit, Started once
        /// Process.Start returns, Stopped after a failed start, an exit seen by isAlive, or Kill.
        /// </summary>
        internal enum RevitStatusEnum
        {
            NotStarted,
            Starting,
            Started,
            Stopped
        }

        private readonly bool _runHidden;
        private readonly bool _useViewer;
        private readonly string _resource;
        /// <summary>
        /// Null until LaunchRevit succeeds; GetProcessId reports -1 until then.
        /// </summary>
        private Process _process;

        public BackgroundRevitManager(RevitProductClone product, bool runHidden, bool useViewer, bool adjustDesktopConnectorProjects, string resourceToSendToRevit)
        {
            Product = product;
            _runHidden = runHidden;
            _useViewer = useViewer;
            _resource = resourceToSendToRevit;
            Status = RevitStatusEnum.NotStarted;
        }

        public RevitProductClone Product { get; }
        public bool PutAddinInUserFolder { get; set; }
        public string HostServer { get; set; }
        public string Language { get; set; }
        public RevitStatusEnum Status { get; private set; }
        public int Instance { get; private set; }
        public DateTime StartTime { get; private set; }

        public void LaunchRevit(int instance, RevitLaunchExtraDetails.SecurityManifestEx securityManifest, string priority)
        {
            Status = RevitStatusEnum.Starting;
            Instance = instance;
            // The manifest is written again on every launch, so it always points at the add-in
            // assembly found now.
            installAddin(Product, PutAddinInUserFolder);

            // UseShellExecute must be false for the EnvironmentVariables and the UserName, Domain
            // and Password below to take effect.
            var info = new ProcessStartInfo(Product.ExecutablePath, arguments())
            {
                UseShellExecute = false,
                WorkingDirectory = Product.InstallLocation
            };
            info.EnvironmentVariables["CLARITYHOSTSERVER"] = HostServer ?? "";
            info.EnvironmentVariables["CLARITYTASKINSTANCE"] = instance.ToString();
            // Set only when a resource is given, so Revit sees the variable as absent rather than
            // empty.
            if (!string.IsNullOrEmpty(_resource)) info.EnvironmentVariables["CLARITYPDFDRIVER"] = _resource;
            // With a user name in the manifest, Revit runs under that account with its profile
            // loaded; the name is split into user and domain parts first.
            if (securityManifest != null && !string.IsNullOrEmpty(securityManifest.Username))
            {
                string user = "", domain = "";
                UserUtils.SplitUserAndDomain(securityManifest.Username, ref user, ref domain);
                info.UserName = user;
                info.Domain = domain;
                info.Password = securityManifest.Password.StringToSecureString();
                info.LoadUserProfile = true;
            }

            _log.Info($"Launching {Product.Name} (instance {instance}): {info.FileName} {info.Arguments}");
            try
            {
                _process = Process.Start(info);
            }
            catch
            {
                // A failed start leaves Status Stopped and passes the exception on to the caller.
                Status = RevitStatusEnum.Stopped;
                throw;
            }
            StartTime = DateTime.Now;
            Status = RevitStatusEnum.Started;
            try
            {
                // The priority name is parsed ignoring case, so "belownormal" gives BelowNormal.
                // An unknown name, or a process that has already ended, is only logged, and Revit
                // keeps its default priority.
                _process.PriorityClass = (ProcessPriorityClass)Enum.Parse(typeof(ProcessPriorityClass), priority, true);
            }
            catch (Exception ex)
            {
                _log.Info($"Unable to set the priority {priority} of Revit {GetProcessId()}: {ex.Message}");
            }
        }

        public bool isAlive()
        {
            // Status is updated here rather than by an exit event, so it turns Stopped only when
            // someone calls isAlive. A process still in Starting is left unchanged.
            var alive = _process != null && !ProcessHelper.HasExited(_process.Id);
            if (!alive && Status == RevitStatusEnum.Started) Status = RevitStatusEnum.Stopped;
            return alive;
        }

        public int GetProcessId()
        {
            return _process?.Id ?? -1;
        }

        public void Kill()
        {
            try
            {
                if (isAlive()) _process.Kill();
            }
            catch (Exception ex)
            {
                _log.Warn($"Unable to end Revit {GetProcessId()}: {ex.Message}");
            }
            // Status is Stopped even when Kill threw, so a process that could not be ended is no
            // longer counted as running.
            Status = RevitStatusEnum.Stopped;
        }

        /// <summary>True when the process is a Revit running in this session.</summary>
        public static bool IsAliveInMySession(int processId)
        {
            try
            {
                using (var p = Process.GetProcessById(processId))
                {
                    // A process that no longer exists makes GetProcessById throw, which gives
                    // false. A live process counts only if it is in this session and its name
                    // contains "Revit" in any case.
                    return !p.HasExited && p.SessionId == Process.GetCurrentProcess().SessionId
                           && p.ProcessName.IndexOf("Revit", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void RemoveAddin(RevitProductClone product, bool userFolder)
        {
            var file = Path.Combine(addinsFolder(product, userFolder), AddinFile);
            if (File.Exists(file)) File.Delete(file);
        }

        /// <summary>
        /// Examples: hidden, viewer and Language "ENU" give "-RUNHIDDEN /viewer /language ENU";
        /// viewer only gives "/viewer" once Trim removes the leading space; nothing set gives an
        /// empty string.
        /// </summary>
        private string arguments()
        {
            var args = _runHidden ? "-RUNHIDDEN" : "";
            if (_useViewer) args += " /viewer";
            if (!string.IsNullOrEmpty(Language)) args += " /language " + Language;
            return args.Trim();
        }

        // The add-in of the release beside the tray (<tray folder>/<year>/), else the one beside the tray itself.
        private static void installAddin(RevitProductClone product, bool userFolder)
        {
            var trayFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // If neither file exists, the manifest still names the path beside the tray.
            var assembly = new[] { Path.Combine(trayFolder, product.Year, AddinAssembly), Path.Combine(trayFolder, AddinAssembly) }
                .FirstOrDefault(File.Exists) ?? Path.Combine(trayFolder, AddinAssembly);
            var folder = addinsFolder(product, userFolder);
            Directory.CreateDirectory(folder);
            new XDocument(new XElement("RevitAddIns",
                new XElement("AddIn", new XAttribute("Type", "Application"),
                    new XElement("Name", "Clarity Revit Task Server"),
                    new XElement("Assembly", assembly),
                    new XElement("FullClassName", "DalviVia.ExternalApp"),
                    new XElement("AddInId", "5d2a7f3c-1e84-4b6a-9c0d-7f1e2a3b4c5d"),
                    new XElement("VendorId", "VelbeDor"),
                    new XElement("VendorDescription", "VelbeDor Technologies, Clarity"))))
                .Save(Path.Combine(folder, AddinFile));
        }

        /// <summary>
        /// The per-user roaming folder or the all-users program data folder, then
        /// Autodesk\Revit\Addins\&lt;Year&gt;; e.g. Year "2024" gives
        /// ...\Autodesk\Revit\Addins\2024.
        /// </summary>
        private static string addinsFolder(RevitProductClone product, bool userFolder)
        {
            var root = Environment.GetFolderPath(userFolder ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(root, "Autodesk", "Revit", "Addins", product.Year);
        }
    }
}
