/*
 * Finds file accessor plug-ins with MEF and hands them out by name. Both constructors scan the
 * executing assembly's folder at once: name-filtered .dll files, plus .exe files when includeExe
 * is set, go into one AggregateCatalog that is composed into ProjectFileAccessors. Callers then
 * initialize an accessor with initProjectFileAccessorPlugin and fetch it with GetProjectAccessor;
 * name lookups ignore case. Load and composition failures are logged, not thrown from the
 * constructor, so AvailableNumberOfFileAccessors tells whether any accessor was found.
 */
using System.Reflection;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Clarity.FileAccessor
{
    /// <summary>
    /// As the name implies, this is a file system accessor to 
    /// a Clarity Project
    /// </summary>
    public class ProjectFileAccessManager
    {
        /// <summary>
        /// Filled by container.ComposeParts(this) with the IProjectFileAccessor exports in the
        /// catalog. It stays null if composition throws.
        /// </summary>
        [ImportMany(typeof(IProjectFileAccessor))]
        public IEnumerable<IProjectFileAccessor> ProjectFileAccessors { get; set; }
        /// <summary>
        /// An empty but composed set still counts as valid, so use AvailableNumberOfFileAccessors
        /// to test for zero.
        /// </summary>
        public bool IsValid => ProjectFileAccessors != null;

        private Action<String, bool> _log;
        /// <summary>
        /// When true, .exe files are scanned too and the ClarityRevitTaskServer name match is
        /// turned off.
        /// </summary>
        private bool _includeExe;

        public ProjectFileAccessManager(Action<String, bool> log) { _log = log; findProjectPlugins(); }

        public ProjectFileAccessManager(bool includeExe, Action<String, bool> log)
        {
            _includeExe = includeExe;
            _log = log;
            findProjectPlugins();
        }

        /// <summary>
        /// A failure outside the per-file handler, such as listing the directory or composing,
        /// lands in the outer catch and is only logged.
        /// </summary>
        private void findProjectPlugins(string dirInput = "")
        {
            try
            {
                AggregateCatalog catalog = new AggregateCatalog();

                string asmPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                DirectoryInfo directoryInfo = new DirectoryInfo(asmPath);

                FileSystemInfo[] dlls = directoryInfo.GetFileSystemInfos("*.dll");

                List<FileSystemInfo> filteredDlls = new List<FileSystemInfo>();
                filteredDlls.AddRange(dlls);

                if (_includeExe)
                {
                    var exes = directoryInfo.GetFileSystemInfos("*.exe");
                    this._log?.Invoke(
                        $"Adding {exes.Length} executables to scan.",
                        false);
                    filteredDlls.AddRange(exes);
                }

                this._log?.Invoke(
                    "Checking  " + filteredDlls.Count + " libraries in directory " + asmPath + ".",
                    false);

                int iLibraryNumber = 0;

                foreach (FileSystemInfo dllInfo in filteredDlls)
                {
                    this._log?.Invoke(
                        $"Checking library {iLibraryNumber++}/{filteredDlls.Count} = {dllInfo.Name}",
                        false);
                    // The name match is case-sensitive, so "X.FileAccessor.dll" qualifies but
                    // "x.fileaccessor.dll" does not.
                    if ((dllInfo.Name.Contains("FileAccessor")
                        || (dllInfo.Name.Contains("ClarityRevitTaskServer") && !_includeExe) // the service (exe) has its own accessors; the add-in beside it is no source
                        || dllInfo.Name.Contains("TaskCommandTester")
                        || dllInfo.Name.Contains("Clarity.TaskServerWinService.exe")
                        ))
                    {
                        try
                        {
                            // This library itself is skipped. The name is compared in lower case,
                            // and continue moves to the next file without logging.
                            if (dllInfo.Name.ToLower() == "clarity.fileaccessor.dll"
                            )
                            {
                                continue;
                            }

                            this._log?.Invoke(
                                "Adding library " + dllInfo.FullName,
                                false);
                            
                            // Before building the catalog for an accessor whose path holds this
                            // fragment, the first matching bridge file from the same scan list is
                            // loaded.
                            if (dllInfo.FullName.ToLower().Contains("projectwisefileaccessor"))
                            {
                                var projectWiseBridgeDll = filteredDlls.FirstOrDefault(x => x.FullName.ToLower().Contains("projectwisebridge"));
                                
                                loadProjectWiseBridge(projectWiseBridgeDll);
                            }                           
                                
                            // Any exception from loading this file or reading its parts goes to
                            // the per-file catch, so one bad library is skipped and the scan goes
                            // on.
                            AssemblyCatalog assemblyCatalog = new AssemblyCatalog(Assembly.LoadFile(dllInfo.FullName));
                            //reading the parts forces them to load, so an invalid
                            //file accessor fails here before it is added
                            var partDefinitions = assemblyCatalog.Parts.ToArray();

                            catalog.Catalogs.Add(assemblyCatalog);
                        }
                        catch (Exception ex)
                        {
                            // A ReflectionTypeLoadException holds one loader exception per type
                            // that failed. Each is logged as an error before the general message.
                            if (ex is ReflectionTypeLoadException)
                            {
                                foreach (Exception exception in ((ReflectionTypeLoadException)ex).LoaderExceptions)
                                {
                                    _log?.Invoke("Exception loading file accessor " + dllInfo.FullName
                                        + " in directory " + asmPath + "! "
                                         + $"{exception.GetType()} - {exception.Message}",
                                        true);
                                }
                            }

                            this._log?.Invoke(
                                "Invalid file " + dllInfo.FullName + " in directory " + asmPath + "." + ex.Message,
                                true);
                        }
                    }
                }
                // Composition runs once, after the scan, and fills the ImportMany property of this
                // instance.
                CompositionContainer container = new CompositionContainer(catalog);
                container.ComposeParts(this);
                
                _log?.Invoke($"Composed {AvailableNumberOfFileAccessors} Parts", false);
            }
            catch (Exception ex)
            {
                this._log?.Invoke(
                    "Exception in MEF composition. Details: " + ex.Message,
                    true);
            }
        }

        /// <summary>
        /// Loads the bridge assembly with LoadFrom ahead of the accessor that needs it. A null
        /// entry or a missing file is logged as a non-error.
        /// </summary>
        private void loadProjectWiseBridge(FileSystemInfo projectWiseBridgeDll)
        {
            if (projectWiseBridgeDll != null)
            {
                if (File.Exists(projectWiseBridgeDll.FullName))
                {
                    _log?.Invoke($"forced load of {projectWiseBridgeDll.Name}", false);

                    Assembly.LoadFrom(projectWiseBridgeDll.FullName);
                }
                else
                {
                    _log?.Invoke($"ProjectWise Bridge dll does not exist {projectWiseBridgeDll.FullName}", false);
                }
            }
            else
            {
                _log?.Invoke("ProjectWise Bridge dll not found in dlls", false);
            }
        }


        /// <summary>
        /// This tells us how many file accessors that we have so we can decide to break out before
        /// continuing if we have zero...that's a sign we did something wrong already.
        /// </summary>
        /// <returns></returns>
        public int AvailableNumberOfFileAccessors
        {
            // Returns 0 instead of throwing when composition never set the sequence. Count()
            // enumerates it on each call.
            get
            {
                if (ProjectFileAccessors == null)
                {
                    return 0;
                }

                return ProjectFileAccessors.Count();
            }
        }

        /// <summary>
        /// This fully inits this project file accessor.  If anything fails and it can't be initialized then it will
        /// mark the file accessor as bad.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="settings"></param>
        /// <param name="log"></param>
        public void initProjectFileAccessorPlugin(String name, IDictionary<String, String> settings, Action<String, bool> log = null)
        {
            if (AvailableNumberOfFileAccessors == 0)
            {
                return;
            }

            try
            {
                // Names are compared through ToUpper and the first match wins. An unknown name, or
                // no accessors at all, does nothing and logs nothing.
                IProjectFileAccessor fileAccessor = ProjectFileAccessors.Where(
                    x => x.Name.ToUpper() == name.ToUpper()).FirstOrDefault();
            
                if(fileAccessor != null)
                {
                    // A given log replaces the accessor's DefaultLogFunction; a null one keeps the
                    // current function.
                    if(log != null)
                    {
                        fileAccessor.DefaultLogFunction = log;
                    }

                    //ready to initialize with config file
                    if (!fileAccessor.Initialize(
                            settings))
                    {
                        // A false result from Initialize is logged, not thrown. GetProjectAccessor
                        // later throws if TestReady returns false.
                        this._log?.Invoke(
                            "Unable to initialize project file accessor '" + fileAccessor.Name + "'.",
                            true);
                    }
                }                
            }
            catch (Exception ex)
            {
                // Any exception from the lookup or from Initialize, including one from a null
                // name, is logged with its type and not rethrown.
                this._log?.Invoke(
                    "Exception occured when trying to initialize project file accessor '" + name + "'. Details: "
                        + $"{ex.GetType()} : {ex.Message}",
                    true);
            }
        }

        public bool IsFolderProjectWise(string folder)
        {
            folder = folder.Replace('/', '\\');

            if (folder.ToUpper().StartsWith("PW:")
                && new Regex(@"pw:\\\\(.+):([^\\]+)\\(.+)", RegexOptions.IgnoreCase).Match(folder).Success)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when there are no accessors or none has this name. A found accessor whose
        /// TestReady fails throws instead, so null means "not found", not "uninitialized".
        /// </summary>
        public IProjectFileAccessor GetProjectAccessor(String name)
        {
            if (AvailableNumberOfFileAccessors == 0)
            {
                return null;
            }

            IProjectFileAccessor fileAccessor = ProjectFileAccessors.Where(
                    x => x.Name.ToUpper() == name.ToUpper()).FirstOrDefault();

            if (fileAccessor != null)
            {
                if (fileAccessor.TestReady())
                {
                    return fileAccessor;
                }
                else
                {
                    throw new ApplicationException("Project file accessor " +
                        name + " has not been initialized!");
                }
            }

            return null;
        }

        /// <summary>
        /// This will throw an exception if the file accessor wasn't able to be composed.
        /// </summary>
        /// <returns></returns>
        public IDictionary<String, IProjectFileAccessor> GetProjectAccessorsAsDictionary()
        {
            IDictionary<String, IProjectFileAccessor> projectFileAccessorDictionary =
                    new Dictionary<String, IProjectFileAccessor>();

            if (ProjectFileAccessors != null)
            {
                foreach (IProjectFileAccessor fileAccessor in ProjectFileAccessors)
                {
                    // Keys are upper-cased names. A null accessor, or a second one whose name
                    // differs only in case (for example "Local" and "LOCAL"), is logged and left
                    // out.
                    if (fileAccessor != null 
                        && !projectFileAccessorDictionary.ContainsKey(fileAccessor.Name.ToUpper()))
                    {
                        projectFileAccessorDictionary.Add(fileAccessor.Name.ToUpper(), fileAccessor);
                    }
                    else
                    {
                        _log?.Invoke($"Failed to adding file accessor {fileAccessor?.Name ?? "UNKNOWN"}", true);
                    }
                }
            }

            // Any entry left out above makes this count smaller, so one duplicate or null accessor
            // turns the call into an ApplicationException. With no accessors both counts are 0,
            // and an empty dictionary is returned.
            if (projectFileAccessorDictionary.Count != this.AvailableNumberOfFileAccessors)
            {
                throw new ApplicationException(
                    "Project file accessor dictionary initializion failure!  Missing items: " +
                    $"{projectFileAccessorDictionary.Count} {Environment.NewLine} {string.Join(",", projectFileAccessorDictionary.Keys)} found, " +
                    $"{AvailableNumberOfFileAccessors} expected");
            }

            return projectFileAccessorDictionary;
        }


        public string GetProjectAccessorsAsString()
        {
            try
            {
                // If ProjectFileAccessors is null, Select throws ArgumentNullException, and the
                // catch returns a fixed message instead.
                return string.Join(", ", ProjectFileAccessors.Select(x => x.Name));
            }
            catch (Exception)
            {
                _log?.Invoke($"Failed aquire file accessors as a string. Check earlier in the logs for unresolved file accessors.", true);
                return $"File Accessors Not Initialized! Make sure installation has all files needed.";
            }
        }
    }
}
