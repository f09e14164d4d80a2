/*
 * Runs a script in the CAD program once per drawing. LaunchScript gets the program from
 * CADPlatformFinder, then run builds each command line from CADLaunchSettings and ScriptDetails,
 * starts the process, and checks it once a second for a kill request or the time limit. Each run's
 * output is appended under a lock to a shared list, and also to a per-drawing file when logging is
 * on. updateTaskLog later moves that list into the task's log and empties it. ErrorMsg grows
 * across runs, and FatalError ends the loop once a run cannot start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Clarity.SysUtils;
using Telsavia.PluginAPI;

namespace Clarity.CadCommon
{
    /// <summary>
    /// Runs a script in the CAD program against each drawing (one program run per drawing, within the time
    /// limit), counts the runs that end well and keeps what each run printed for the task log.
    /// </summary>
    public class CADManager
    {
        private readonly CADPlatformFinder _finder;
        private readonly CADLaunchSettings _settings;
        private readonly int _taskId;
        private readonly string _userSid;
        private readonly Action _checkTaskKilled;
        private readonly ITaskLogger _logger;
        /// <summary>
        /// Holds the output lines of all runs since the last updateTaskLog; it is guarded by a lock
        /// on itself.
        /// </summary>
        private readonly List<string> _runLog = new List<string>();

        public CADManager(CADPlatformFinder finder, CADLaunchSettings settings, int taskId, string userSid, Action checkTaskKilled, ITaskLogger logger)
        {
            _finder = finder;
            _settings = settings;
            _taskId = taskId;
            _userSid = userSid;
            _checkTaskKilled = checkTaskKilled;
            _logger = logger;
            // An empty LogFolder means no per-drawing log files are written.
            LogFolder = settings.TurnOnLogging ? ProgramDataUtils.AcadLogFolder : "";
            ErrorMsg = "";
        }

        public string LogFolder { get; }

        /// <summary>The task's IPC file: the CAD program starts in its folder, where the add-in looks for it.</summary>
        public string CommandLine { get; set; }

        public Task.UserLogon UserLogonDetails { get; set; }
        public bool FatalError { get; private set; }
        public string ErrorMsg { get; private set; }

        /// <returns>how many drawings the script ran on without error</returns>
        public int LaunchScript(List<string> files, ScriptDetails script)
        {
            // configFirst is false, so an install that fits is preferred over the configured
            // location.
            string program = _finder.GetCadInstallLocation(_settings.ConfigurationSpecifiedCADLocation, false);
            // With no program, nothing runs and 0 is returned. FatalError is set so the caller can
            // tell this apart from every drawing failing.
            if (string.IsNullOrEmpty(program))
            {
                FatalError = true;
                ErrorMsg = "No CAD program was found to run the script " + script.ScriptName;
                return 0;
            }

            int succeeded = 0;
            foreach (string file in files)
            {
                // The kill check runs before each drawing, so a cancelled task starts no further
                // runs; whatever it throws leaves this method.
                _checkTaskKilled?.Invoke();
                if (run(program, file, script))
                    succeeded++;
                // Only a failure to start the program sets FatalError. A timeout or a nonzero exit
                // code moves on to the next drawing.
                if (FatalError)
                    break;
            }
            return succeeded;
        }

        /// <summary>Adds what the CAD runs printed to the task's log.</summary>
        public void updateTaskLog(Task t)
        {
            // Copying and clearing happen under one lock, so a line a run adds meanwhile is
            // neither logged twice nor lost.
            lock (_runLog)
            {
                foreach (string line in _runLog)
                    t.AddToLog(line, false);
                _runLog.Clear();
            }
        }

        private bool run(string program, string file, ScriptDetails script)
        {
            var args = new List<string>();
            // Core console gets the drawing with /i and the script with /s, while the full program
            // gets the drawing as a bare argument, then /b and /nologo. With a start drawing, no
            // drawing is passed at all. For example, core console with a.dwg and s.scr gives /i
            // "a.dwg" /s "s.scr".
            if (_settings.UseCoreConsole)
            {
                if (!_settings.LaunchWithStartDwg)
                    args.Add("/i " + quote(file));
                args.Add("/s " + quote(script.ScriptName));
            }
            else
            {
                if (!_settings.LaunchWithStartDwg)
                    args.Add(quote(file));
                args.Add("/b " + quote(script.ScriptName));
                args.Add("/nologo");
            }
            // Extra script arguments and then the user's command line go last, unquoted and in
            // that order.
            if (script.ExtraArgs != null)
                args.AddRange(script.ExtraArgs);
            if (!string.IsNullOrEmpty(_settings.CommandLine))
                args.Add(_settings.CommandLine);

            // Output and error are redirected and read asynchronously, so a full pipe cannot stall
            // the program while this thread polls it.
            var startInfo = new ProcessStartInfo(program, string.Join(" ", args))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingFolder(script, program)
            };
            if (UserLogonDetails != null && !string.IsNullOrEmpty(UserLogonDetails.UserName))
            {
                string[] domainUser = UserLogonDetails.UserName.Split('\\');
                startInfo.UserName = domainUser[domainUser.Length - 1];
                startInfo.Domain = domainUser.Length > 1 ? domainUser[0] : null;
                startInfo.Password = UserLogonDetails.Password;
                // the user's own profile, with its environment, for scripts that need it
                startInfo.LoadUserProfile = script.NeedsModifiedEnvVars;
            }

            var output = new List<string>();
            // Output and error lines go to one list. The lock is needed because the two streams
            // raise their events on their own threads.
            DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            _logger?.Log("Task " + _taskId + ": running " + program + " " + startInfo.Arguments, false);
            try
            {
                using (Process process = new Process { StartInfo = startInfo })
                {
                    process.OutputDataReceived += collect;
                    process.ErrorDataReceived += collect;
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // The limit runs from start in local time and is checked once a second, so a
                    // run can outlast it by up to about a second.
                    DateTime until = DateTime.Now.AddMinutes(_settings.TimeoutMinutes);
                    while (!process.WaitForExit(1000))
                    {
                        try
                        {
                            // On cancellation the CAD process is killed before the exception is
                            // passed on, so no program is left running after the task stops.
                            _checkTaskKilled?.Invoke();
                        }
                        catch (OperationCanceledException)
                        {
                            process.Kill();
                            throw;
                        }
                        if (DateTime.Now > until)
                        {
                            process.Kill();
                            ErrorMsg += Path.GetFileName(file) + ": the CAD program did not finish within " + _settings.TimeoutMinutes + " minutes. ";
                            return false;
                        }
                    }
                    // The wait without a timeout lets the asynchronous readers finish, so all
                    // output is collected before the exit code is used.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        ErrorMsg += Path.GetFileName(file) + ": the CAD program ended with code " + process.ExitCode + ". ";
                    return process.ExitCode == 0;
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // A start failure sets FatalError, which ends LaunchScript's loop after this
                // drawing.
                FatalError = true;
                ErrorMsg += "Unable to start " + program + ": " + ex.Message;
                return false;
            }
            finally
            {
                // This runs on every exit, including a timeout or a cancellation, so partial
                // output is still kept.
                keepRunLog(file, output);
            }
        }

        private void keepRunLog(string file, List<string> output)
        {
            // Locking output waits for any handler that holds it. The log file is named
            // Task_<id>_<drawing name>.log, for example Task_7_plan.log for plan.dwg.
            lock (output)
            {
                lock (_runLog)
                    _runLog.AddRange(output);
                if (!string.IsNullOrEmpty(LogFolder))
                    File.WriteAllLines(Path.Combine(LogFolder, "Task_" + _taskId + "_" + Path.GetFileNameWithoutExtension(file) + ".log"), output);
            }
        }

        private string workingFolder(ScriptDetails script, string program)
        {
            // The IPC file's folder comes first, so the add-in can find the file. Otherwise the
            // script's output folder is used, created if absent, and failing that the program's
            // own folder.
            if (!string.IsNullOrEmpty(CommandLine) && File.Exists(CommandLine))
                return Path.GetDirectoryName(Path.GetFullPath(CommandLine));
            if (!string.IsNullOrEmpty(script.OutputFolder))
            {
                Directory.CreateDirectory(script.OutputFolder);
                return script.OutputFolder;
            }
            return Path.GetDirectoryName(Path.GetFullPath(program));
        }

        private static string quote(string path)
        {
            // Nothing inside the path is escaped; it is only wrapped in double quotes.
            return "\"" + path + "\"";
        }
    }
}
