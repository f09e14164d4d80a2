/*
 * Reads the script's full path from the task, starts a fresh DynamoController and runs that
 * script, turning its error message, node errors and exceptions into a false return with the
 * task's error message set. Unlike the script-folder run, only the document-changed handler is
 * hooked.
 */
using System;
using System.Collections.Generic;
using Telsavia.PluginAPI;

namespace Clarity.ScriptTasks
{
    // The run of the fully-pathed script of the task ("Script Path") on the task's model, through the DynamoController;
    // the task's other parameters go to the script's input nodes of the same names.
    public partial class DynamoScriptSingle
    {
        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            DynamoController controller = null;
            try
            {
                _currentTask = t;
                // With no parameter the path is empty, and reading the script then throws an
                // ArgumentException, which lands in the general catch.
                string filename = t.GetParameterValue("Script Path", "");
                // A leading "?" is dropped: "?C:\scripts\a.dyn" becomes "C:\scripts\a.dyn".
                if (filename.StartsWith("?"))
                    filename = filename.Substring(1);
                log("Dynamo Script: " + filename, false);

                _doc.Application.DocumentChanged += Application_DocumentChanged;
                controller = new DynamoController(_doc.Application, _doc, _artifactFolder);
                var model = controller.Initialize();
                controller.Run(model, filename, t, out IList<string> warnings, out string errorMsg);
                foreach (string warning in warnings)
                    log("Warning: " + warning);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    t.ErrorMessage = errorMsg;
                    return false;
                }
                return true;
            }
            catch (ApplicationException ae)
            {
                log("ApplicationException Encountered: " + ae.Message, false);
                t.ErrorMessage = ae.Message;
                return false;
            }
            catch (Exception e)
            {
                log("Error encountered: " + e.GetType().Name + ": " + e.Message);
                log("Stack: " + e.StackTrace, false);
                t.ErrorMessage = e.GetType().Name + ": " + e.Message;
                return false;
            }
            finally
            {
                controller?.Cleanup();
                // Detached here so the handler does not stay on the application after the run.
                _doc.Application.DocumentChanged -= Application_DocumentChanged;
            }
        }
    }
}
