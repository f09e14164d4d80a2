/*
 * Resolves the task type to a script of the script folder, hooks the first-chance exception and
 * document-changed handlers for the length of the run, then lets a fresh DynamoController start
 * Dynamo and run the script. The script's error message, node errors and other exceptions all end
 * as a false return with the task's error message set; warnings are only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telsavia.PluginAPI;

namespace Clarity.ScriptTasks
{
    // The run of a script of the script folder ("Dynamo:name") on the task's model, through the DynamoController.
    public partial class DynamoScript
    {
        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            DynamoController controller = null;
            try
            {
                _currentTask = t;
                if (ChangesTheModel(t))
                {
                    log("Note: requested open live local copy.");
                    if (_doc.IsDetached)
                        log("HOWEVER: The current document is detached!");
                }
                // Empty when no script matches the type, which leaves the path below as just
                // ScriptFolder plus ".dyn".
                string scriptName = DynamoController.GetScriptNameIfExists(t.TypeName);
                log("Dynamo Script: " + scriptName, false);

                // Both handlers are removed in finally, so they do not outlive this run.
                AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
                _doc.Application.DocumentChanged += Application_DocumentChanged;
                controller = new DynamoController(_doc.Application, _doc, _artifactFolder);
                var model = controller.Initialize();
                controller.Run(model, Path.Combine(DynamoController.ScriptFolder, scriptName + ".dyn"), t, out IList<string> warnings, out string errorMsg);
                foreach (string warning in warnings)
                    log("Warning: " + warning);
                // A message from the script's error node fails the task even though Dynamo itself
                // completed.
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    t.ErrorMessage = errorMsg;
                    return false;
                }
                return true;
            }
            catch (ApplicationException ae)
            {
                // Run raises ApplicationException for an incomplete run or nodes in error; its
                // message goes to the task as is.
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
                // Null-conditional because the failure may have come before the controller was
                // made.
                controller?.Cleanup();
                AppDomain.CurrentDomain.FirstChanceException -= CurrentDomain_FirstChanceException;
                _doc.Application.DocumentChanged -= Application_DocumentChanged;
            }
        }
    }
}
