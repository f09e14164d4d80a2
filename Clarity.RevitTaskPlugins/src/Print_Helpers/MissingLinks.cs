/*
 * Checks a Revit document for missing linked models, logs them, and then either fails the task or
 * lets it continue. The method only ever returns true; the failing path marks the task Failed,
 * records the error and throws instead.
 */
namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    using System.Collections.Generic;
    using System.Text;

    using Autodesk.Revit.DB;

    using Telsavia.PluginAPI;
    using static Telsavia.PluginAPI.Task;

    using Clarity.PluginAPI.TaskErrorCodes;

    internal static class MissingLinks
    {
        internal static bool AreLinksOk(Task t, Autodesk.Revit.DB.Document doc)
        {
            IList<MissingModel> missingModels = RevitUtils.GetMissingModels(doc);
            if (missingModels.Count > 0)
            {
                var msg = new StringBuilder();
                msg.AppendLine("Found " + missingModels.Count + " missing model(s)!");
                for (int i = 0; i < missingModels.Count; i++)
                {
                    // Entries are numbered from 1, for example " [1]: " followed by the model's
                    // string form.
                    msg.AppendLine(" [" + (i + 1) + "]: " + missingModels[i]);
                }

                t.TaskLogger?.LogToQATests($"MISSING LINKS: {System.Environment.NewLine}: {msg}");

                // The parameter defaults to "Yes" when unset, and the comparison is exact, so any
                // other value, such as "yes", only logs the list and continues.
                if (t.GetParameterValue("Error On Missing Links", "Yes") == "Yes")
                {
                    // Models not stored in the cloud get an extra hint appended to the message
                    // before it becomes the task error.
                    if (!doc.IsModelInCloud)
                    {
                        // Error message for the scenario where a PROJECT (not PROJECT SHARING) is PUBLISHED and has models in the same project are not PUBLISHED
                        // OR where the sheets are published as single sheets
                        msg.AppendLine(
                            "The model is a published BIM360 model with missing links that were published separately. Republish all the models and retry.");
                    }

                    t.Status = TaskStatusEnum.Failed;
                    t.ErrorMessage = "Missing Model Problem. Unable to continue task: " + System.Environment.NewLine + msg;
                    t.AddToLog(t.ErrorMessage, true);
                    throw new ClarityException("Missing Model Problem. Unable to continue task: " + System.Environment.NewLine + msg,
                                               ClarityErrorCode.MissingLinksFound,
                                               TargetErrorType.Application);
                }

                t.AddToLog(msg.ToString(), true);
            }

            return true;
        }
    }
}
