/*
 * Picks one Navisworks batch runner and runs it. findRunners lists candidate runners keyed by the
 * release year found in each path, and fits matches them against the requested version. The
 * constructor keeps the highest-keyed match. Run starts that runner as a separate process and
 * polls it until it exits, is cancelled or runs out of time. IsAnyAvailable and
 * GetAvailableVersions answer from the same search without building a manager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Telsavia.PluginAPI;

namespace Clarity.ScriptExtPlugins
{
    /// <summary>
    /// Runs Navisworks' batch utility (FileToolsTaskRunner.exe) of a release: the location set in the plug-ins'
    /// config, else an install under Program Files\Autodesk\Navisworks Manage (or Simulate) &lt;year&gt;.
    /// </summary>
    internal class NavisworksManager
    {
        private const string RUNNER = "FileToolsTaskRunner.exe";
        /// <summary>
        /// Finds the first stand-alone four-digit group, e.g. 2024 in "Navisworks Manage 2024".
        /// </summary>
        private static readonly Regex Year = new Regex(@"\b(\d{4})\b");

        private readonly string _runner;
        private readonly double _timeoutMinutes;
        private readonly Action _checkTaskKilled;
        private readonly Action<string, bool> _log;

        public NavisworksManager(string version, string configLocation, double timeoutMinutes, Action checkTaskKilled, Action<string, bool> log)
        {
            // Keys sort as strings and a configured runner without a year has key "", so any
            // fitting installed year wins over it. E.g. version 2023 with installs 2023 and 2024
            // picks 2023, and ANYVERSION picks 2024. With no match _runner stays null and Run
            // throws.
            _runner = findRunners(configLocation).Where(r => fits(r.Key, version)).OrderByDescending(r => r.Key).Select(r => r.Value).FirstOrDefault();
            _timeoutMinutes = timeoutMinutes;
            _checkTaskKilled = checkTaskKilled;
            _log = log;
        }

        public Task.UserLogon UserLogonDetails { get; set; }

        public static bool IsAnyAvailable(string version, string configLocation)
        {
            return findRunners(configLocation).Any(r => fits(r.Key, version));
        }

        public static List<string> GetAvailableVersions(string configLocation)
        {
            // An unyeared configured runner shows as an empty string at the head of the list.
            return findRunners(configLocation).Select(r => r.Key).Distinct().OrderBy(v => v).ToList();
        }

        /// <summary>
        /// Converts the input files: all appended into outputFile when it is given, else each one into its own
        /// NWD in outputFolder. The file list and the runner's log are written in workFolder.
        /// </summary>
        /// <returns>true when the runner ended without error within the time limit</returns>
        public bool Run(IList<string> inputFiles, string outputFolder, string outputFile, string workFolder)
        {
            if (string.IsNullOrEmpty(_runner))
                throw new ApplicationException("No Navisworks batch utility (" + RUNNER + ") was found for this task.");

            string listFile = Path.Combine(workFolder, "navisworks_input.txt");
            string logFile = Path.Combine(workFolder, "navisworks_log.txt");
            // One input path per line, handed to the runner through /i.
            File.WriteAllLines(listFile, inputFiles);
            string output = string.IsNullOrEmpty(outputFile) ? "/od \"" + outputFolder + "\"" : "/of \"" + Path.Combine(outputFolder, outputFile) + "\"";
            var startInfo = new ProcessStartInfo(_runner, "/i \"" + listFile + "\" " + output + " /over /log \"" + logFile + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workFolder
            };
            if (UserLogonDetails != null && !string.IsNullOrEmpty(UserLogonDetails.UserName))
            {
                string[] domainUser = UserLogonDetails.UserName.Split('\\');
                startInfo.UserName = domainUser[domainUser.Length - 1];
                startInfo.Domain = domainUser.Length > 1 ? domainUser[0] : null;
                startInfo.Password = UserLogonDetails.Password;
            }

            _log?.Invoke("Running " + _runner + " " + startInfo.Arguments, false);
            using (Process process = Process.Start(startInfo))
            {
                DateTime until = DateTime.Now.AddMinutes(_timeoutMinutes);
                // Polls once a second so a cancel from _checkTaskKilled or the time limit can stop
                // the runner. Either one kills the process; a cancel rethrows and a timeout
                // returns false. E.g. a 30-minute limit allows about 30 minutes of waiting, and a
                // zero limit kills after the first second.
                while (!process.WaitForExit(1000))
                {
                    try
                    {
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
                        _log?.Invoke("Navisworks did not finish within " + _timeoutMinutes + " minutes.", true);
                        return false;
                    }
                }
                // The runner's log is copied only when it exits by itself; a killed run skips it.
                if (File.Exists(logFile))
                    foreach (string line in File.ReadAllLines(logFile))
                        _log?.Invoke(line, false);
                return process.ExitCode == 0;
            }
        }

        private static bool fits(string runnerVersion, string version)
        {
            // An empty runner year, or an empty or ANYVERSION request, fits everything; otherwise
            // the strings must be equal, e.g. "2024" fits only "2024".
            return string.IsNullOrEmpty(runnerVersion) || string.IsNullOrEmpty(version) || version.Equals("ANYVERSION", StringComparison.OrdinalIgnoreCase) || runnerVersion == version;
        }

        // Release (year) to runner: the configured runner (its year from its path; none fits every release) and the installed ones.
        private static List<KeyValuePair<string, string>> findRunners(string configLocation)
        {
            var runners = new List<KeyValuePair<string, string>>();
            // The configured location counts only when it names an existing file.
            if (!string.IsNullOrEmpty(configLocation) && File.Exists(configLocation))
            {
                Match year = Year.Match(configLocation);
                runners.Add(new KeyValuePair<string, string>(year.Success ? year.Value : "", configLocation));
            }
            string autodesk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk");
            if (Directory.Exists(autodesk))
            {
                // Only folders with a year in their name that contain the runner count, e.g.
                // Navisworks Manage 2024\FileToolsTaskRunner.exe gives key 2024.
                foreach (string folder in Directory.GetDirectories(autodesk, "Navisworks *"))
                {
                    Match year = Year.Match(Path.GetFileName(folder));
                    string runner = Path.Combine(folder, RUNNER);
                    if (year.Success && File.Exists(runner))
                        runners.Add(new KeyValuePair<string, string>(year.Value, runner));
                }
            }
            return runners;
        }
    }
}
