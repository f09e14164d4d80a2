/*
 * Handles Revit failure processing and dialog-box events for unattended runs, steered by a
 * TaskConfiguration. ProcessFailures records every failure message into a caller-supplied list and
 * deletes all warnings. When the configured handling option permits, it passes error-level
 * failures to resolveAllErrors, then picks the processing result. ProcessDialogBox answers a
 * showing dialog from customer overrides, which are parsed lazily from configuration and cached in
 * a field, then from a built-in table of dialog ids, then from message-text matches, and finally
 * from a fallback. All diagnostics go through log, which writes to log4net and to the Revit
 * journal.
 */
using Autodesk.Revit.DB.Events;
using Clarity.DistributedTasks;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Autodesk.Revit.DB;

using System;
using System.Threading;
using log4net;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI;
using Clarity.RevitTaskUtils;

namespace DalviVia
{
    public class ExternalAppInternal
    {
        /// <summary>
        /// Host application; its ControlledApplication receives the journal comments written by
        /// log.
        /// </summary>
        UIControlledApplication _app;
        AssemblyResolverRevit _resolver;
        /// <summary>
        /// Maps dialog id to override result. It is built on the first suppressed dialog and reused
        /// afterwards, and an empty dictionary is cached as well, so the configuration is read at
        /// most once per instance.
        /// </summary>
        Dictionary<string, int> _customerOverrideDialogOptions;
        TaskConfiguration _taskConfig;

        public ExternalAppInternal(UIControlledApplication app, TaskConfiguration taskConfig)
        {
            _app = app;
            _resolver = new AssemblyResolverRevit();
            _taskConfig = taskConfig;
        }

        /// <summary>
        /// Each sink is skipped when it is null, so a missing host application only loses the
        /// journal copy.
        /// </summary>
        protected void log(string msg)
        {
            _log?.Info(msg);
            _app?.ControlledApplication.WriteJournalComment("Clarity: " + msg, false);
        }

        /// <summary>
        /// Has the (sender, ResolveEventArgs) shape of an AppDomain.AssemblyResolve handler and
        /// returns whatever the resolver built in the constructor finds.
        /// </summary>
        public Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            return _resolver.Resolve(args);
        }

