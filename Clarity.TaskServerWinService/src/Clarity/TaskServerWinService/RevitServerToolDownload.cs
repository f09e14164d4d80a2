/*
 * Copies a model from a Revit Server to a local file by running the version-specific
 * RevitServerTool command line. The constructor locates the tool under Program Files, failing at
 * once if it is absent; Download adjusts the source path, builds quoted arguments, waits for the
 * tool and returns the target path on success or an empty string otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Clarity.SysUtils;
using Clarity.TaskServerCommon;
using Telsavia.PluginAPI;
using System.Diagnostics;

namespace Clarity.TaskServerWinService
{
    class RevitServerToolDownload
    {
        string _rsVersion;
        string _server;
        string _rsTool = "";
        bool _claritySecurity = false;
        Action<string> _log;
        const string CLARITYPREFIX = "Projects";

        public RevitServerToolDownload(string rsVersion, string server, Action<string> log, bool claritySecurity = false)
        {
            _rsVersion = rsVersion;
            _server = server;
            _rsTool = findRSToolExe();
            _claritySecurity = claritySecurity;
            _log = log;

            if (string.IsNullOrEmpty(_rsTool))
                throw new Exception("Unable to find Revit Server Tool to download the file!");
        }

        public string Download(string source, string target)   // handle the remote case
        {
            // With Clarity security the source goes under the Projects folder, e.g. A\b.rvt
            // becomes Projects\A\b.rvt.
            if (_claritySecurity)
            {
                source = string.Format(@"{0}\{1}", CLARITYPREFIX, source);
            }
            else    // non clarity revit server security path, need to scrub out central server path
            {
                if (source.ToUpper().StartsWith("RSN://"))
                {
                    Regex rsnRegEx = new Regex(@"RSN://([^/]+)/(.+)", RegexOptions.IgnoreCase);   // non-greedy, grab the first server, change the global server param
                    Match rsnMatch = rsnRegEx.Match(source);
                    if (rsnMatch.Success)
                    {
                        if (_log != null)
                            _log("  Revit Server Path: Central: " + rsnMatch.Groups[1].Value + " Path: " + rsnMatch.Groups[2].Value);
                        _server = rsnMatch.Groups[1].Value;   // server group 1
                        source = rsnMatch.Groups[2].Value;    // server path group 2
                    }
                    else
                    {
                        return "";    // invalid non clarity path provided
                    }
                }
            }
            string arguments = string.Format("createLocalRvt {0} -s {1} -d {2} -o", quoteArgument(source), quoteArgument(_server), quoteArgument(target));
            ProcessStartInfo procStart = new ProcessStartInfo(_rsTool)
            {
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            using (Process proc = Process.Start(procStart))
            {
                try
                {
                    // Standard error is read fully before WaitForExit so the tool cannot stall on
                    // a full pipe; read failures are ignored and only the exit code decides.
                    string error = proc.StandardError.ReadToEnd();
                    if (!string.IsNullOrEmpty(error) && _log != null)
                        _log("Error downloading from Revit Server: " + error);
                }
                catch { }
                proc.WaitForExit();
                // A nonzero exit code returns an empty string instead of the target path.
                if (proc.ExitCode != 0)
                    return "";
            }
            return target;
        }

        /// <summary>
        /// Quotes one argument for the Windows command line: backslashes before a quote are doubled
        /// plus one, trailing ones doubled, others kept. A trailing C:\dir\ becomes "C:\dir\\";
        /// null becomes "".
        /// </summary>
        private static string quoteArgument(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value ?? "")
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        private string findRSToolExe()
        {
            // For version 2019 the tool is sought at Program Files\Autodesk\Revit
            // 2019\RevitServerToolCommand\RevitServerTool.exe.
            string toolRelativePath = string.Format(@"Autodesk\Revit {0}\RevitServerToolCommand\", _rsVersion);
            string rstPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), toolRelativePath);

            if (!Directory.Exists(rstPath))
                throw new ApplicationException("Revit Server Tool path is not valid: " + rstPath);

            string rstExe = Path.Combine(rstPath, "RevitServerTool.exe");
            if (!File.Exists(rstExe))
                throw new ApplicationException("Revit Server Tool is not valid: " + rstExe);

            return rstExe;
        }
    }
}
