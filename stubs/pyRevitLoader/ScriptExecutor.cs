// Stand-in for pyRevit's loader: runs a Python script headless in the modeller's session; the stand-in has
// no Python engine, so it reads the script and records the run in the log file the caller names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;

namespace PyRevitLoader
{
    public class ScriptExecutor
    {
        private readonly UIApplication _uiApplication;

        public ScriptExecutor(UIApplication uiApplication, bool fullFrame)
        {
            _uiApplication = uiApplication;
        }

        public static string EngineVersion => typeof(ScriptExecutor).Assembly.GetName().Version.ToString();

        // Why the last script did not succeed.
        public string Message { get; private set; } = "";

        public Result ExecuteScript(string sourcePath, IEnumerable<string> sysPaths, string logFilePath, IDictionary<string, object> variables)
        {
            string source;
            try
            {
                source = File.ReadAllText(sourcePath);
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                return Result.Failed;
            }

            var document = _uiApplication.ActiveUIDocument?.Document;
            var lines = new List<string>
            {
                $"{DateTime.Now:s} pyRevit script {sourcePath} ({source.Split('\n').Length} lines) on {document?.Title ?? "no document"}",
                "  sys.path: " + string.Join(";", sysPaths)
            };
            lines.AddRange(variables.Select(v => $"  {v.Key} = {v.Value}"));
            File.AppendAllLines(logFilePath, lines);
            Message = "";
            return Result.Succeeded;
        }
    }
}
