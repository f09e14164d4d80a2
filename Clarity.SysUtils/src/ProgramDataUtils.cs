/*
 * Finds the machine-wide data folder for the installed major version, derives log subfolders from
 * it, and gathers lists of diagnostic log file paths. Callers build a LogCollector, register any
 * number of ILogCollector implementations with AddCollector, then call CollectLogs, which runs
 * them in registration order and joins their path lists. Most concrete collectors also derive from
 * LogCollector to reuse its file-listing helpers. Those helpers report errors through the
 * instance's own callback, not through the log argument handed to Collect. Every folder property
 * rebuilds its path on each read, starting from ClarityProgramDataFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Clarity.SysUtils
{
    public class ProgramDataUtils
    {
        /// <summary>
        /// Builds the path from the common application data folder, a vendor folder and a name that
        /// carries a four-digit version. It returns an empty string when that folder does not
        /// exist, so callers must treat "" as absent.
        /// </summary>
        public static string ClarityProgramDataFolder
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version.Major;
                // Major versions below 2000 are read as an offset: major 24 becomes 2024, while a
                // major of 2024 is used unchanged.
                if (version < 2000)
                {
                    version = 2000 + version;
                }
                
                var vers = version.ToString();
                var d = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "VelbeDor Technologies", $"Clarity Task Server {vers}", "");
                if (!Directory.Exists(d))
                {
                    return "";
                }

                return d;
            }
        }
        /// <summary>
        /// Each folder property below is recomputed on every read and goes through
        /// CombineAndCreate. The per-application log folders all nest under this Logs folder.
        /// </summary>
        public static string ClarityLogsFolder => SysIOExtension.CombineAndCreate(ClarityProgramDataFolder, "Logs");
        public static string ClarityInterProcessFolder => SysIOExtension.CombineAndCreate(ClarityProgramDataFolder, "IPC");
        public static string WindowsTaskLogFolder => SysIOExtension.CombineAndCreate(ClarityLogsFolder, "Windows");
        /// <summary>
        /// Returns only a file name, not a full path; GetWindowsTaskFile joins it to
        /// WindowsTaskLogFolder, so task 12 gives Task_12.log there.
        /// </summary>
        public static string GetWindowsTaskLogFile(int taskId) => $"Task_{taskId}.log";

        public static string RevitTaskLogFolder => SysIOExtension.CombineAndCreate(ClarityLogsFolder, "Revit");
        
        public static string AcadLogFolder => SysIOExtension.CombineAndCreate(ClarityLogsFolder, "Acad");

        public static string NWLogFolder => SysIOExtension.CombineAndCreate(ClarityLogsFolder, "Navisworks");

        public static string SelectProjectsLogs => SysIOExtension.CombineAndCreate(ClarityLogsFolder, "SelectProjects");

        /// <summary>
        /// Holds the registered collectors and the shared listing helpers. Subclasses set _count to
        /// cap how many files the helpers return, and -1 means no cap.
        /// </summary>
        public class LogCollector
        {
            /// <summary>
            /// Optional callback; log always passes false as its second argument and does nothing
            /// when this is null.
            /// </summary>
            protected Action<string, bool> _logF;
            private IList<ILogCollector> collectors = new List<ILogCollector>();
            
            protected int _count = -1;
            /// <summary>
            /// File names are upper-cased before this test, so GetFiles matches the substring in
            /// any casing when it filters by name.
            /// </summary>
            protected readonly string ContainsString = "LOG";
            public LogCollector(Action<string, bool> logF = null)
            {
                _logF = logF;
            }

            protected void log(string msg) => _logF?.Invoke(msg, false);

            public void AddCollector(ILogCollector lc)
            {
                collectors.Add(lc);
            }

            /// <summary>
            /// Each collector runs inside its own try block, so one that throws is logged and
            /// skipped while the others still contribute. The result keeps registration order and
            /// holds a path twice if two collectors both return it.
            /// </summary>
            public IList<string> CollectLogs(int taskId)
            {
                // With nothing registered, it warns and returns an empty list instead of throwing.
                if (collectors.Count == 0)
                {
                    log("No log collectors defined. Are you sure this is correct?");
                    return new List<string>();
                }

                var res = new List<string>();
                foreach (var c in collectors)
                {
                    try
                    {
                        var cr = c.Collect(taskId, log);
                        res.AddRange(cr);
                    }
                    catch (Exception ex)
                    {
                        log("Unable to collect diagnostic files. Details: " + ex.Message);
                    }
                }

                return res;
            }
            /// <summary>
            /// Same as the overload above but passes task id 0. CollectJournal then returns nothing
            /// for a blank journal, and the per-task collectors scan their whole folder.
            /// </summary>
            public IList<string> CollectLogs()
            {
                if (collectors.Count == 0)
                {
                    log("No log collectors defined. Are you sure this is correct?");
                    return new List<string>();    
                }
                

                var res = new List<string>();
                foreach (var c in collectors)
                {
                    try
                    {
                        var cr = c.Collect(0, log);
                        res.AddRange(cr);
                    }
                    catch (Exception ex)
                    {
                        log("Unable to collect diagnostic files. Details: " + ex.Message);
                    }
                }

                return res;
            }

            /// <summary>
            /// Lists files under fullTaskFolder, recursively unless topFolderOnly is set,
            /// optionally keeping only the newest count by last write time. It keeps the first file
            /// seen for each case-insensitive file name, so same-named files in different
            /// subfolders collapse to one. When checkForLogs is true, only names containing
            /// ContainsString are kept. An exception such as a missing folder is logged and returns
            /// what was gathered so far, usually nothing.
            /// </summary>
            protected IList<string> GetFiles(string fullTaskFolder, bool topFolderOnly = false, bool checkForLogs = true, long count = -1)
            {
                var res = new List<string>();
                try
                {
                    var allFiles = topFolderOnly
                        ? Directory.GetFiles(fullTaskFolder, "*.*", SearchOption.TopDirectoryOnly)
                        : Directory.GetFiles(fullTaskFolder, "*.*", SearchOption.AllDirectories);
                    if (count != -1)
                    {
                        // Sorting and capping happen before the name filter, so count limits the
                        // candidates, not the result: with count 5 and checkForLogs true, fewer
                        // than 5 paths may come back. Newest-first order also means the newest
                        // copy wins when names repeat.
                        allFiles = allFiles.OrderByDescending(f => File.GetLastWriteTime(f)).Take((int)count).ToArray();
                    }
                    foreach (var file in allFiles)
                    {
                        if (checkForLogs)
                        {
                            // The duplicate check scans res once per file and compares upper-cased
                            // file names only, ignoring folders.
                            if (Path.GetFileName(file).ToUpper().Contains(ContainsString) && res.FirstOrDefault(x => Path.GetFileName(x).ToUpper() == Path.GetFileName(file).ToUpper()) == null)
                            {
                                res.Add(file);
                            }
                        }
                        else
                        {
                            if (res.FirstOrDefault(x => Path.GetFileName(x).ToUpper() == Path.GetFileName(file).ToUpper()) == null)
                            {
                                res.Add(file);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log("Unable to collect diagnostic files. Details: " + ex.Message);
                }

                return res;
            }

            /// <summary>
            /// Works like GetFiles without the name filter: every file qualifies, still capped by
            /// count and de-duplicated by case-insensitive file name.
            /// </summary>
            protected IList<string> GetAllFiles(string fullTaskFolder, bool topFolderOnly = false, int count = -1)
            {
                var res = new List<string>();
                try
                {
                    var allFiles = topFolderOnly
                        ? Directory.GetFiles(fullTaskFolder, "*.*", SearchOption.TopDirectoryOnly)
                        : Directory.GetFiles(fullTaskFolder, "*.*", SearchOption.AllDirectories);
                    if (count != -1)
                    {
                        allFiles = allFiles
                            .OrderByDescending(f => File.GetLastWriteTime(f))
                            .Take(count).ToArray();
                    }
                    foreach (var file in allFiles)
                    {
                            if (res.FirstOrDefault(x => Path.GetFileName(x).ToUpper() == Path.GetFileName(file).ToUpper()) == null)
                            {
                                res.Add(file);
                            }
                    }
                }
                catch (Exception ex)
                {
                    log("Unable to collect diagnostic files. Details: " + ex.Message);
                }

                return res;
            }
            /// <summary>
            /// Returns the full path of the task's log in WindowsTaskLogFolder, or an empty string
            /// when the folder or file is absent; callers test for empty, not null.
            /// </summary>
            protected string GetWindowsTaskFile(int taskId)
            {
                
                if (!Directory.Exists(WindowsTaskLogFolder))
                {
                    return "";
                }

                var windowsTaskFile = Path.Combine(WindowsTaskLogFolder, GetWindowsTaskLogFile(taskId));
                if (string.IsNullOrEmpty(windowsTaskFile))
                {
                    return "";
                }
                if (!File.Exists(windowsTaskFile))
                {
                    return "";
                }

                return windowsTaskFile;
            }
        }

        /// <summary>
        /// Returns at most one path. A non-empty journal from the constructor is added without
        /// checking that it exists. Otherwise, for Windows tasks with a positive id, the matching
        /// task log is added if present; in every other case the list is empty.
        /// </summary>
        public class CollectJournal : ILogCollector
        {
            private string _journal;
            private bool _isWindows;
            public CollectJournal(string journal, bool isWindows = true)
            {
                _journal = journal;
                _isWindows = isWindows;
            }
            public IList<string> Collect(int taskId, Action<string> log)
            {
                IList<string> journalFiles = new List<string>();
                if (String.IsNullOrEmpty(_journal))
                {
                    if (_isWindows)
                    {
                        log($"No journal file for task {taskId} diagnostics. Looking for name.");
                        if (taskId <= 0)
                        {
                            log("Unable to find journal logging diagnostics for invalid task id");
                            return new List<string>();
                        }

                        // Builds the same name as GetWindowsTaskLogFile, so task 12 looks for
                        // Task_12.log in WindowsTaskLogFolder.
                        var path = Path.Combine(WindowsTaskLogFolder, $"Task_{taskId}.log");
                        if (File.Exists(path))
                        {
                            journalFiles.Add(path);
                        }
                    }
                    else
                    {
                        log($"No journal file for task {taskId} diagnostics.");
                    }
                }
                else
                {
                    journalFiles.Add(_journal);
                }

                return journalFiles;
            }
        }
        /// <summary>
        /// Contract for one source of diagnostic files: return full paths for the task id and
        /// report progress through log. CollectLogs catches anything thrown here.
        /// </summary>
        public interface ILogCollector
        {
            IList<string> Collect(int taskId, Action<string> log);
        }
        /// <summary>
        /// Takes every file directly inside the Logs folder, not its subfolders, with no name
        /// filter and no cap because _count stays -1. It has no constructor that takes a callback,
        /// so errors inside GetFiles are not passed to the log argument.
        /// </summary>
        public class CollectTaskTrayAndWindows : LogCollector, ILogCollector
        {
            public IList<string> Collect(int taskId, Action<string> log)
            {
                {
                    var taskTrayFolder = ClarityLogsFolder;
                    if (string.IsNullOrEmpty(taskTrayFolder))
                    {
                        return new List<string>();
                    }

                    if (!Directory.Exists(taskTrayFolder))
                    {
                        return new List<string>();
                    }
                    log("Adding Task Tray logging diagnostics for " + taskTrayFolder);
                    {
                        return GetFiles(taskTrayFolder, true, false);
                    }
                }
            }
        }
        /// <summary>
        /// Like the class above but capped: count goes to GetFiles, so 10 returns the ten most
        /// recently written top-level files with distinct names.
        /// </summary>
        public class CollectTaskTray : LogCollector, ILogCollector
        {
            public CollectTaskTray(int count = -1, Action<string, bool> logF = null) : base(logF)
            {
                _count= count;
            }


            public IList<string> Collect(int taskId, Action<string> log)
            {
                var taskTrayFolder = ClarityLogsFolder;
                if (string.IsNullOrEmpty(taskTrayFolder))
                {
                    return new List<string>();
                }

                if (!Directory.Exists(taskTrayFolder))
                {
                    return new List<string>();
                }
                log("Adding Task Tray logging diagnostics for " + taskTrayFolder);
                {
                    return GetFiles(taskTrayFolder, true, false, _count);
                }
            }
        }
        
        /// <summary>
        /// Lists top-level files in the Revit log folder, newest first, up to count.
        /// </summary>
        public class CollectRevit : LogCollector, ILogCollector
        {
            public CollectRevit(int count = -1, Action<string, bool> logF = null): base(logF)
            {
                _count= count;
            }


            public IList<string> Collect(int taskId, Action<string> log)
            {
                var revitLogFolder = RevitTaskLogFolder;
                if (String.IsNullOrEmpty(revitLogFolder))
                {
                    return new List<string>();
                }

                if (!Directory.Exists(revitLogFolder))
                {
                    return new List<string>();
                }
                log("Adding Revit logging diagnostics for " + revitLogFolder);
                // The cap applies to this listing only. The launch-data file is added afterwards
                // when it exists and is not already listed, so the result can hold one more path
                // than count.
                var result =  GetFiles(revitLogFolder, true, false, _count);
                var revitProgramDataLog =Path.Combine(revitLogFolder, "Clarity-LaunchData.txt");
                if (File.Exists(revitProgramDataLog))
                {
                    // Contains compares whole path strings exactly. Both paths are built from the
                    // same folder string, so a file that GetFiles already returned is recognised
                    // here.
                    if (result.Contains(revitProgramDataLog))
                    {
                        log($"Skipping duplicate log file: {revitProgramDataLog}");
                    }
                    else
                    {
                        result.Add(revitProgramDataLog);
                    }
                }

                return result;
            }

        }
        /// <summary>
        /// Searches its log folder recursively and keeps at most count newest files with distinct
        /// names.
        /// </summary>
        public class CollectSelectProjects : LogCollector, ILogCollector
        {
            public CollectSelectProjects(int count = -1, Action<string, bool> logF = null) : base(logF)
            {
                _count= count;
            }


            public IList<string> Collect(int taskId, Action<string> log)
            {
                
                var selectLogFolder = Path.Combine(SelectProjectsLogs);
                log("Adding Select Project  logging diagnostics for " + selectLogFolder);
                if (String.IsNullOrEmpty(selectLogFolder))
                {
                    return new List<string>();
                }

                if (!Directory.Exists(selectLogFolder))
                {
                    return new List<string>();
                }
                var result =   GetAllFiles(selectLogFolder, false, _count).ToList();
                log($"Found {result.Count} Select Project logging diagnostics: {String.Join(";", result)}");
                return result;
            }

        }

        /// <summary>
        /// With a positive task id, it scans only the subfolder named after the id, so task 7 reads
        /// AcadLogFolder\7, and then appends that task's Windows log. Otherwise it scans the whole
        /// folder recursively. No count cap applies.
        /// </summary>
        public class CollectAcad : LogCollector, ILogCollector
        {
            public IList<string> Collect(int taskId, Action<string> log)
            {
                var acadLogFolder = Path.Combine(AcadLogFolder);
                if (taskId <= 0)
                {
                    log("No task id, will get all Autocad logs");
                }
                else
                {
                    acadLogFolder = Path.Combine(AcadLogFolder, $"{taskId}");
                }
                    
                log("Adding Acad logging diagnostics for " + acadLogFolder);
                if (String.IsNullOrEmpty(acadLogFolder))
                {
                    return new List<string>();
                }

                // Returning here also skips the Windows task log below, so that log is collected
                // only when the scanned folder exists.
                if (!Directory.Exists(acadLogFolder))
                {
                    return new List<string>();
                }
                var result = GetAllFiles(acadLogFolder, false, -1).ToList();
                log($"Found {result.Count} Acad logging diagnostics: {String.Join(";", result)}");
                if (taskId > 0)
                {
                    log($"Adding windows task log for {taskId}");
                    var taskFile = GetWindowsTaskFile(taskId);
                    if (!string.IsNullOrEmpty(taskFile))
                    {
                        if (File.Exists(taskFile))
                        {
                            result.Add(taskFile);
                        }
                    }
                }
                else
                {
                    log("No windows task id input to find logs!");
                }

                return result;
            }
        }

        /// <summary>
        /// Same shape as the class above, but a positive id points two levels down: task 7 reads
        /// NWLogFolder\7\NavisworksTask_7. As there, a missing folder returns before the Windows
        /// task log is looked up.
        /// </summary>
        public class CollectNavisworks : LogCollector, ILogCollector
        {
            public IList<string> Collect(int taskId, Action<string> log)
            {
                var nwLogFolder = Path.Combine(NWLogFolder);
                if (taskId <= 0)
                {
                    log("No task id, will get all Autocad logs");
                }
                else
                {
                    nwLogFolder = Path.Combine(NWLogFolder, $"{taskId.ToString()}\\NavisworksTask_{taskId.ToString()}");
                }

                log("Adding Navisworks logging diagnostics for " + nwLogFolder);
                if (String.IsNullOrEmpty(nwLogFolder))
                {
                    return new List<string>();
                }

                if (!Directory.Exists(nwLogFolder))
                {
                    return new List<string>();
                }
                var result = GetAllFiles(nwLogFolder, false, -1).ToList();
                log($"Found {result.Count} Navisworks logging diagnostics: {String.Join(";", result)}");
                if (taskId > 0)
                {
                    var taskFile = GetWindowsTaskFile(taskId);
                    if (!string.IsNullOrEmpty(taskFile))
                    {
                        if (File.Exists(taskFile))
                        {
                            result.Add(taskFile);
                        }
                    }
                }

                return result;
            }
        }
    }

}
