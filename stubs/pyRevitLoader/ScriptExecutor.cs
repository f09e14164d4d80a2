// Stand-in for pyRevit's loader: runs a Python script headless in the modeller's session, through IronPython.
// The script gets the search paths and variables the caller gives, __revit__ (the session's UIApplication),
// __file__ and __name__ "__main__"; what it prints goes to the log file the caller names. It succeeds unless it
// raises (sys.exit(0) included as success); Message then holds the Python error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI;
using IronPython.Hosting;
using IronPython.Runtime.Exceptions;
using Microsoft.Scripting.Hosting;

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
            var engine = Python.CreateEngine(new Dictionary<string, object> { ["FullFrames"] = true });
            engine.SetSearchPaths(engine.GetSearchPaths().Concat(sysPaths).ToList());
            var scope = engine.CreateScope();
            scope.SetVariable("__revit__", _uiApplication);
            scope.SetVariable("__file__", sourcePath);
            scope.SetVariable("__name__", "__main__");
            foreach (var variable in variables)
            {
                scope.SetVariable(variable.Key, variable.Value);
            }

            using (var output = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                engine.Runtime.IO.SetOutput(output, Encoding.UTF8);
                engine.Runtime.IO.SetErrorOutput(output, Encoding.UTF8);
                try
                {
                    engine.CreateScriptSourceFromFile(sourcePath, Encoding.UTF8).Execute(scope);
                    Message = "";
                    return Result.Succeeded;
                }
                catch (SystemExitException exit)
                {
                    exit.GetExitCode(out var code);
                    Message = code is int status && status == 0 || code == null ? "" : "The script exited with " + code;
                    return Message == "" ? Result.Succeeded : Result.Failed;
                }
                catch (Exception ex)
                {
                    Message = engine.GetService<ExceptionOperations>().FormatException(ex).TrimEnd();
                    return Result.Failed;
                }
                finally
                {
                    output.Flush();
                }
            }
        }
    }
}