        static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); //log4net

        /// <summary>
        /// Reviews one transaction's failures, in this order: every message, warning or error, is
        /// appended to loadIssues; warnings are then deleted; errors are resolved only if the
        /// configured option allows it. The result is set to Continue when there were no errors and
        /// to ProceedWithCommit when resolveAllErrors reports a positive count; otherwise it is
        /// left untouched.
        /// </summary>
        public void ProcessFailures(FailuresProcessingEventArgs e, IList<RevitFailureIssue> loadIssues)
        {
            FailuresAccessor fa = e.GetFailuresAccessor();
            IList<FailureMessageAccessor> fmas = fa.GetFailureMessages();
            // Nothing to review, so the processing result stays as the event supplied it.
            if (fmas == null || fmas.Count == 0)
                return;

            var doc = fa.GetDocument();
            var docTit = doc?.Title ?? "";

            // For workshared documents the central model's user-visible path replaces the title,
            // so issues carry the central model's name.
            if (doc?.IsWorkshared == true)
                docTit = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath());

            string tName = fa.GetTransactionName();
            bool delElems = fa.IsElementsDeletionPermitted();
            bool attemptRes = fa.IsFailureResolutionPermitted();
            FailureHandlingOptions fho = fa.GetFailureHandlingOptions();

            log("Reviewing/Handling Errors and Warnings for transaction: " + tName + " (Delete Elems Allowed: " + delElems.ToString() + " Resolution Allowed: " + attemptRes + ")");

            int errorsCount = 0;
            foreach (FailureMessageAccessor fma in fmas)
            {
                log("   - " + fma.GetSeverity().ToString() + ": " + fma.GetDescriptionText() + ((fma.HasResolutions()) ? " Default Resolution: " + fma.GetDefaultResolutionCaption() : "(no resolutions)"));
                // CurrentResolutionType is read only when the failure has resolutions and is an
                // empty string otherwise.
                var issue = new RevitFailureIssue() { DocumentName = docTit, Description = fma.GetDescriptionText(), FailureDefinitionID = fma.GetFailureDefinitionId().ToString(), Severity = fma.GetSeverity().ToString(), HasResolutions = fma.HasResolutions(), CurrentResolutionType = (fma.HasResolutions()) ? fma.GetCurrentResolutionType().ToString() : "" };
                loadIssues.Add(issue);

                if (fma.GetSeverity() == FailureSeverity.Error)
                {
                    errorsCount++;
                }
            }

            log("Attempting to clear warnings...");
            // Warnings are removed before any error handling, but they remain recorded in
            // loadIssues.
            fa.DeleteAllWarnings();

            if (errorsCount > 0)
            {
                // The option is upper-cased and trimmed, so ' all ' and 'ALL' compare the same; a
                // missing option gives null, which matches no branch below and reaches the final
                // else.
                var attemptToResolveErrors = _taskConfig.RevitErrorHandleOptions?.ToUpper().Trim();
                log("NOTE: Clarity Revit Error Handling Option is: " + attemptToResolveErrors);

                // DETACHEDONLY takes effect only when the document is detached, while ALL and both
                // SPECIFIED spellings enter regardless. For example, DETACHEDONLY on an attached
                // document with two errors reaches the final else and only logs the count.
                if ((doc.IsDetached && attemptToResolveErrors == "DETACHEDONLY") || attemptToResolveErrors == "ALL" || attemptToResolveErrors == "SPECIFIEDONLY" || attemptToResolveErrors == "SPECIFIED")
                {
                    log("Attempting to clear errors: ");
                    if (attemptToResolveErrors == "DETACHEDONLY")
                        log(" (because we are detached)");

                    var cleared = resolveAllErrors(fa, _taskConfig);
                    // A zero count leaves the processing result as it was.
                    if (cleared > 0)
                    {
                        log("Proceeding with commit.");
                        e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
                    }
                }
                else if (_taskConfig.RevitErrorHandleOptions?.ToUpper() == "SPECIFIED" || _taskConfig.RevitErrorHandleOptions?.ToUpper() == "SPECIFIEDONLY")
                {
                    log("Determining if we can handle any of the errors based on the configuration...");

                    var cleared = resolveAllErrors(fa, _taskConfig);
                    if (cleared > 0)
                    {
                        log("Proceeding with commit.");
                        e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
                    }
                }
                else
                {
                    log("There are " + errorsCount.ToString() + " Error-level issues, but cannot resolve them because we're not in a detached state, and resolutions are normally not good in batch.");
                }
                
            }
            else
            {
                // With no error-level failures and the warnings already deleted, processing is
                // told to continue.
                e.SetProcessingResult(FailureProcessingResult.Continue);
            }
            log("Attempting to keep calm and carry on.");
        }

        /// <summary>
        /// Chooses a resolution for each error-level failure and returns a positive count when
        /// anything was resolved; ProcessFailures only compares that count with zero.
        /// DeleteElements is handled first and exclusively; other failures get DetachElements or
        /// UnlockConstraints only while their current resolution is Default. A failure qualifies
        /// when handleAll is set, when RevitErrorInfo.Matches accepts its definition id against the
        /// configured list, or when the list contains that resolution type's name.
        /// </summary>
        private int resolveAllErrors(FailuresAccessor fa, TaskConfiguration config)
        {
            IList<FailureMessageAccessor> errors = fa.GetFailureMessages(FailureSeverity.Error);
            if (errors == null || errors.Count == 0)
                return 0;

            log("Attempting to set resolution for " + errors.Count + " failures.");

            log("Clarity Revit Error Handling Option: " + config.RevitErrorHandleOptions + " / " + config.SpecifiedRevitErrorsToHandle);

            // ALL and DETACHEDONLY make every error qualify; the SPECIFIED options depend on the
            // list built next.
            var handleAll = (config.RevitErrorHandleOptions?.ToUpper() == "ALL" || config.RevitErrorHandleOptions?.ToUpper() == "DETACHEDONLY");
            var errorsToHandle = new List<string>();
            // The comma-separated setting is split and trimmed, with empty entries dropped:
            // 'DeleteElements, X ,' yields DeleteElements and X. An entry naming a resolution type
            // accepts every failure offering that type.
            foreach (var item in config.SpecifiedRevitErrorsToHandle.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                errorsToHandle.Add(item.Trim());
            }

            // Default resolution captions that are never applied automatically; the caption is
            // lower-cased and must match a whole entry.
            var doNotDo = new string[] { "ungroup" };

            int ret = 0;

            var toResolve = new List<FailureMessageAccessor>();
            foreach (var item in errors)
            {
                log("Failure: " + RevitErrorInfo.GetName(item.GetFailureDefinitionId()) + ": " + item.GetDescriptionText() + " Default Resolution: " + item.GetDefaultResolutionCaption());
                // Because of the continue below, a failure offering deletion never reaches the
                // detach or unlock checks, whether or not it qualified.
                if (item.HasResolutionOfType(FailureResolutionType.DeleteElements))
                {
                    if (handleAll ||
                        RevitErrorInfo.Matches(item.GetFailureDefinitionId(), errorsToHandle) ||
                        (errorsToHandle.Contains("DeleteElements")))
                    {
                        log("==> Setting to Delete");
                        item.SetCurrentResolutionType(FailureResolutionType.DeleteElements);
                        toResolve.Add(item);

                        log("Deleting...");
                        // The failing elements are deleted through the accessor at once, in
                        // addition to the item joining the batch passed to ResolveFailures.
                        var c = item.GetFailingElementIds();
                        fa.DeleteElements(new List<ElementId>(c));
                        log("Done.");
                        ret++;
                    }
                    continue;
                }

                //For non current resolution...
                log("  => Current Resolution: " + item.GetCurrentResolutionType().ToString());

                string available = "";
                // Lists every resolution type the failure offers, for the log only; the string
                // begins with a comma and space.
                foreach (FailureResolutionType resType in Enum.GetValues(typeof(FailureResolutionType)))
                {
                    if (item.HasResolutionOfType(resType))
                        available += ", " + resType.ToString();
                }
                log("  => Available: " + available);

                // Only failures still on their Default resolution are changed; a failure already
                // set to another resolution is left as it is.
                if (item.GetCurrentResolutionType() == FailureResolutionType.Default)
                {
                    if (doNotDo.Contains(item.GetDefaultResolutionCaption().ToLower()))
                    {
                        log(" ==> unable to set resolution for ungroup!!!");
                        continue;
                    }

                    if (item.HasResolutionOfType(FailureResolutionType.DetachElements))
                    {
                        if (handleAll ||
                            RevitErrorInfo.Matches(item.GetFailureDefinitionId(), errorsToHandle) ||
                            (errorsToHandle.Contains("DetachElements")))
                        {
                            log(" ==> resetting to Detach Elements.");
                            item.SetCurrentResolutionType(FailureResolutionType.DetachElements);
                            toResolve.Add(item);
                        }
                    }

                    // This check follows the detach check, so when both are offered and allowed
                    // the failure ends up set to UnlockConstraints.
                    if (item.HasResolutionOfType(FailureResolutionType.UnlockConstraints))
                    {
                        if (handleAll ||
                            RevitErrorInfo.Matches(item.GetFailureDefinitionId(), errorsToHandle) ||
                            (errorsToHandle.Contains("UnlockConstraints")))
                        {
                            log(" ==> resetting to Unlock Constraints");
                            item.SetCurrentResolutionType(FailureResolutionType.UnlockConstraints);
                            toResolve.Add(item);
                        }
                    }
                }

            }

            log("Calling Resolve Failures for " + toResolve.Count + " issues.");
            // ResolveFailures runs once for the whole batch; if it throws, the exception is logged
            // and the count gathered before the call is returned.
            if (toResolve.Count > 0)
            {
                try
                {
                    fa.ResolveFailures(toResolve);
                    ret += toResolve.Count; //assumes if this call works, all the rest did too
                }
                catch (Exception ex)
                {
                    log("Resolve failures threw exception: " + ex.ToString());
                }
            }
            return ret;
        }

        /// <summary>
        /// Applies the given result to the dialog and logs whether the override was accepted.
        /// </summary>
        private void overrideMessage(DialogBoxShowingEventArgs e, int result)
        {
            log("  Overriding with: " + result);
            bool success = e.OverrideResult(result);
            log("  Success: " + success);
        }

        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ProcessDialogBox(object sender, DialogBoxShowingEventArgs e, bool isPaused, bool suppressDialogs)
        {
            // Picks a result for a dialog about to show. Every dialog is logged, but nothing is
            // overridden while paused or when suppression is off. Otherwise the order is: customer
            // overrides, the fixed id table, message-text matches, then a fallback that answers 1,
            // except that unknown TaskDialog_ ids are skipped when
            // TryToResolveUnknownTaskDialogWithOk is false. mes stays empty when the arguments are
            // neither task-dialog nor message-box events.
            string mes = "";
            var args = new ClarityDialogBoxShowingEventArgs(e);
            string id = args.DialogId;

            if (e is TaskDialogShowingEventArgs tdargs)
            {
                mes = tdargs.Message;
            }

            if (e is MessageBoxShowingEventArgs mdargs)
            {
                mes = mdargs.Message;
            }

            this.log("DialogBoxShowing callback id: " + args.DialogId + " DialogId: " + id + " Message: " + mes);

            if (isPaused == true)
                return;

            if (suppressDialogs == false)
                return;

            // Blocks the event's thread for half a second before any override is applied.
            Thread.Sleep(500);

            // getCustomerDialogOverrideOptions returns a dictionary on every path, so this load
            // happens once and later dialogs reuse it.
            if (_customerOverrideDialogOptions == null)
                _customerOverrideDialogOptions = getCustomerDialogOverrideOptions();

            //USING THE PARAMETERS OVERRIDE
            if (_customerOverrideDialogOptions != null && _customerOverrideDialogOptions.ContainsKey(args.DialogId))
            {
                // A customer entry wins over every built-in rule below, including ids handled by
                // the switch.
                log("Customer Override Dialog Box Option! Set " + args.DialogId + " to " + _customerOverrideDialogOptions[args.DialogId]);
                overrideMessage(e, _customerOverrideDialogOptions[args.DialogId]);
                return;
            }

            // Known dialog ids map to fixed results; an unmatched id breaks out to the
            // message-text checks.
            switch (args.DialogId)
            {
                case "TaskDialog_License_Current_Status_Demo_Mode":
                    overrideMessage(e, 8);
                    // Besides answering the dialog, sets REVITDEMOMODE to 1 in this process's
                    // environment only.
                    Environment.SetEnvironmentVariable("REVITDEMOMODE", "1", EnvironmentVariableTarget.Process);
                    return;
                case "TaskDialog_External_Resource_Missing_Addins": //we do not enable external addins! DisableLoadingExecuteExternalTools config option
                    overrideMessage(e, 8);
                    return;
                case "TaskDialog_Project_Not_Saved_Recently":
                    overrideMessage(e, 2); //No
                    return;
                case "TaskDialog_Save_File_As_Central_Model": //Save As central
                    overrideMessage(e, 6);
                    return;
                case "TaskDialog_Repair_Missing_Unique_Elements":
                    overrideMessage(e, 1001);
                    return;
                case "TaskDialog_Security_Unsigned_File_Loading": //disallow unsigned code!
                    overrideMessage(e, 1003);
                    return;
                case "TaskDialog_Schema_Conflict":
                    overrideMessage(e, 1001);
                    return;
                case "TaskDialog_Copied_Central_Model":
                    overrideMessage(e, 8);
                    return;
                case "TaskDialog_Loading_Transmitted_File":
                    overrideMessage(e, 1002);
                    return;
                case "TaskDialog_Fixtures_Found":
                    overrideMessage(e, 2);
                    return;
                case "TaskDialog_Update_Resources":
                    overrideMessage(e, 1001);
                    return;
                case "TaskDialog_Missing_Third_Party_Updater":
                    overrideMessage(e, 1001);
                    return;
                case "TaskDialog_Model_Opened_By_Another_User":
                    overrideMessage(e, 1001);
                    return;
                case "Dialog_Revit_DocWarnDialog":
                    overrideMessage(e, 3); //ignore the errors
                    return;

                //This is showing up when we open xrefs in detached mode...
                case "TaskDialog_Unresolved_References":
                    log("Overriding Message: " + mes + " with 1002");
                    overrideMessage(e, 1002);
                    return;

                case "TaskDialog_Elements_Lost_On_Import":
                    overrideMessage(e, 8); //no show
                    return;

                case "TaskDialog_License_User_Lost_10_Minutes_Remain_In_Grace_Period":
                    overrideMessage(e, 1001);
                    return;

                case "TaskDialog_External_Tools_Add_In_Assembly_Not_Found":
                    overrideMessage(e, 8); //no show
                    return;

                default:
                    // do the checks on the message
                    break;
            }



            // The substring checks run in order, and the first match overrides and returns.
            if (mes != null && mes.Contains("has extents greater than 20"))
            {
                overrideMessage(e, 1);
                return;
            }

            if (mes != null && mes.Contains("The <in-session> print settings will be used"))
            {
                overrideMessage(e, 8);
                return;
            }

            if (mes != null && mes.Contains("requested service is currently unavailable"))
            {
                overrideMessage(e, 1);
                return;
            }

            if (mes != null && mes.Contains("To freely edit this file in Viewer mode, re-open with the Detach from Central option checked"))
            {
                overrideMessage(e, 8); //No/do not open in viewer only
                return;
            }

            if (mes != null && mes.Contains("Revit could not start the print job because it was unable to connect to the specified printer"))
            {
                this.log("This can be caused by a printer driver setup with a high DPI or the installation of the microsoft update KB3177725.  Please check these settings.");
                overrideMessage(e, 1);
                return;
            }

            if (mes != null && mes.Contains("Some numerical data within the imported file was out of range"))
            {
                overrideMessage(e, 8);
                return;
            }

            if (mes != null && mes.Contains("Import detected no valid elements"))
            {
                overrideMessage(e, 6);
                return;
            }

            // Both phrases must appear in the same message.
            if ((mes != null && mes.Contains("file is already in use.  Please close file and press OK")) && mes.Contains("Can't create"))
            {
                overrideMessage(e, 2);
                return;
            }

            //Leave this option at bottom of list - other cases where no....
            if (args.DialogId.StartsWith("TaskDialog_") && !Telsavia.DllConfig.GetValueBool("TryToResolveUnknownTaskDialogWithOk", false))
            {
                // Unknown TaskDialog_ ids get no override unless the setting is true; ids with
                // other prefixes skip this check.
                log("Ignoring unknown task dialog: " + args.DialogId + ". If you want to try to resolve it set config option: TryToResolveUnknownTaskDialogWithOk");
                return;
            }

            // Fallback for ids not starting with TaskDialog_, or for any remaining id once the
            // setting is enabled.
            overrideMessage(e, 1);
        }

        //Allows customers to override whatever they want in the config file.
        private Dictionary<string, int> getCustomerDialogOverrideOptions()
        {
            // Parses DialogOverrideOptions into a map from dialog id to result, reading two
            // layouts: semicolon-separated pairs such as 'A,1;B,2', or a flat comma list such as
            // 'A,1,B,2'. Both examples give A=1 and B=2. Keys are trimmed, a repeated key keeps
            // its last value, and any exception yields an empty dictionary.
            try
            {
                string opts = _taskConfig.DialogOverrideOptions;
                if (string.IsNullOrEmpty(opts))
                {
                    log("No Dialog Override Options Configured.");

                    return new Dictionary<string, int>();
                }

                Dictionary<string, int> ret = new Dictionary<string, int>();

                // Any semicolon selects the pair layout, so 'A,1;' is read that way too.
                if (opts.Contains(";"))
                {
                    foreach (var item in opts.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (string.IsNullOrEmpty(item))
                            continue;

                        var pair = item.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        // In the pair layout a malformed pair is skipped on its own: 'A,1;B;C,3'
                        // keeps A and C.
                        if (pair.Length != 2)
                        {
                            log("The Custom Dialog Override Options must be pairs of DIALOG,BUTTON. This has an uneven amount? " + item);
                            continue;
                        }

                        try
                        {
                            if (int.TryParse(pair[1], out int val))
                            {
                                // int.TryParse accepts surrounding spaces, so 'A, 7' stores 7
                                // under key A.
                                ret[pair[0].Trim()] = val;
                            }
                            else
                            {
                                log("The Custom Dialog Options must be the DIALOG name, then the Button ID - but this is not an integer: " + pair[0] + "=" + pair[1]);
                            }

                        }
                        catch (Exception ex)
                        {
                            log("An error was encountered trying to read the Custom Override Dialog Options! " + ex.GetType().Name + ": " + ex.Message);
                            // An exception here discards all pairs read so far.
                            return new Dictionary<string, int>();
                        }

                    }
                }
                else
                {
                    var pieces = opts.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    // In the flat layout an odd count rejects the whole setting, so 'A,1,B' gives
                    // an empty dictionary.
                    if (pieces.Length % 2 != 0)
                    {
                        log("The Custom Dialog Override Options must be pairs of DIALOG,BUTTON. This has an uneven amount? " + opts);
                        return new Dictionary<string, int>();
                    }

                    // Walks the list two at a time, with the even index as dialog id and the odd
                    // index as result; a non-integer result drops only that pair.
                    for (int i = 0; i < pieces.Length; i += 2)
                    {
                        var val = pieces[i + 1];

                        if (int.TryParse(val, out int intVal))
                        {
                            ret[pieces[i].Trim()] = intVal;
                        }
                        else
                        {
                            log("The Custom Dialog Options must be the DIALOG name, then the Button ID - but this is not an integer: " + pieces[i] + "=" + val);
                        }
                    }

                }

                // The summary numbers the final entries from 1, after repeated keys have
                // collapsed.
                log("WARNING: USAGE OF CUSTOM DIALOG OVERRIDES CAN BE DANGEROUS AND IS AT YOUR OWN RISK. SUMMARY OF DEFINED OVERRIDES:");
                var count = 0;
                foreach (var item in ret)
                {
                    log($"{++count} - {item.Key} = {item.Value}");
                }

                return ret;
            }
            catch (Exception ex)
            {
                log("An error was encountered trying to read the Custom Override Dialog Options! " + ex.GetType().Name + ": " + ex.Message);
                return new Dictionary<string, int>();
            }
        }
    }
}
