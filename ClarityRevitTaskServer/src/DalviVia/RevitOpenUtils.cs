/*
 * Builds the Revit OpenOptions a task uses to open a model, turning the task's workset rule string
 * into the set of user worksets to open. GetRevitOpenOptions parses the rule ('|' between entries,
 * leading '!' to exclude, '*' as wildcard, case-insensitive), matches it against the workset names
 * and ids supplied by WorkSharingUtilsExt, and records the chosen mode in wsExt.WorksetOpenType.
 * GetRevitOpenOptionsForTask wraps it and falls back to plain options when it throws.
 * CheckIfActualWorksetsDifferent is called after the model is open: it applies the same rule to
 * the worksets actually in the document and throws if any is in the wrong open or closed state.
 */
using Autodesk.Revit.DB;
using Clarity.RevitTaskUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalviVia
{
    /// <summary>
    /// Common routines to open up a model in Revit, e.g. opening worksets, etc.
    /// </summary>
    internal static class RevitOpenUtils
    {
        /// <summary>
        /// Returns the base XML for the workset option to be added to tasks (platform parameter).
        /// </summary>
        /// <returns>The XML.</returns>
        public static string GetOpenWorksetsXML()
        {
            // Declares a single textbox parameter named Worksets whose default, ALL, is one of the
            // values GetRevitOpenOptions treats as "open everything".
            var baseXML = @"<PlatformParameters><PlatformParameter type=""Textbox""  name=""Worksets"" default=""ALL"" hintTip=""OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.""  />" + "\u00A0 </PlatformParameters>";

            return baseXML;
        }

        /// <summary>
        /// Generates the OpenOptions for Revit open command, including worksets, based on WS instructions from the UI.
        /// </summary>
        /// <param name="wsExt">Instructions from WS task UI</param>
        /// <param name="audit">Audit the model?</param>
        /// <param name="detachModel">Detach the model?</param>
        /// <returns>The OpenOptions</returns>
        public static OpenOptions GetRevitOpenOptionsForTask(WorkSharingUtilsExt wsExt, bool audit = false, bool detachModel = true)
        {
            // Any exception from GetRevitOpenOptions lands in the catch below, including its own
            // ApplicationExceptions for missing or unmatched worksets, so this method always
            // returns options.
            OpenOptions opt = null;
            try
            {
                opt = GetRevitOpenOptions(wsExt, audit, detachModel);
            }
            catch (Exception ex)
            {
                wsExt.AddToLog(
                    "Unable to find specified worksets. Will default to open with all. Details: " +
                    ex.Message, WorkSharingUtilsExt.LogType.LogMinor);
                // The fallback options set no workset configuration. Detach is preserve-worksets
                // or none, following detachModel, and this wrapper never passes a discard request.
                opt = new OpenOptions()
                {
                    DetachFromCentralOption = detachModel
                            ? DetachFromCentralOption.DetachAndPreserveWorksets
                            : DetachFromCentralOption.DoNotDetach,
                    AllowOpeningLocalByWrongUser = true,
                    Audit = audit
                };
            }
            return opt;
        }

        /// <summary>
        /// Creaete an Revit OpenOptions with worksets, based on instructions
        /// </summary>
        /// <param name="wsExt">Worksets extructions from task</param>
        /// <param name="audit">Do we do an audit?</param>
        /// <param name="detachModel">Detach Model?</param>
        /// <param name="detachDiscardWorksets">If we detach, do we discard the worksets?</param>
        /// <returns></returns>
        public static OpenOptions GetRevitOpenOptions(WorkSharingUtilsExt wsExt, bool audit = false, bool detachModel = true, bool detachDiscardWorksets = false)
        {
            // Detach mode is resolved in order. detachModel false gives DoNotDetach. detachModel
            // true with detachDiscardWorksets gives DetachAndDiscardWorksets. Otherwise the
            // default DetachAndPreserveWorksets stays.
            var opt = new OpenOptions
            {
                DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets,
                AllowOpeningLocalByWrongUser = true,
                Audit = audit
            };

            if (!detachModel)
            {
                opt.DetachFromCentralOption = DetachFromCentralOption.DoNotDetach;
            }

            if (detachModel & detachDiscardWorksets)
            {
                if (null != wsExt) { wsExt.AddToLog("Specified to detach/discard worksets.", WorkSharingUtilsExt.LogType.LogMinor); }
                opt.DetachFromCentralOption = DetachFromCentralOption.DetachAndDiscardWorksets;
            }

            if (null != wsExt) { wsExt.AddToLog("Opening with Options: ", WorkSharingUtilsExt.LogType.LogMinor); }
            if (null != wsExt) { wsExt.AddToLog(" => Detached : " + opt.DetachFromCentralOption, WorkSharingUtilsExt.LogType.LogMinor); }
            if (null != wsExt) { wsExt.AddToLog(" => Audit : " + opt.Audit, WorkSharingUtilsExt.LogType.LogMinor); }

            WorksetConfiguration config = null;
            // With no workset instructions the options carry no workset configuration at all.
            if (null == wsExt) return opt;

            string currTaskWorksets = wsExt.SelectedWorksets;

            // The shared helpers for "all" and "none" are checked before any parsing. Each sets
            // the open-all or close-all configuration and returns at once.
            if (WorkSharingUtilsExt.HasAllWorksets(wsExt.SelectedWorksets))
            {
                wsExt.AddToLog("'All' is specified for worksets.", WorkSharingUtilsExt.LogType.LogMinor);
                wsExt.WorksetOpenType = RevitOpenWorksets.WorksetTypeToOpen.ALL;
                opt.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets));
                wsExt.AddToLog(" => Worksets : ALL", WorkSharingUtilsExt.LogType.LogMinor);
                return opt;
            }
            if (WorkSharingUtilsExt.HasNoWorksets(wsExt.SelectedWorksets))
            {
                wsExt.AddToLog("'None' is specified for worksets.", WorkSharingUtilsExt.LogType.LogMinor);
                wsExt.WorksetOpenType = RevitOpenWorksets.WorksetTypeToOpen.NONE;
                opt.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets));
                wsExt.AddToLog(" => Worksets : NONE", WorkSharingUtilsExt.LogType.LogMinor);
                return opt;
            }

            bool needToThrowException = false;

            // Compared in lower case, so "All", "ALL" and "all" are the same, and an empty rule
            // string means all worksets.
            switch (wsExt.SelectedWorksets.ToLower())
            {
                case "all":
                case "":
                    {
                        config = new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets);
                        wsExt.WorksetOpenType = RevitOpenWorksets.WorksetTypeToOpen.ALL;
                        wsExt.AddToLog(" => Worksets : ALL", WorkSharingUtilsExt.LogType.LogMinor);
                        break;
                    }
                case "none":
                    {
                        /** Not sure this is allowed, because at least one workset needs to always be open, according to Autodesk **/
                        config = new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets);
                        wsExt.WorksetOpenType = RevitOpenWorksets.WorksetTypeToOpen.NONE;
                        wsExt.AddToLog(" => Worksets : NONE", WorkSharingUtilsExt.LogType.LogMinor);
                        break;
                    }
                default:
                    {
                        config = new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets);

                        // Parse the wild card system here. Start by trimming each entry.
                        // | = OR operator.
                        // ! = NOT operator, when leading an entry.
                        // * = wildcard, matches anything.
                        // Regex special chars must be taken care of.
                        //    Methodology: Encode any '*'s with a string that probably won't show up, then
                        //       Encode all special chars as escaped (used Regex.Escape())
                        //       Replace wildcards

                        // Look for system workset names (currently)...
                        string[] worksetDef = Array.ConvertAll(currTaskWorksets.Split('|'), p => p.Trim());
                        // Any '*' anywhere in the rule turns off the later check that every
                        // inclusion entry matched something.
                        bool hasAllWildCard = currTaskWorksets.Contains("*");

                        List<string> chkWkSets = worksetDef.ToList<string>();
                        // Maps each built pattern back to the entry text the user typed, so error
                        // messages can quote the original entry rather than the regex.
                        IDictionary<string, string> wsRegexLookup = new Dictionary<string, string>();

                        // Handle the part of the search criteria that we know
                        List<string> successMatches = new List<string>();
                        List<string> failedMatches = new List<string>();
                        List<string> includedWorksets = new List<string>();
                        List<string> invertedWorksets = new List<string>();
                        List<string> actualMatches = new List<string>();

                        foreach (var ws in chkWkSets)
                        {
                            // '*' is swapped for a marker made only of letters, which Regex.Escape
                            // leaves unchanged, and the marker becomes ".*" after escaping. For
                            // example "Arch*" becomes "^arch.*$", and "!Arch Old" becomes the
                            // exclusion "^arch\ old$".
                            string fixedWS = ws.Replace("*", "qqqqqqqqqqqqqqq");

                            if (fixedWS.StartsWith("!"))
                            {
                                string toExclude = fixedWS.TrimStart('!');
                                string regSearch = "^" + Regex.Escape(toExclude.ToLower()) + "$";
                                regSearch = regSearch.Replace("qqqqqqqqqqqqqqq", ".*");
                                invertedWorksets.Add(regSearch);

                                // Duplicate entries produce one lookup entry. Exclusions may still
                                // be listed twice, which only repeats a removal.
                                if (!wsRegexLookup.ContainsKey(regSearch))
                                {
                                    wsRegexLookup.Add(regSearch, ws);
                                }

                                continue;
                            }
                            else
                            {
                                string regSearch = "^" + Regex.Escape(fixedWS.ToLower()) + "$";
                                regSearch = regSearch.Replace("qqqqqqqqqqqqqqq", ".*");
                                // Duplicate inclusion entries collapse, so the later count
                                // comparison is made against distinct patterns.
                                if (!includedWorksets.Contains(regSearch))
                                {
                                    includedWorksets.Add(regSearch);
                                }
                                if (!wsRegexLookup.ContainsKey(regSearch))
                                {
                                    wsRegexLookup.Add(regSearch, ws);
                                }
                            }
                        }

                        if (includedWorksets.Count > 0)
                        {
                            wsExt.AddToLog(" => Workset Inclusion Rules: ", WorkSharingUtilsExt.LogType.LogMinor);
                            foreach (var wset in includedWorksets)
                            {
                                wsExt.AddToLog(" => " + wset, WorkSharingUtilsExt.LogType.LogMinor);
                            }
                        }
                        if (invertedWorksets.Count > 0)
                        {
                            wsExt.AddToLog(" => Workset Exclusion Rules: ", WorkSharingUtilsExt.LogType.LogMinor);
                            foreach (var wset in invertedWorksets)
                            {
                                wsExt.AddToLog(" => " + wset, WorkSharingUtilsExt.LogType.LogMinor);
                            }
                        }

                        bool hitInvertedOnlyCase = false;
                        // With no inclusion entries, for example the rule "!Links", every user
                        // workset starts as a candidate and the exclusions then remove some.
                        if ((chkWkSets == null || chkWkSets.Count == 0) ||
                             (includedWorksets == null || includedWorksets.Count == 0))
                        {
                            hitInvertedOnlyCase = true;
                        }
                        // Now handle the other parts of the search...
                        IList<WorksetId> worksetCandidates = new List<WorksetId>();

                        try
                        {
                            if (wsExt == null || !wsExt.HasWorksets)
                            {
                                if (wsExt.IsFromClarityDatabaseInformation)
                                {
                                    wsExt.AddToLog("Workset information for model is not valid. The task will run with all worksets open.  Do you need to run a Revit Database Export Task so Clarity can find the correct worksets?",
                                        WorkSharingUtilsExt.LogType.LogMajor);
                                }
                                wsExt.AddToLog("'All' is set for worksets because the workset information is not valid.", WorkSharingUtilsExt.LogType.LogMinor);
                                wsExt.WorksetOpenType = RevitOpenWorksets.WorksetTypeToOpen.ALL;
                                opt.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets));
                                wsExt.AddToLog(" => Worksets : ALL", WorkSharingUtilsExt.LogType.LogMinor);
                                return opt;
                            }

                            // Workset names and ids come from wsExt, collected before the model is
                            // opened, not from a Revit document.
                            IDictionary<string, WorksetId> wsInfo = wsExt.GetUserWorksetInfo();
                            foreach (KeyValuePair<string, WorksetId> wset in wsInfo)
                            {
                                if (hitInvertedOnlyCase)
                                {
                                    worksetCandidates.Add(wset.Value);
                                    continue;  // No need to continue in loop
                                }

                                if (includedWorksets.Count > 0)
                                {
                                    foreach (var expr in includedWorksets)
                                    {
                                        // A workset is attributed to the first inclusion pattern
                                        // it matches. successMatches therefore lists the patterns
                                        // that matched at least one workset.
                                        if (Regex.IsMatch(wset.Key.ToLower(), expr) == true)
                                        {
                                            if (!worksetCandidates.Contains(wset.Value))
                                            {
                                                worksetCandidates.Add(wset.Value);
                                            }

                                            // The "Name(Id)" text must match the format used for
                                            // removal in the exclusion pass, or excluded worksets
                                            // would stay in the logged list.
                                            string nameWithId = $"{wset.Key}({wset.Value})";
                                            if (!actualMatches.Contains(nameWithId))
                                            {
                                                actualMatches.Add(nameWithId);
                                            }

                                            if (successMatches.Contains(expr))
                                            {
                                                break;
                                            }

                                            successMatches.Add(expr);
                                            break;
                                        }
                                    }
                                }
                            }

                            // Check to see if failed matches is all we can handle.  Optimization when no * for speed.
                            if (!hasAllWildCard && includedWorksets.Count > 0 && includedWorksets.Count > worksetCandidates.Count)
                            {
                                needToThrowException = true;

                                foreach (var f in includedWorksets)
                                {
                                    if (!successMatches.Contains(f))
                                    {
                                        failedMatches.Add(wsRegexLookup[f]);
                                    }
                                }
                            }

                            // Exclusions run after inclusions and win over them. With "Arch*|!Arch
                            // Old" and worksets "Arch New" and "Arch Old", both match at first,
                            // then "Arch Old" is removed.
                            if (invertedWorksets.Count > 0)
                            {
                                foreach (KeyValuePair<string, WorksetId> wset in wsInfo)
                                {
                                    foreach (var expr in invertedWorksets)
                                    {
                                        if (Regex.IsMatch(wset.Key.ToLower(), expr) == true)
                                        {
                                            worksetCandidates.Remove(wset.Value);
                                            actualMatches.Remove(string.Format("{0}({1})", wset.Key, wset.Value));

                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            wsExt.AddToLog("Unable to query worksets, opening all worksets for this task.  Error details: " + ex.Message, WorkSharingUtilsExt.LogType.LogError);
                            wsExt.WorksetOpenType = RevitOpenWorksets.WorksetTypeToOpen.ALL;
                            opt.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets));
                            return opt;
                        }

                        // Checked before the missing-entry error, so a rule that leaves nothing to
                        // open reports the list of available workset names instead.
                        if (worksetCandidates.Count == 0)
                        {
                            wsExt.WorksetOpenType = RevitOpenWorksets.WorksetTypeToOpen.NONE;
                            throw new ApplicationException("No valid worksets defined in the task! Looking for " + currTaskWorksets +
                                " worksets but found these worksets in the model: " + string.Join(Environment.NewLine, wsExt.GetUserWorksetInfo().Keys));
                        }

                        // WorksetOpenType is set to NONE before either throw, so wsExt reflects
                        // the failure even though GetRevitOpenOptionsForTask then falls back.
                        if (needToThrowException == true)
                        {
                            wsExt.WorksetOpenType = RevitOpenWorksets.WorksetTypeToOpen.NONE;
                            throw new ApplicationException($"Unable to find all specified worksets! {failedMatches.Count} of the worksets requested {string.Join(",", failedMatches)} were not present in the model.");
                        }

                        wsExt.WorksetOpenType = RevitOpenWorksets.WorksetTypeToOpen.SPECIFIED;
                        wsExt.AddToLog("Workset list : " +
                           string.Join(",", actualMatches), WorkSharingUtilsExt.LogType.LogMinor);

                        // Starting from close-all and opening the candidates leaves exactly the
                        // selected user worksets open.
                        config = new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets);
                        config.Open(worksetCandidates);
                        break;
                    }
            }

            if (null != config)
            {
                opt.SetOpenWorksetsConfiguration(config);
            }
            return opt;
        }

        /// <summary>
        /// In a case where we couldn't pre-read the workset list ahead of time, let's see if we started off with the right workset list and log something if not.
        /// </summary>
        /// <param name="doc">Revit Document being used</param>
        /// <param name="wsExt">Workset extension with a list of worksets (from Clarity) / previously stored workset rule</param>
        /// <param name="log">Action to write log info to</param>
        internal static void CheckIfActualWorksetsDifferent(
            Document doc,
            WorkSharingUtilsExt wsExt,
            Action<string> log)
        {
            log.Invoke("Sanity checking that the right worksets were opened...");

            // Only user worksets are checked, matching the names the rule is written against.
            var wsCollector = new FilteredWorksetCollector(doc);
            wsCollector.OfKind(WorksetKind.UserWorkset);
            IList<Workset> worksetsCollected = wsCollector.ToWorksets();


            string currTaskWorksets = wsExt.SelectedWorksets;

            // Look for system workset names (currently)...
            string[] worksetDef = Array.ConvertAll(currTaskWorksets.Split('|'), p => p.Trim());

            List<string> mustHaveWorksets = worksetDef.ToList<string>();

            // Handle the part of the search criteria that we know
            List<string> mustMatchRegex = new List<string>();
            List<string> exclusionRegex = new List<string>();


            foreach (var ws in mustHaveWorksets)
            {
                string fixedWS = ws.Replace("*", "qqqqqqqqqqqqqqq");

                if (fixedWS.StartsWith("!"))
                {
                    string toExclude = fixedWS.TrimStart('!');
                    string regSearch = "^" + Regex.Escape(toExclude.ToLower()) + "$";
                    regSearch = regSearch.Replace("qqqqqqqqqqqqqqq", ".*");
                    exclusionRegex.Add(regSearch);

                    continue;
                }
                else
                {
                    string regSearch = "^" + Regex.Escape(fixedWS.ToLower()) + "$";
                    regSearch = regSearch.Replace("qqqqqqqqqqqqqqq", ".*");
                    mustMatchRegex.Add(regSearch);
                }
            }

            List<string> foundNotLocatedWorksets = new List<string>();

            foreach (Workset ws in worksetsCollected)
            {
                if (mustMatchRegex.Count > 0)
                {
                    foreach (var expr in mustMatchRegex)
                    {
                        if (Regex.IsMatch(ws.Name.ToLower(), expr) == true)
                        {
                            // A workset matched by an inclusion pattern is fine if it is open or
                            // also excluded. Otherwise it is recorded as one that should have been
                            // opened. Only its first matching pattern is considered.
                            if (ws.IsOpen || exclusionRegex.Any(x => Regex.IsMatch(ws.Name.ToLower(), x))) break;

                            foundNotLocatedWorksets.Add(ws.Name);
                            break;
                        }
                    }
                }
            }

            List<string> foundButShouldntHaveBeenOpenedWorksets = new List<string>();

            if (exclusionRegex.Count > 0)
            {
                foreach (Workset ws in worksetsCollected)
                {
                    var foundMatch = false;
                    foreach (var expr in exclusionRegex)
                    {
                        if (Regex.IsMatch(ws.Name.ToLower(), expr) == true)
                        {
                            foundMatch = true;

                            // An excluded workset must be closed. Any open one is recorded.
                            if (!ws.IsOpen) break;

                            foundButShouldntHaveBeenOpenedWorksets.Add(ws.Name);
                            break;
                        }
                    }

                    // With only exclusion rules, every workset not excluded was expected to be
                    // open, so a closed one is recorded as missing.
                    if (!foundMatch && mustMatchRegex.Count == 0 && !ws.IsOpen)
                    {
                        foundNotLocatedWorksets.Add(ws.Name);
                    }
                }
            }

            // Both lists go into one message, and any mismatch aborts the task with an
            // ApplicationException rather than going on with the wrong worksets.
            if (foundNotLocatedWorksets.Count > 0 || foundButShouldntHaveBeenOpenedWorksets.Count > 0)
            {
                var msg = "The Worksets opened are not correct for the rules, because in systems like BIM360 we cannot pre-read them. Please run the RevitDBExport task prior to this to ensure you get the right worksets.";

                if (foundNotLocatedWorksets.Count > 0)
                {
                    msg +=
                        $" These worksets should have been opened, it turns out: {string.Join(",", foundNotLocatedWorksets)}";
                }

                if (foundButShouldntHaveBeenOpenedWorksets.Count > 0)
                {
                    msg +=
                        $" These worksets should have been closed, it turns out: {string.Join(",", foundButShouldntHaveBeenOpenedWorksets)}";
                }

                throw new ApplicationException(msg);
            }
        }
    }
}
