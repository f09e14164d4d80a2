/*
 * Gives Revit task plugins shared helpers for reading and cleaning up a Document. It expands
 * bracketed file-name templates from view, sheet, project and task values, and matches names
 * against exact, "*" wildcard and "~" regular expression rules. It finds rooms, revisions, default
 * 3D views and missing links, and deletes links, revisions, unused elements, schemas and views.
 * Almost every member is static and takes the Document as an argument; the stored document is read
 * only by the one-argument LookupViewFamilyTemplate, GetViewByInfo and retrieveViews, which share
 * a per-instance floor plan cache. DeleteLinks, DeleteRevisions and GetDefault3D open a
 * transaction only when the document is not already modifiable, while StripViews, EraseSchemas and
 * the purge delegate always start their own. StripViews relies on getRevisionRelatedViews to spare
 * views tied to issued revisions, and PurgeUnused repeats the purge delegate until no new unused
 * elements appear.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;

using log4net.Plugin;

using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

using Clarity.TaskPlugInUtility;
using Clarity.SysUtils;
using Telsavia.PluginAPI;
using Autodesk.Revit.DB.Structure;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Holds no state beyond the document given to its constructor and a floor plan cache; most
    /// helpers are static and take the Document explicitly, so an instance is only needed for the
    /// cached view lookups.
    /// </summary>
    internal class RevitUtils
    {
        #region member data
        /// <summary>
        /// Document read by the instance lookups; set once in the constructor.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// Cache of floor plan views keyed "levelId_phaseId". GetViewByInfo fills it through
        /// retrieveViews whenever it is empty, and it is never cleared, so plans added to the model
        /// after it is filled are not seen by this instance.
        /// </summary>
        private Dictionary<string, List<View>> _viewData = new Dictionary<string, List<View>>();
        #endregion

        #region constructor
        public RevitUtils(Document doc)
        {
            _doc = doc;
        }
        #endregion

        #region public static data
        /// <summary>
        /// Six direction names mapped to model axis unit vectors; GetViewDirectionName returns the
        /// key whose vector is closest in angle to a view's looking direction. The field is public
        /// and mutable, so entries added elsewhere also become candidates.
        /// </summary>
        public static Dictionary<string, XYZ> _VectorNames = new Dictionary<string, XYZ>() {
                { "Up", XYZ.BasisZ },
                { "Down", XYZ.BasisZ.Negate() },
                { "North", XYZ.BasisY },
                { "South", XYZ.BasisY.Negate() },
                { "East", XYZ.BasisX },
                { "West", XYZ.BasisX.Negate() }
            };

        /// <summary>
        /// Maps template keywords to built-in sheet and project parameters. Unlike BIPNames it has
        /// no spaced "Sheet Number" or "Sheet Name" keys and no SheetCollection entries; it uses
        /// the default case-sensitive comparer, so "sheetnumber" would not find an entry.
        /// </summary>
        internal static Dictionary<string, BuiltInParameter> BIPPDFNames = new Dictionary<string, BuiltInParameter>()
        {
            { "SheetNumber", BuiltInParameter.SHEET_NUMBER },

            { "SheetName", BuiltInParameter.SHEET_NAME},
            { "AppearsInSheetList", BuiltInParameter.SHEET_APPEARS_IN_SHEET_LIST},
            { "ApprovedBy", BuiltInParameter.SHEET_APPROVED_BY },
            { "CheckedBy", BuiltInParameter.SHEET_CHECKED_BY },
            { "DrawnBy", BuiltInParameter.SHEET_DRAWN_BY },
            { "CurrentRevision", BuiltInParameter.SHEET_CURRENT_REVISION },
            { "CurrentRevisionDate", BuiltInParameter.SHEET_CURRENT_REVISION_DATE },
            { "CurrentRevisionDescription", BuiltInParameter.SHEET_CURRENT_REVISION_DESCRIPTION },
            { "CurrentRevisionIssued", BuiltInParameter.SHEET_CURRENT_REVISION_ISSUED },
            { "CurrentRevisionIssuedBy", BuiltInParameter.SHEET_CURRENT_REVISION_ISSUED_BY },
            { "CurrentRevisionIssuedTo", BuiltInParameter.SHEET_CURRENT_REVISION_ISSUED_TO },
            { "SheetIssueDate", BuiltInParameter.SHEET_ISSUE_DATE },
            { "ProjectIssueDate", BuiltInParameter.PROJECT_ISSUE_DATE },
            { "ProjectStatus", BuiltInParameter.PROJECT_STATUS },
            { "ClientName", BuiltInParameter.CLIENT_NAME },
            { "ProjectAddress", BuiltInParameter.PROJECT_ADDRESS },
            { "ProjectName", BuiltInParameter.PROJECT_NAME },
            { "ProjectNumber", BuiltInParameter.PROJECT_NUMBER },
            { "TitleOnSheet", BuiltInParameter.VIEW_DESCRIPTION },
            { "Title On Sheet", BuiltInParameter.VIEW_DESCRIPTION },
        };

        /// <summary>
        /// Keyword-to-built-in-parameter table used by ParseViewFileName and by the Param=Value
        /// exceptions in StripViews. Both camel-case and spaced spellings are listed because keys
        /// are matched case-sensitively; a name not found here falls back to a lookup by parameter
        /// name on the element.
        /// </summary>
        internal static Dictionary<string, BuiltInParameter> BIPNames = new Dictionary<string, BuiltInParameter>()
        {
            { "SheetNumber", BuiltInParameter.SHEET_NUMBER },
            { "Sheet Number", BuiltInParameter.SHEET_NUMBER },

            { "SheetName", BuiltInParameter.SHEET_NAME},
            { "Sheet Name", BuiltInParameter.SHEET_NAME},
            { "AppearsInSheetList", BuiltInParameter.SHEET_APPEARS_IN_SHEET_LIST},
            { "ApprovedBy", BuiltInParameter.SHEET_APPROVED_BY },
            { "CheckedBy", BuiltInParameter.SHEET_CHECKED_BY },
            { "DrawnBy", BuiltInParameter.SHEET_DRAWN_BY },
            { "CurrentRevision", BuiltInParameter.SHEET_CURRENT_REVISION },
            { "CurrentRevisionDate", BuiltInParameter.SHEET_CURRENT_REVISION_DATE },
            { "CurrentRevisionDescription", BuiltInParameter.SHEET_CURRENT_REVISION_DESCRIPTION },
            { "CurrentRevisionIssued", BuiltInParameter.SHEET_CURRENT_REVISION_ISSUED },
            { "CurrentRevisionIssuedBy", BuiltInParameter.SHEET_CURRENT_REVISION_ISSUED_BY },
            { "CurrentRevisionIssuedTo", BuiltInParameter.SHEET_CURRENT_REVISION_ISSUED_TO },
            { "SheetIssueDate", BuiltInParameter.SHEET_ISSUE_DATE },
            { "ProjectIssueDate", BuiltInParameter.PROJECT_ISSUE_DATE },
            { "ProjectStatus", BuiltInParameter.PROJECT_STATUS },
            { "ClientName", BuiltInParameter.CLIENT_NAME },
            { "ProjectAddress", BuiltInParameter.PROJECT_ADDRESS },
            { "ProjectName", BuiltInParameter.PROJECT_NAME },
            { "ProjectNumber", BuiltInParameter.PROJECT_NUMBER },
            { "TitleOnSheet", BuiltInParameter.VIEW_DESCRIPTION },
            { "Title On Sheet", BuiltInParameter.VIEW_DESCRIPTION },

            { "SheetCollection", BuiltInParameter.SHEET_COLLECTION },
            { "Sheet Collection", BuiltInParameter.SHEET_COLLECTION },
        };
        #endregion

        #region public static methods
        /// <summary>
        /// Sheets are described as "number: name", for example "A101: Level 1 Plan"; any other view
        /// uses the ViewName extension with the document.
        /// </summary>
        internal static string GetViewDescription(View v, Document doc)
        {
            if (v is ViewSheet)
            {
                var vs = v as ViewSheet;
                return (vs.SheetNumber + ": " + vs.Name);
            }

            return v.ViewName(doc);
        }

        /// <summary>
        /// Public entry to matchesName: true when the name equals an option ignoring case or fits
        /// an option containing "*"; false for an empty name or an empty option list.
        /// </summary>
        public static bool MatchesName(string name, IList<string> matchOptions)
        {
            return matchesName(name, matchOptions);
        }

        /// <summary>
        /// Revit's ViewDirection points back toward the viewer, so it is negated to get the
        /// direction the view looks in, then compared with each named axis. A floor plan, whose
        /// ViewDirection is +Z, becomes -Z and is named "Down"; on an exact tie the first entry
        /// enumerated wins because the comparison is strict.
        /// </summary>
        public static string GetViewDirectionName(View v)
        {
            XYZ vv = v.ViewDirection.Negate();
            // The start value is larger than any angle AngleTo can return (at most pi), so the
            // first entry always replaces it and "Unknown" is only returned when the dictionary is
            // empty.
            double minAng = 999999d;
            string foundName = "Unknown";
            foreach (var kvp in _VectorNames)
            {
                double angleDiff = Math.Abs(vv.AngleTo(kvp.Value));
                if (angleDiff < minAng)
                {
                    minAng = angleDiff;
                    foundName = kvp.Key;
                }
            }
            return foundName;
        }

        /// <summary>
        /// Finds the room containing a representative point of the view, in the view's own phase.
        /// Returns null when the view has no phase parameter or the phase element cannot be
        /// resolved; otherwise returns whatever GetRoomAtPoint gives for that point and phase.
        /// </summary>
        internal static Room GetViewRoom(View v)
        {
            XYZ origin = null;
            Phase ph = null;
            Parameter parm = v.get_Parameter(BuiltInParameter.VIEW_PHASE);
            if (parm == null) return null;

            ph = v.Document.GetElement(parm.AsElementId()) as Phase;
            if (ph == null) return null;

            if (v is View3D)
            {
                View3D v3d = v as View3D;
                if (v3d.IsSectionBoxActive)
                {
                    // Section box corners are in the box's own coordinates, so the midpoint is
                    // computed first and then mapped through bbox.Transform into model space.
                    // Example: Min (0,0,0) and Max (10,20,6) give a local centre of (5,10,3)
                    // before the transform.
                    BoundingBoxXYZ bbox = v3d.GetSectionBox();
                    origin = new XYZ((bbox.Max.X + bbox.Min.X) / 2,
                            (bbox.Max.Y + bbox.Min.Y) / 2,
                            (bbox.Max.Z + bbox.Min.Z) / 2);
                    origin = bbox.Transform.OfPoint(origin);
                }
                else
                {
                    // Without an active section box, the eye position of the saved orientation is
                    // the probe point; it can lie outside every room.
                    origin = v3d.GetSavedOrientation().EyePosition;
                }
            }
            else
            {
                // Plans, sections and other non-3D views use View.Origin as the probe point.
                origin = v.Origin;
            }

            return v.Document.GetRoomAtPoint(origin, ph);
        }

        /// <summary>
        /// Returns the id of the first ViewFamilyType in the stored document whose ViewFamily
        /// equals vf, or null when none matches. When several types share the family, collector
        /// order decides which one wins.
        /// </summary>
        public ElementId LookupViewFamilyTemplate(ViewFamily vf)
        {
            FilteredElementCollector collector = new FilteredElementCollector(_doc);
            collector.OfClass(typeof(ViewFamilyType));
            var types = collector.Cast<ViewFamilyType>().ToList();
            if (types == null || types.Count == 0) return null;
            foreach (ViewFamilyType vft in types)
            {
                if (vft.ViewFamily == vf)
                {
                    return vft.Id;
                }
            }
            return null;
        }

        /// <summary>
        /// Static twin of the instance lookup for callers without a RevitUtils object; StripViews
        /// uses it to find a 3D type for the replacement isometric view.
        /// </summary>
        public static ElementId LookupViewFamilyTemplate(Document doc, ViewFamily vf)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(ViewFamilyType));
            var types = collector.Cast<ViewFamilyType>().ToList();
            if (types == null || types.Count == 0) return null;
            foreach (ViewFamilyType vft in types)
            {
                if (vft.ViewFamily == vf)
                {
                    return vft.Id;
                }
            }
            return null;
        }

        /// <summary>
        /// The arguments are phase then level, but the key is built level first to match
        /// retrieveViews. Returns null when no floor plan exists for the pair. Example: level id
        /// 311 and phase id 86 give the key "311_86". If the model has no qualifying floor plans,
        /// the cache stays empty and the collector runs again on every call.
        /// </summary>
        public List<View> GetViewByInfo(ElementId phase, ElementId level)
        {
            if (_viewData.Count == 0)
                retrieveViews();

            string key = level + "_" + phase;
            if (!_viewData.ContainsKey(key))
                return null;
            return _viewData[key];
        }

        /// <summary>
        /// Evaluates a comma-separated list of Name=Value clauses against element e, and every
        /// clause must hold. An empty expression passes everything. Example: "Mark=A1,
        /// Comments=Yes" requires both parameters to exist and match; a missing parameter fails the
        /// element after a journal note.
        /// </summary>
        public static bool CheckElementParameterFilterString(Element e, string expression)
        {
            if (string.IsNullOrEmpty(expression))
                return true;

            // Empty entries from doubled or trailing commas are dropped, so "Mark=A1,," is read as
            // one clause; a value therefore cannot contain a comma.
            string[] parts = expression.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in parts)
            {
                // Exactly one "=" is required. "Mark" or "a=b=c" throw ArgumentException rather
                // than being skipped, which aborts the whole check.
                string[] keyValue = s.Split(new char[] { '=' });
                if (keyValue.Length != 2)
                    throw new ArgumentException("Did not understand the element parameter expression: " + s);

                // Only the first parameter returned for the name is tested when several share it;
                // names and values are trimmed first.
                IList<Parameter> parms = e.GetParameters(keyValue[0].Trim());
                string val = keyValue[1].Trim();
                if (parms != null && parms.Count > 0)
                {
                    Parameter p = parms[0];
                    switch (p.StorageType)
                    {
                        // Text parameters compare with the clause value ignoring case.
                        case (StorageType.String):
                            if (string.Equals(val, p.AsString(), StringComparison.OrdinalIgnoreCase))
                                continue;
                            return false;
                        // ElementId parameters compare against the display string, so "Level=Level
                        // 1" matches by the referenced element's shown name, not its numeric id.
                        case (StorageType.ElementId):
                            if (string.Equals(val, p.AsValueString(), StringComparison.OrdinalIgnoreCase))
                                continue;
                            return false;
                        // A numeric value is compared exactly with the stored integer. A
                        // non-numeric value is read as a yes/no word: a stored 1 fails on "No" or
                        // "False", a stored 0 fails on "Yes" or "True", and any other word or
                        // stored integer passes.
                        case (StorageType.Integer):
                            int intVal = -1;
                            if (int.TryParse(val, out intVal))
                            {
                                if (p.AsInteger() == intVal)
                                    continue;
                                return false;
                            }
                            else
                            {
                                intVal = p.AsInteger();
                                if (intVal == 1)
                                {
                                    if (val.ToUpper() == "NO" ||
                                        val.ToUpper() == "FALSE")
                                        return false;
                                }
                                else if (intVal == 0)
                                {
                                    if (val.ToUpper() == "YES" ||
                                        val.ToUpper() == "TRUE")
                                        return false;
                                }
                            }
                            continue;
                        // Double and other storage types are not compared, so clauses naming them
                        // always pass.
                        default:
                            continue;
                    }
                }
                else
                {
                    // A clause naming a parameter the element lacks is noted in the Revit journal
                    // and fails the whole check.
                    e.Document.Application.WriteJournalComment($"=> Note: The element {e.GetType().Name} {e.Id} {e.Name} does not have parameter {keyValue[0]}", false);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Repeatedly asks Revit for unused elements and deletes each set through
        /// deleteItemCollection, so elements that become unused only after a deletion are caught by
        /// a later pass. Returns the number of ids submitted in successful batches.
        /// </summary>
        public static int PurgeUnused(Document doc, Action<string> log)
        {
            bool purgeAll = false;
            int purgedTotal = 0;
            int lastPurgeCount = -1;

            // Loop trace: 120 unused ids are deleted, so lastPurgeCount is 120; the next query
            // finds 15 and deletes them; the next finds 0 and the loop breaks, returning 135. The
            // loop also stops when a query returns exactly as many ids as the last batch.
            while (true)
            {
                try
                {
                    ISet<ElementId> unusedSet = doc.GetUnusedElements(new HashSet<ElementId>());
                    if (unusedSet.Count != lastPurgeCount && unusedSet.Count > 0)
                    {
                        // purgeAll is set after a failed batch or a failed query; once it is set,
                        // any later non-empty query ends the loop instead of deleting again.
                        if (purgeAll)
                            break;

                        // deleteItemCollection runs its own transaction for each batch and returns
                        // -1 when the deletion throws.
                        lastPurgeCount = deleteItemCollection(new PurgeDetails(doc, unusedSet, "All Unused Elements", log));
                        
                        // After a failed batch, lastPurgeCount becomes 0 and purgeAll is set, so
                        // the next pass only checks the unused set once more before stopping.
                        if (lastPurgeCount == -1)
                        {
                            lastPurgeCount = 0;
                            purgeAll = true;
                            continue;
                        }
                        else
                        {
                            // The total adds the sizes of the submitted sets, not the counts
                            // Delete reports for dependents.
                            purgedTotal += lastPurgeCount;
                            continue;
                        }
                    }

                    break;
                }
                catch (Exception ex)
                {
                    // Only an exception raised before anything was purged, and before purgeAll is
                    // set, leads to another pass; any later exception stops the loop and returns
                    // the total so far.
                    if(purgedTotal == 0 && !purgeAll)
                    {
                        log($"Revit delete threw exception : {ex.Message}. Will try to delete each category separately.");
                        purgeAll = true;
                        continue;
                    }

                    break;
                }
            }

            return purgedTotal;
        }

        /// <summary>
        /// Logs every extensible storage schema in memory, then erases the selected ones, with all
        /// their entities, inside one transaction. Entries in toErase are GUID strings, and the
        /// literal "[ALL]" selects every schema that is valid and writable. Returns the number of
        /// erase calls made.
        /// </summary>
        public static int EraseSchemas(Document doc, IList<string> toErase, Action<string> log)
        {
            int erased = 0;
            // List Contains compares strings exactly, so "[all]" does not select every schema.
            bool allSchemas = toErase.Contains("[ALL]");

            // get them all
            IList<Schema> allSchs = Schema.ListSchemas();
            // The listing only feeds the log; the same list is walked again inside the
            // transaction.
            log($"NOTE: {allSchs.Count} Existing schemas IN MEMORY:");

            foreach (Schema schem in allSchs)
            {
                if (schem != null)
                {
                    log($"  Schema: {schem.GUID} - {schem.SchemaName} - {schem.VendorId}");
                }
                else 
                {
                    log("Null schema skipped");
                }
            }

            // A single transaction wraps every erasure, so one exception rolls back all schemas
            // erased so far.
            using (Transaction t = new Transaction(doc, "AuditAndCompact"))
            {
                t.Start();
                try
                {
                    foreach (Schema schem in allSchs)
                    {
                        // Schemas that are invalid or not writable by the running code are skipped
                        // and logged with the same "Null schema skipped" text.
                        if (schem != null && schem.IsValidObject && schem.WriteAccessGranted())
                        {
                            foreach (string s in toErase)
                            {
                                if (!string.IsNullOrEmpty(s))
                                {
                                    // find it!
                                    Guid g;
                                    Guid.TryParse(s, out g);

                                    // Each schema is tested against every entry in toErase, and an
                                    // entry that does not select this schema writes the GUID-form
                                    // message for it.
                                    if (allSchemas || g.Equals(schem.GUID))
                                    {
                                        log($"Attempting to delete schema: {schem.GUID} - {schem.SchemaName} - {schem.VendorId}");
                                        doc.EraseSchemaAndAllEntities(schem);
                                        log("=> Attempt appears successful?");
                                        erased++;
                                    }
                                    else
                                    {
                                        log("Schema to delete: " + s + " is not in the expected GUID form?");
                                    }
                                }
                            }
                        }
                        else
                            log("Null schema skipped");
                    }

                    // Committed only when no erase threw.
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Rolls back every erase made in this transaction; the message and stack trace
                    // go to the caller's log.
                    log("Encountered an error, rolling back schema deletion. Error: " + ex.Message + ", Stack: " + ex.StackTrace);
                    t.RollBack();
                }
            }

            return erased;
        }

        /// <summary>
        /// Maps common view types to display labels such as "Reflected Ceiling Plan". Other types
        /// fall back to the enum name, for example "Schedule", after a note to the log when one is
        /// given.
        /// </summary>
        internal static string getViewTypeName(View v, Action<string> log)
        {
            switch (v.ViewType)
            {
                case (ViewType.AreaPlan):
                    return "Area Plan";
                case (ViewType.CeilingPlan):
                    return "Reflected Ceiling Plan";
                case (ViewType.Detail):
                    return "Detail View";
                case (ViewType.DraftingView):
                    return "Drafting View";
                case (ViewType.DrawingSheet):
                    return "Sheet";
                case (ViewType.Elevation):
                    return "Elevation";
                case (ViewType.FloorPlan):
                    return "Floor Plan";
                case (ViewType.Legend):
                    return "Legend";
                case (ViewType.Section):
                    return "Section";
                case (ViewType.ThreeD):
                    return "3D View";
                default:
                    if (log != null) log("NOTE: Not sure on proper name for view type: " + v.ViewType.ToString() + " using itself.");
                    return v.ViewType.ToString();
            }
        }

        /// <summary>
        /// Builds a new ViewSet holding the same View objects, so later membership changes to the
        /// copy do not affect vs.
        /// </summary>
        public static ViewSet GetViewSetCopy(Document doc, ViewSet vs)
        {
            ViewSet copy = new ViewSet();
            foreach (View v in vs)
            {
                Element e = doc.GetElement(v.Id);
                copy.Insert(v);
            }
            return copy;
        }

        /// <summary>
        /// Expands a file-name template for one view, in this order: document keywords, view name
        /// and type, sheet number and revision, dates, remaining bracketed parameter names from the
        /// view or ProjectInfo, [CLARITYPROJECT...] task settings, and finally illegal file-name
        /// characters. Throws when view is null.
        /// </summary>
        public static string ParseViewFileName(string template, View view, Document doc, string originalDocTitle, Telsavia.PluginAPI.Task t = null)
        {
            if (view == null)
                throw new NullReferenceException("ParseViewFileName has a null view parameter.");

            string name = template;

            // IMPORTANT: We can't just clean up the title as a whole, it needs to only be cleaned after parameter expansion!
            if (originalDocTitle == null) originalDocTitle = "";
            // The document title with the ".rvt" keyword taken out is the default value for
            // [document]; a null title becomes empty first, so the replacement always has a string
            // to work on.
            string cleanPath = TextReplace.ReplaceKeyword(originalDocTitle, @".rvt", "");

            // set the documentWithView keyword value
            // - this is pre-build by default as {document}-{viewtype}-{view name}
            string viewDocName = cleanPath + "-" + view.ViewType.ToString() + "-" + view.ViewName(doc);

            // if they just ask for [DOCUMENT] or [DOCUMENT]-{text} set the document keyword value
            if (template.ToUpper().Trim() == "[DOCUMENT]")
            {
                // When the whole template is [DOCUMENT], or the text before its first dot is (as
                // in "[document].pdf"), [document] takes the long form instead: the cleaned title,
                // then "-", the ViewType enum name such as "FloorPlan", "-" and the view name.
                cleanPath = viewDocName;
            }
            else if (template.Contains(".") && template.Substring(0, template.IndexOf(".")).ToUpper() == "[DOCUMENT]")
            {
                cleanPath = viewDocName;
            }

            // handle special keyword cases [document] and [date]
            name = TextReplace.ReplaceKeyword(name, "[document]", cleanPath);
            // [documentWithView] always gets the long form, whatever the template's shape.
            name = TextReplace.ReplaceKeyword(name, "[documentWithView]", viewDocName);

            // add view name and type special replacements
            // name is specific to sheets, view name to views generally
            name = TextReplace.ReplaceKeyword(name, "[name]", view.ViewName(doc));
            // Three spellings all resolve to the view name. [name] is replaced before the sheet
            // keys, so sheets and other views share it.
            name = TextReplace.ReplaceKeyword(name, "[viewname]", view.ViewName(doc));
            name = TextReplace.ReplaceKeyword(name, "[view name]", view.ViewName(doc));
            name = TextReplace.ReplaceKeyword(name, "[viewtype]", view.ViewType.ToString());

            // [number] and [rev] are only filled for sheets; on other views they stay bracketed
            // and go through the generic parameter search below.
            if (view is ViewSheet)
            {
                ViewSheet vs = view as ViewSheet;
                name = TextReplace.ReplaceKeyword(name, "[number]", vs.SheetNumber);

                // The revision parameter is read only when the template asks for [rev]; a sheet
                // without that parameter leaves the token in place.
                if (TaskUtilities.ContainsKeyword(name, "[rev]"))
                {
                    var revParm = vs.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION);
                    if (revParm != null)
                    {
                        name = TextReplace.ReplaceKeyword(name, "[rev]", revParm.AsString());
                    }
                }
            }

            // Other common replacements
            name = TextReplace.ReplaceKeyword(name, "[date]", System.DateTime.Now.ToString("yyyy-MM-dd"));
            name = TextReplace.ReplaceKeyword(name, "[fulldate]", System.DateTime.Now.ToString("yyyy-MM-dd-HH-mm"));

            // Runs after the fixed [date] and [fulldate] replacements, and its messages are
            // written to the Revit journal.
            name = TextReplace.ReplaceCustomDate(name, m => doc.Application.WriteJournalComment(m, false));  // So you can set other date formats like this: [MM-dd-yyyy]

            // now, let's look for other parameters - perhaps [ProjectName], [SheetName], or something else
            Regex cleanPattern = new Regex(@"\[([^\]\[]*?)\]");
            // The pattern captures text between the innermost square brackets, with no nested
            // brackets, so "[ProjectName]" yields "ProjectName" and "[[x]]" yields only "x".
            // Matches are collected once, before any replacement in the loop.
            MatchCollection keys = cleanPattern.Matches(name);
            // Each token is looked up on the view unless it names a project parameter.
            foreach (Match m in keys)
            {
                var parmName = m.Groups[1].Value.Trim();
                var parm = ((Parameter)null);
                var el = ((Element)view);

                // A "PROJECT:" prefix (8 characters, checked ignoring case) moves the lookup to
                // the project information element, so "[Project:Client Name]" reads "Client Name"
                // from ProjectInfo.
                if (parmName.ToUpper().StartsWith("PROJECT:"))
                {
                    parmName = parmName.Substring(8);
                    el = getProjectInfo(view.Document);
                }

                // getProjectInfo can return null; the token is then left as it is, with no journal
                // note.
                if (el != null)
                {
                    // Lookup order is BIPNames (case-sensitive key), then parameters with exactly
                    // this name, then a case-insensitive scan of all ordered parameters, so a
                    // token that differs from a parameter name only in case still resolves.
                    if (BIPNames.ContainsKey(parmName))
                        parm = el.get_Parameter(BIPNames[parmName]);
                    else
                        parm = el.GetParameters(parmName).FirstOrDefault();

                    if (parm == null)
                    {
                        el.Document.Application.WriteJournalComment($"Not initially finding parameter {parmName} - one last look...", false);
                        // one last try
                        parm = el.GetOrderedParameters().FirstOrDefault(d => d.Definition.Name.ToUpper() == parmName.ToUpper());
                    }


                    if (parm != null)
                    {
                        // string.Replace substitutes every occurrence of the full bracketed token,
                        // so a token repeated in the template is filled everywhere at once.
                        name = name.Replace(m.Groups[0].Value, GetParameterAsString(el, parm));
                    }
                    else
                        el.Document.Application.WriteJournalComment($"NOTE: Could not find parameter: {parmName} on element: {el.GetType().Name}: {el.Name}", false);
                }
            }

            // Task parameters are available only when a task is passed.
            List<Telsavia.PluginAPI.TaskParameter> parms = (t != null ? t.TaskParameters : null);
            if (name.ToUpper().Contains("[CLARITYPROJECT") && parms != null)
            {
                // ToDictionary throws if two task parameters share a name; ParseFileName instead
                // lets the later value win.
                var settings = parms.Select(p => new { Name = p.Name, Value = p.Value }).ToDictionary(d => d.Name, d => d.Value);
                name = TextReplace.ReplaceClarityProjectSetting(name, settings, msg => t.AddToLog(msg, false));
            }

            // clean out illegal characters for file systems
            name = TaskUtilities.CleanFileName(name);

            // A "[" left after cleaning points to unresolved tokens; the journal note is written
            // only for non-sheet views, where sheet keywords such as [number] stay unreplaced.
            if(name.Contains("[") && !(view is ViewSheet))
            {
                view.Document.Application.WriteJournalComment($"NOTE: View element is not a ViewSheet. It is: {view.GetType().Name}", false);
            }

            return name;
        }

        /// <summary>
        /// Returns every ProjectInfo parameter as definition name to text from
        /// GetParameterAsString; a null document gives an empty dictionary. Parameters sharing a
        /// definition name overwrite each other, so the last one wins. Any exception, including a
        /// null ProjectInformation, is written to the journal, and the entries collected so far are
        /// returned.
        /// </summary>
        public static Dictionary<string, string> GetProjectParameters(Document doc)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();

            try
            {
                if (doc == null)
                    return d;

                ProjectInfo info = doc.ProjectInformation;

                foreach (Parameter p in info.GetOrderedParameters())
                {
                    d[p.Definition.Name] = GetParameterAsString(info, p);
                }
            }
            catch (Exception ex)
            {
                doc.Application.WriteJournalComment("ERROR: Unable to retrieve ProjectInfo for Document? " + ex.GetType().Name + ": " + ex.Message, false);
            }

            return d;
        }

        /// <summary>
        /// Expands an output name without a view: [document] becomes the title with its extension
        /// removed by Path.ChangeExtension, so "Tower.rvt" becomes "Tower", then dates,
        /// [PROJECT:name] tokens and [CLARITYPROJECT...] task settings. doc may be null, and then
        /// only the document, date and task keywords are handled.
        /// </summary>
        public static string ParseFileName(string name, Document doc, string originalTitle, bool cleanUpCharacters = true, Telsavia.PluginAPI.Task t = null)
        {
            // Logger that discards messages, used for ReplaceCustomDate when there is no document
            // journal to write to.
            Action<string> noLog = m => { };
            string str = name;

            // handle special keyword cases [document] 
            if(originalTitle != null)
                str = TextReplace.ReplaceKeyword(str, "[document]", Path.ChangeExtension(originalTitle, null));

            // handle special keyword cases and [date]
            str = TextReplace.ReplaceKeyword(str, "[date]", System.DateTime.Now.ToString("yyyy-MM-dd"));
            // [date] gives, for example, "2024-03-05" and [fulldate] adds hours and minutes as
            // "-14-07", using local time.
            str = TextReplace.ReplaceKeyword(str, "[fulldate]", System.DateTime.Now.ToString("yyyy-MM-dd-HH-mm"));
            str = TextReplace.ReplaceCustomDate(str, (doc != null ? m => doc.Application.WriteJournalComment(m, false) : noLog));  // So you can set other date formats like this: [MM-dd-yyyy]

            if (doc != null)
            {
                // the file naming convention supports [PROJECT:] with a parameter name, and it is based on ProjectInfo
                Regex cleanPattern = new Regex(@"\[([^\]\[]*?)\]");
                // Uses the same innermost-bracket pattern as ParseViewFileName, but here only
                // tokens starting with "PROJECT:" (any case) are resolved; others are left for the
                // task settings or stay as they are.
                MatchCollection keys = cleanPattern.Matches(str);

                Element el = null;
                // ProjectInfo is fetched only when at least one bracketed token exists.
                if(keys != null && keys.Count > 0)
                {
                    el = getProjectInfo(doc);
                }

                if (el != null)
                {
                    foreach (Match m in keys)
                    {
                        var parmName = m.Groups[1].Value;
                        var parm = ((Parameter)null);
                        // Unlike ParseViewFileName, the captured name is not trimmed and BIPNames
                        // is not consulted, so the text after the prefix must match a parameter
                        // name exactly, spaces included.
                        if (parmName.ToUpper().StartsWith("PROJECT:"))
                        {
                            parmName = parmName.Substring(8);
                            parm = el.GetParameters(parmName).FirstOrDefault();
                            if (parm != null)
                            {
                                str = str.Replace(m.Groups[0].Value, GetParameterAsString(el, parm));
                            }
                            else
                                doc.Application.WriteJournalComment("Project parameter : " + parmName + " was not found in the parameters list for the target.", false);
                        }
                    }
                }
            }

            // Settings are built with the indexer, so a repeated task parameter name keeps its
            // last value.
            if (str.ToUpper().Contains("[CLARITYPROJECT") && t != null)
            {
                Dictionary<string, string> settings = new Dictionary<string, string>();
                List<Telsavia.PluginAPI.TaskParameter> parms = t.TaskParameters;
                foreach (var p in parms)
                    settings[p.Name] = p.Value;

                str = TextReplace.ReplaceClarityProjectSetting(str, settings, msg => t.AddToLog(msg, false));
            }

            // clean out illegals
            if(cleanUpCharacters)
                str = TaskUtilities.CleanFileName(str);

            return str;
        }

        /// <summary>
        /// Converts a parameter to text. Strings are returned as stored; other types use Revit's
        /// formatted value string when it has one, and fall back to a raw value by storage type
        /// otherwise. Example: a length shown as 10' - 0" returns that text, while a double with no
        /// formatted string falls back to AsDouble in internal units.
        /// </summary>
        public static string GetParameterAsString(Element e, Parameter p)
        {
            if (p.StorageType == StorageType.String)
                return p.AsString();

            string val = p.AsValueString();
            if (!string.IsNullOrEmpty(val))
                return val;

            switch (p.StorageType)
            {
                case (StorageType.Double):
                    return p.AsDouble().ToString();
                case (StorageType.Integer):
                    return p.AsInteger().ToString();
                case (StorageType.ElementId):
                    ElementId eid = p.AsElementId();
                    // An unset reference yields "(none)", a reference to an element that no longer
                    // resolves yields "(error)", and otherwise the referenced element's name is
                    // returned.
                    if (eid == ElementId.InvalidElementId)
                    {
                        return "(none)";
                    }
                    else
                    {
                        Element child = e.Document.GetElement(eid);
                        if (child == null)
                            return "(error)";
                        else
                            return child.Name;
                    }
                // StorageType.None and any other storage type produce "(unknown)".
                default:
                    return "(unknown)";
            }
        }

        /// <summary>
        /// Reports Revit links whose files cannot be found, checking both external file references
        /// and external resource references. Only Revit links with status NotFound are returned;
        /// other resource elements only get journal notes.
        /// </summary>
        public static IList<MissingModel> GetMissingModels(Autodesk.Revit.DB.Document doc)
        {
            List<MissingModel> missing = new List<MissingModel>();

            // Traditional linked files:
            var fileIDs = ExternalFileUtils.GetAllExternalFileReferences(doc);

            // new Revit 2019 IFC and other linked file types:
            var resIDs = ExternalResourceUtils.GetAllExternalResourceReferences(doc);

            // Returns an empty list when neither source reports any reference.
            if ((fileIDs == null || fileIDs.Count == 0) && (resIDs == null || resIDs.Count == 0))
                return missing;

            foreach (ElementId id in fileIDs)
            {
                ExternalFileReference er = ExternalFileUtils.GetExternalFileReference(doc, id);
                // Only Revit links are checked in this pass; CAD and other file reference types
                // are ignored.
                if (er.ExternalFileReferenceType == ExternalFileReferenceType.RevitLink)
                {
                    if (er.GetLinkedFileStatus() == LinkedFileStatus.NotFound)
                    {
                        missing.Add(new MissingModel()
                        {
                            Name = ModelPathUtils.ConvertModelPathToUserVisiblePath(er.GetPath()),
                            PathType = er.PathType.ToString()
                        });
                    }
                }
            }

            foreach (ElementId id in resIDs)
            {
                Element e = doc.GetElement(id);

                // Ids already handled as external file references are skipped, so one link is not
                // reported twice.
                if (fileIDs.Contains(id))
                    continue;// skip, we did (or tried) the above

                // otherwise, handle this new style of resource element?
                if (e is RevitLinkType)
                {
                    // means all RevitLink Types
                    if ((e as RevitLinkType).GetLinkedFileStatus() == LinkedFileStatus.NotFound)
                    {
                        // GetLinkPath supplies a readable name, and the path type is fixed to
                        // "RevitLink" because no ExternalFileReference is read for these elements.
                        missing.Add(new MissingModel() { Name = GetLinkPath(e), PathType = "RevitLink" });
                    }
                }
                else
                {
                    try
                    {
                        var refList = e.GetExternalResourceReferences();

                        foreach (var reference in refList)
                        {
                            // An empty in-session path is logged with the resource version status,
                            // but it does not add the element to the result.
                            if (string.IsNullOrEmpty(reference.Value.InSessionPath))
                            {
                                doc.Application.WriteJournalComment($"=> not positive if this {e.GetType().Name} element ({e.Name}) is missing - it has an empty InSessionPath. VersionStatus: {reference.Value.GetResourceVersionStatus()}", false);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        e.Document.Application.WriteJournalComment($"Unexpected problem attempting to determine linked element name? {e.GetType().Name}:{e.Name}:{e.Id} - Exception: {ex.Message}", false);
                    }
                }
            }

            return missing;
        }

        /// <summary>
        /// Returns the first non-empty in-session path, else the first non-empty short display
        /// name, across the element's external resource references. Returns the element name when
        /// none gives one or when reading the references throws.
        /// </summary>
        public static string GetLinkPath(Element e)
        {
            try
            {
                var refList = e.GetExternalResourceReferences();
                foreach (var reference in refList)
                {
                    string path = reference.Value.InSessionPath;
                    if (string.IsNullOrEmpty(path))
                    {
                        try
                        {
                            // Errors from the display-name call are swallowed, so the loop can try
                            // the next reference.
                            path = reference.Value.GetResourceShortDisplayName();
                        }
                        catch { }
                    }

                    if (!string.IsNullOrEmpty(path))
                        return path;
                }

                return e.Name;
            }
            catch(Exception ex)
            {
                e.Document.Application.WriteJournalComment($"Unexpected problem attempting to determine linked element name? {e.GetType().Name}:{e.Name}:{e.Id} - Exception: {ex.GetType().Name}:{ex.Message}", true);
                return e.Name;
            }
        }

        /// <summary>
        /// Returns the first revision whose revision number equals number ignoring case, or null.
        /// Numbers are compared as text, so "2" and "02" differ.
        /// </summary>
        public static Revision GetRevisionByNumber(Document doc, string number)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            var revsc = collector.OfCategory(BuiltInCategory.OST_Revisions).ToList();
            foreach (Element rev in revsc.ToList())
            {
                Parameter p = rev.get_Parameter(BuiltInParameter.PROJECT_REVISION_REVISION_NUM);
                if(p != null && p.AsString().ToUpper() == number.ToUpper())
                    return rev as Autodesk.Revit.DB.Revision;
            }
            return null;
        }

        /// <summary>
        /// Gets the latest Revision Element in the Model. Note the numbering is not controlled,
        /// it just anticipates numbers go up, so it tries to find the highest numbered Revision.
        /// It  optionally allows you to search for only elements marked as IsIssued, and ignore 
        /// Revisions that are not issued. 
        /// 
        /// If issuedOnly = false and there is no numbered revision at all, it will return
        /// the Revision with the highest Id in the model
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="issuedOnly"></param>
        /// <returns></returns>
        public static Revision GetLatestRevision(Document doc, bool issuedOnly)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            var revs = collector.OfCategory(BuiltInCategory.OST_Revisions).ToList();
            // A model with no revisions returns null before any ranking.
            if (revs.Count() == 0)
                return null;

            int highest = -1;
            Revision revision = null;

            foreach (Element rev in revs)
            {
                if (issuedOnly && !(rev as Autodesk.Revit.DB.Revision).Issued)
                    continue;

                // The sequence number ranks revisions, not the revision number text. Example: with
                // sequences 1, 2 and 3 where 3 is not issued, issuedOnly true returns sequence 2
                // and false returns 3.
                Parameter p = rev.get_Parameter(BuiltInParameter.PROJECT_REVISION_SEQUENCE_NUM);
                if (p != null)
                {
                    int num = p.AsInteger();
                    if (num > highest)
                    {
                        highest = num;
                        revision = rev as Autodesk.Revit.DB.Revision;
                    }
                }
            }

            // if we didn't find one higher than -1, fall back to the revision with the highest Id.
            if (highest == -1)
            {
                if (issuedOnly)
                    return null;
                else // All option
                {
                    doc.Application.WriteJournalComment("Weird issue looking up latest Revision. Taking the one with the highest Id", false);

                    // OrderByDescending uses ElementId's comparison, so the revision with the
                    // largest id is returned.
                    return revs.OrderByDescending(r => r.Id).First() as Autodesk.Revit.DB.Revision;
                }
            }

            return revision;
        }

        /// <summary>
        /// Returns the views tied to one revision: sheets carrying its clouds or listing it as an
        /// additional revision, plus cloud views that sit on no sheet unless sheetsOnly is set. Ids
        /// that are not views are dropped. The helper only checks membership in the list it
        /// receives, so the revision does not need to be issued.
        /// </summary>
        public static IList<View> GetViewsByRevision(Element revision, bool sheetsOnly)
        {
            var ids = getRevisionRelatedViews(revision.Document, new List<Element>() { revision }, sheetsOnly);
            var views = new List<View>();
            foreach(var id in ids)
            {
                var e = revision.Document.GetElement(id);
                if (e is View)
                    views.Add(e as View);
            }
            return views;
        }

        /// <summary>
        /// Deletes Revit links and external resource elements, opening a transaction only when the
        /// caller has none open. Each deletion is tried on its own, so one failure is logged and
        /// the loop moves on. Returns the number of references found, not the number deleted, and 0
        /// when there are none.
        /// </summary>
        public static int DeleteLinks(Document doc)
        {
            // Traditional linked files:
            var fileIDs = ExternalFileUtils.GetAllExternalFileReferences(doc);

            // new Revit 2019 IFC and other linked file types:
            var resIDs = ExternalResourceUtils.GetAllExternalResourceReferences(doc);

            // Exits before any transaction is opened.
            if ((fileIDs == null || fileIDs.Count == 0) && (resIDs == null || resIDs.Count == 0))
                return 0;

            // the affectedElementIds is the count of elements that are affected
            // (directly or indirectly) by deleting the links
            int affectedElementIds = 0;
            Transaction t = null;
            try
            {
                // IsModifiable is true inside an open transaction, so callers already in one keep
                // control of commit and rollback.
                if (!doc.IsModifiable)
                {
                    t = new Autodesk.Revit.DB.Transaction(doc, "Delete Links");
                    t.Start();
                }

                int linkDeletedCount = 0;
                var alreadyDeleted = new List<ElementId>();
                foreach (ElementId id in fileIDs)
                {
                    ExternalFileReference er = ExternalFileUtils.GetExternalFileReference(doc, id);
                    // Region links and CAD links are left in place; every other file reference
                    // type is deleted here.
                    if (er.ExternalFileReferenceType != ExternalFileReferenceType.RevitRegionLink && er.ExternalFileReferenceType != ExternalFileReferenceType.CADLink)
                    {
                        Element e = doc.GetElement(id);
                        if (e == null)
                        {
                            doc.Application.WriteJournalComment($"The element (id:{id}) no longer exists. Skipping.", false);
                        }
                        else if(!e.IsValidObject)
                        {
                            doc.Application.WriteJournalComment($"The element {e.Name} (id:{id}) is not a valid element. Skipping?", false);
                        }
                        else if (!DocumentValidation.CanDeleteElement(doc, id))
                        {
                            doc.Application.WriteJournalComment($"The element {e.Name} (id:{id}) is not allowed to be deleted! Skipping!", false);
                        }
                        else
                        {

                            doc.Application.WriteJournalComment("Deleting Link Element: " + er.ExternalFileReferenceType.ToString() + ": " + e.Name, false);

                            try
                            {
                                // Delete returns every element removed with the link, dependents
                                // included, and affectedElementIds sums these.
                                var deleted = doc.Delete(id);
                                affectedElementIds += deleted.Count;
                                linkDeletedCount++;
                                // Remembered so the resource pass does not try the same id again.
                                alreadyDeleted.Add(id);
                            }
                            catch (Exception exx)
                            {
                                doc.Application.WriteJournalComment("Unable to delete link element: " + e.Name + " Error: " + exx.GetType().Name + ": " + exx.Message, false);
                            }
                        }
                    }
                }

                // linkDeletedCount is not reset, so the second summary below covers both passes
                // together.
                doc.Application.WriteJournalComment("Deleted " + linkDeletedCount.ToString() + " link(s), resulting in deleting " + affectedElementIds.ToString() + " element(s).", false);

                doc.Application.WriteJournalComment("Deleting External Resources...", false);

                // Resource pass: elements that no longer resolve, assembly code tables, keynote
                // tables and ids already deleted above are skipped without a note.
                foreach (ElementId id in resIDs)
                {
                    Element e = doc.GetElement(id);
                    // An element removed as a dependent of an earlier deletion resolves to null
                    // here.
                    if (e == null)
                        continue;
                    else if (e is AssemblyCodeTable || e is KeynoteTable)
                        continue;
                    else if (alreadyDeleted.Contains(id))  // we may have deleted it as part of deleting a parent tag?
                        continue;
                    else if (!e.IsValidObject)
                    {
                        doc.Application.WriteJournalComment($"The element {e.Name} (id:{id}) is not a valid element. Skipping?", false);
                    }
                    else if (!DocumentValidation.CanDeleteElement(doc, id))
                    {
                        doc.Application.WriteJournalComment($"The element {e.Name} (id:{id}) is not allowed to be deleted! Skipping!", false);
                    }
                    else
                    {
                        try
                        {
                            doc.Application.WriteJournalComment("Deleting Link Resource Element: " + e.Name, false);
                            try
                            {
                                var deleted = doc.Delete(id);
                                affectedElementIds += deleted.Count;
                                linkDeletedCount++;
                            }
                            catch (Exception exx)
                            {
                                doc.Application.WriteJournalComment("Unable to delete link resource: " + e.Name + " Error: " + exx.GetType().Name + ": " + exx.Message, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            doc.Application.WriteJournalComment("Error attempting to delete link resource: " + e.Name + ": " + ex.GetType().Name + ": " + ex.Message, false);
                        }
                    }
                }

                doc.Application.WriteJournalComment("Deleted " + linkDeletedCount.ToString() + " link(s), resulting in deleting " + affectedElementIds.ToString() + " element(s).", false);

                if (t != null)
                    t.Commit();
            }
            catch (Exception ex)
            {
                // Any exception escaping the per-element handlers rolls back the transaction
                // opened here, if any, and is rethrown; a caller's own transaction is left to the
                // caller.
                doc.Application.WriteJournalComment("Exception while deleting elements..." + ex.GetType().Name + ": " + ex.Message, true);
                if (t != null)
                    t.RollBack();

                throw;
            }

            return (fileIDs.Count + resIDs.Count);
        }

        /// <summary>
        /// Deletes every revision in the model after adding one blank revision, so the model still
        /// holds a revision afterwards. Opens a transaction only when none is open. Returns the
        /// number of revisions removed, or 0 on an exception.
        /// </summary>
        public static int DeleteRevisions(Document doc)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            // Ids are collected before the blank revision is created, so the new revision is not
            // in the deletion list.
            var revs = collector.OfCategory(BuiltInCategory.OST_Revisions).ToElementIds();
            if (revs.Count == 0)
                return 0;

            Transaction t = null;

            if (!doc.IsModifiable)
            { 
                t = new Autodesk.Revit.DB.Transaction(doc, "Delete Revisions");
                t.Start();
            }

            int deletedCount = 0;
            try
            {
                Revision lastRevision = Revision.Create(doc);
                // The description records the count, for example "Blank Revision: Removed 4" when
                // four revisions existed.
                lastRevision.Description = "Blank Revision: Removed " + revs.Count.ToString();
                foreach (ElementId id in revs)
                {
                    doc.Application.WriteJournalComment("Deleting Revision Id: " + id?.ToString(), false);
                    // deletedCount sums Delete's results, which include elements removed along
                    // with each revision.
                    var deleted = doc.Delete(id);
                    deletedCount += deleted.Count;
                }

                doc.Application.WriteJournalComment("Deleted " + revs.Count.ToString() + " revisions(s), resulting in deleting " + deletedCount.ToString() + " element(s).", false);
                
                if(t != null)
                    t.Commit();
            }
            catch (Exception ex)
            {
                doc.Application.WriteJournalComment("Exception while attempting to delete revision(s) " + ex.GetType().Name + ": " + ex.Message, true);
                if (t != null)
                    t.RollBack();
                // On failure the transaction opened here is rolled back; when the caller owns the
                // transaction, nothing is undone here.
                return 0;
            }


            return revs.Count;
        }

        /// <summary>
        /// Filter a list of Elements by their name. Searches for exact match, or match with wildcard if names option has *.
        /// </summary>
        /// <param name="elements"></param>
        /// <param name="names"></param>
        /// <returns></returns>
        public static IList<Element> FilterByNameWithWildcard(IList<Element> elements, IList<string> names)
        {
            // Keeps elements whose Name satisfies matchesName, in input order; a null or empty
            // names list gives an empty result.
            List<Element> filtered = new List<Element>();

            if (elements == null)
                return filtered;

            foreach (var e in elements)
            {
               if(matchesName(e.Name, names))
                {
                    filtered.Add(e);
                }
            }

            return filtered;
        }

        /// <summary>
        /// Deletes the views selected by option inside its own transaction. It keeps templates,
        /// browser and most internal views, the active view, views matched by exceptions and views
        /// tied to issued revisions. Because it always starts a transaction, it must be called
        /// while no other transaction is open. Returns the number of views deleted.
        /// </summary>
        public static int StripViews(Document doc, StripViewsOption option, IList<string> exceptions)
        {
            int deleteCount = 0;

            // None exits before any transaction or collection.
            if (option == StripViewsOption.None)
                return 0;

            Transaction t = null;
            try
            {
                t = new Transaction(doc, "Strip Views");

                t.Start();

                FilteredElementCollector collector = new FilteredElementCollector(doc);
                var views = collector.OfClass(typeof(View)).Cast<View>().ToList();

                List<ElementId> deleteList = new List<ElementId>(); // we can batch delete
                IList<ScheduleSheetInstance> siList = null;
                // Ids placed on any sheet, filled only for AllViewsNotOnSheets: placed views, any
                // view they reference through the associated legend view parameter, and schedules
                // placed as schedule sheet instances.
                var ids = new HashSet<ElementId>();
                if (option == StripViewsOption.AllViewsNotOnSheets)
                {
                    FilteredElementCollector sic = new FilteredElementCollector(doc);
                    sic.OfClass(typeof(ScheduleSheetInstance));
                    siList = sic.ToElements().Cast<ScheduleSheetInstance>().ToList();

                    FilteredElementCollector sheetsc = new FilteredElementCollector(doc);

                    var sheets = sheetsc.OfCategory(BuiltInCategory.OST_Sheets).Cast<ViewSheet>().ToList();

                    doc.Application.WriteJournalComment("Determining what views exist on what sheets...", false);
                    foreach (ViewSheet sheet in sheets)
                    {
                        var sviews = sheet.GetAllPlacedViews();
                        if (sviews != null)
                        {
                            foreach (var sviewid in sviews)
                            {
                                if (!ids.Contains(sviewid))
                                {
                                    // The check keeps each placed view from being processed twice,
                                    // so its legend parameter is read only once.
                                    ids.Add(sviewid); // don't add twice

                                    // if this is a legend, it may have a second view associated to it - 
                                    // in this case, let's also not delete that view:

                                    var parm = doc.GetElement(sviewid).get_Parameter(BuiltInParameter.VIEW_ASSOCIATED_LEGEND_VIEW_ID);
                                    if (parm != null)
                                    {
                                        var associateId = parm.AsElementId();
                                        if (associateId != ElementId.InvalidElementId)
                                            ids.Add(associateId);
                                    }
                                }
                            }
                        }
                    }

                    // Schedules are not returned by GetAllPlacedViews, so their ids come from the
                    // schedule sheet instances instead.
                    foreach (var si in siList)
                    {
                        if (!ids.Contains(si.ScheduleId))
                            ids.Add(si.ScheduleId);
                    }
                }

                // Counts views kept on purpose; when it stays 0 after a deletion, a replacement 3D
                // view is created.
                var viewsToIgnore = 0;
                foreach (View view in views)
                {
                    // Templates, rendering views, browser views and internal views other than
                    // "(Working View)" ones are never deleted, and they do not count as kept views
                    // either.
                    if (view.IsTemplate || 
                        view.ViewType == ViewType.Rendering || 
                        view.ViewType == ViewType.ProjectBrowser || 
                        view.ViewType == ViewType.SystemBrowser ||
                        (view.ViewType == ViewType.Internal && !view.Name.EndsWith(" (Working View)")))
                        continue; // can't delete templates

                    // We can't delete the view being displayed for us:
                    if (doc.ActiveView != null && view.Id == doc.ActiveView.Id)
                    {
                        // The active view cannot be deleted, so it counts as kept.
                        viewsToIgnore++;
                        continue;
                    }

                    // With AllViewsNotOnSheets, sheets themselves, views placed on sheets and
                    // views with a dependent view on a sheet are all kept.
                    if (option == StripViewsOption.AllViewsNotOnSheets)
                    {
                        if (view.ViewType == ViewType.DrawingSheet)
                        {
                            viewsToIgnore++;
                            continue;
                        }

                        if (ids.Contains(view.Id))
                        {
                            viewsToIgnore++;
                            continue;
                        }
                        else
                        {
                            // some views are kind of "2-way", because we delete this view, 
                            // the current sheet(s) will drop back to the "Drawing Title" label,
                            // and even if we add a new view back, it can't go back because there
                            // is no view yet. So here, we keep any view whose dependent
                            // views are placed on a sheet.
                            var dependents = view.GetDependentViewIds();
                            // A parent view is kept when any of its dependent views is placed,
                            // since deleting the parent would remove its dependents too.
                            if (dependents != null && dependents.Count > 0)
                            {
                                bool foundInSheets = false;
                                foreach (var id in dependents)
                                {
                                    if (ids.Contains(id))
                                    {
                                        doc.Application.WriteJournalComment("Note: did not strip view " + view.Name + " because dependent view was on a sheet.", false);
                                        foundInSheets = true;
                                        break;
                                    }
                                }

                                if (foundInSheets)
                                {
                                    viewsToIgnore++;
                                    continue;
                                }
                            }
                        }
                    }

                    // With AllSheets only sheets are candidates; every other view is kept.
                    if (option == StripViewsOption.AllSheets && view.ViewType != ViewType.DrawingSheet)
                    {
                        viewsToIgnore++;
                        continue;
                    }

                    // check for exceptions
                    if (exceptions != null)
                    {
                        // Plain entries are view names or sheet numbers, exact or with "*"
                        // wildcards, compared ignoring case; for example "A1*" keeps sheet A101.
                        if (matchesName(view.Name, exceptions) || (view is ViewSheet && matchesName((view as ViewSheet).SheetNumber, exceptions)))
                        {
                            viewsToIgnore++;
                            continue;   // we will not delete this view type
                        }
                    }

                    // When deleteByType becomes true, the view is kept. It is set by a matching
                    // [ViewType] rule or a matching Param=Value rule.
                    bool deleteByType = false;

                    // check for special keyword types
                    if (exceptions != null)
                    {
                        foreach(var rule in exceptions)
                        {
                            // A rule such as "[FloorPlan]" or "[Legend]" is parsed as a ViewType
                            // name (Enum.TryParse is case-sensitive here) and keeps every view of
                            // that type; unknown names have no effect.
                            if (rule.Trim().StartsWith("[") && rule.Trim().EndsWith("]"))
                            {
                                // special handling
                                string inner = rule.Trim().Replace("[","").Replace("]","");
                                var enumType = ViewType.Internal;
                                if (Enum.TryParse<ViewType>(inner, out enumType))
                                {
                                    if(view.ViewType == enumType)
                                    {
                                        deleteByType = true;
                                        // continue only moves on to the next rule; the view is
                                        // still kept by the check after the loop.
                                        continue;
                                    }
                                }
                            }

                            // another special case:
                            // Parameter=Value -> keep the view if its parameter matches this value

                            if(rule.Contains("="))
                            {
                                // A rule must split into exactly two parts on "=". For example
                                // "Sheet Name=Level*" keeps sheets whose name starts with "Level",
                                // because the value side goes through CompareWithWildcards, which
                                // also accepts a "~" regular expression.
                                var parts = rule.Split('=');
                                if(parts.Length == 2)
                                {
                                    var parm = ((Parameter)null);
                                    // BIPNames is tried first with the untrimmed left side, then
                                    // the view's parameters by that exact name.
                                    if (BIPNames.ContainsKey(parts[0]))
                                    {
                                        doc.Application.WriteJournalComment("Found special builtin parameter: " +BIPNames[parts[0]], false) ;
                                        parm = view.get_Parameter(BIPNames[parts[0]]);
                                    }
                                    else
                                    {
                                        parm = view.GetParameters(parts[0]).FirstOrDefault();
                                    }

                                    if (parm != null)
                                    {
                                        string parmValue = GetParameterAsString(view, parm);
                                        if(CompareWithWildcards(parts[1], parmValue))
                                        {
                                            deleteByType = true;
                                        }
                                    }
                                }
                                else
                                {
                                    doc.Application.WriteJournalComment("Did not understand exception expression: " + rule, false);
                                }
                            }
                        }
                        // Views kept by a rule count toward viewsToIgnore like other kept views.
                        if (deleteByType)
                        {
                            viewsToIgnore++;
                            continue;  // we are going to skip the delete of this particular view
                        }
                    }

                    // Reaching this point means no rule kept the view; with a null exceptions
                    // list, every remaining candidate is queued.
                    deleteList.Add(view.Id);
                }

                // keep any view that is referenced by an issued revision
                FilteredElementCollector rcoll = new FilteredElementCollector(doc);
                // Issued revisions are identified by their issued flag. The views and sheets
                // holding their clouds or additional revisions are taken out of the delete list
                // whatever the option.
                rcoll.OfCategory(BuiltInCategory.OST_Revisions).WhereElementIsNotElementType();
                var issuedRevs = rcoll.ToElements().Where(r => r.get_Parameter(BuiltInParameter.PROJECT_REVISION_REVISION_ISSUED).AsInteger() == 1).ToList();
                List<ElementId> relatedRevisionViews = new List<ElementId>();
                if (issuedRevs.Count > 0) 
                {
                    relatedRevisionViews = getRevisionRelatedViews(doc, issuedRevs, false).ToList();
                    if (relatedRevisionViews != null && relatedRevisionViews.Count > 0)
                    {
                        foreach (var p in relatedRevisionViews)
                        {
                            // Views spared here do not add to viewsToIgnore.
                            deleteList.Remove(p);
                        }
                    }
                }

                // delete the actual view
                if(deleteList.Count > 0)
                {
                    doc.Application.WriteJournalComment("About to delete " + deleteList.Count.ToString() + " view(s)", false);
                    // This loop only writes journal notes; ids that no longer resolve are reported
                    // but stay in the list passed to Delete.
                    foreach (var id in deleteList)
                    {
                        var thisElement = doc.GetElement(id);
                        if (thisElement == null)
                        {
                            doc.Application.WriteJournalComment("ViewId has already been deleted: " + id?.ToString(), false);
                        }
                        else
                        {
                            View delView = thisElement as View;
                            if (delView != null)
                            {
                                doc.Application.WriteJournalComment("About to delete view: " + delView.ViewType.ToString() + ": " + delView.ViewName(doc) + " Id: " + delView.Id?.ToString(), false);
                            }
                            else
                                doc.Application.WriteJournalComment("WEIRD: Not a VIEW: " + id?.ToString(), false);
                        }
                    }

                    // One batch Delete handles every id; if it throws, the catch below rolls the
                    // whole transaction back.
                    doc.Delete(deleteList);

                    // Uses the first 3D ViewFamilyType found; if the model has none, no
                    // replacement view is created.
                    if (viewsToIgnore == 0)
                    {
                        // goofy, but we can't leave the model without any view,
                        // so we create an empty isometric 3D view
                        var vfType = LookupViewFamilyTemplate(doc, ViewFamily.ThreeDimensional);
                        if (vfType != null && vfType != ElementId.InvalidElementId)
                        {
                            View3D.CreateIsometric(doc, vfType);
                        }
                    }

                    t.Commit();

                    deleteCount = deleteList.Count;
                }
                else
                {
                    // With nothing to delete, the transaction is rolled back, so the model is
                    // unchanged and 0 is returned.
                    t.RollBack();
                    deleteCount = 0;
                }
            }
            catch
            {
                // Rolls back before rethrowing; HasStarted guards the case where Start itself
                // failed.
                if (t != null && t.HasStarted())
                    t.RollBack();
                throw;
            }

            return deleteCount;
        }

        /// <summary>
        /// Simpler variant that deletes every deletable view except sheets, walkthroughs and the
        /// active view. It has no exceptions or revision checks, runs in its own transaction, and
        /// rolls back when nothing qualifies.
        /// </summary>
        public static void StripViews(Document doc)
        {
            Transaction t = null;
            try
            {
                t = new Transaction(doc, "Strip Views");
                t.Start();

                FilteredElementCollector collector = new FilteredElementCollector(doc);
                var views = collector.OfClass(typeof(View)).Cast<View>().ToList();

                List<ElementId> deleteList = new List<ElementId>(); // we can batch delete
                foreach(View view in views)
                {
                    if (view.IsTemplate || view.ViewType == ViewType.DrawingSheet || view.ViewType == ViewType.Rendering || view.ViewType == ViewType.Walkthrough || view.ViewType == ViewType.SystemBrowser ||
                        view.ViewType == ViewType.ProjectBrowser ||
                        (view.ViewType == ViewType.Internal && !view.Name.EndsWith(" (Working View)")))
                        continue; // can't delete templates

                    // We can't delete the view being displayed for us:
                    if (doc.ActiveView != null && view.Id == doc.ActiveView.Id)
                        continue;

                    deleteList.Add(view.Id);
                }

                // delete the actual view
                if(deleteList.Count > 0)
                {
                    doc.Delete(deleteList);
                    t.Commit();
                }
                else
                {
                    t.RollBack();
                }
            }
            catch
            {
                if (t != null && t.HasStarted())
                    t.RollBack();
                throw;
            }
        }


        /// <summary>
        /// Returns the default "{3D}" view, else the current user's "{3D-username}" view compared
        /// ignoring case, else creates an isometric view and sets created. Templates are left out
        /// of the search. Throws ApplicationException when the model has no 3D view family type.
        /// </summary>
        internal static View3D GetDefault3D(Document doc, out bool created)
        {
            created = false;


            // find default view or create one:
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(View3D));
            var views = collector.ToElements().Cast<View3D>().Where(v => !v.IsTemplate).ToList();

            // "{3D}" is compared case-sensitively, unlike the per-user name below.
            var v3d = views.FirstOrDefault(v => v.Name == "{3D}");
            if(v3d != null)
                return v3d;

            // ok, maybe there is a {3D-Username}
            var user3d = views.FirstOrDefault(v => v.Name.ToUpper() == ("{3D-" + doc.Application.Username + "}").ToUpper());
            if (user3d != null)
                return user3d;

            var vfType = getDefaultViewFamily(doc, ViewFamily.ThreeDimensional);
            if (vfType == null)
                throw new ApplicationException("There is no 3D View Family available in this model?");

            doc.Application.WriteJournalComment("Must create a default 3D View...", false);
            Transaction t = null;
            // A transaction is opened only when the caller has none; inside a caller's
            // transaction, the new view is committed or discarded with that transaction.
            if (!doc.IsModifiable)
            {
                t = new Transaction(doc, "Create Default View");
                t.Start();
            }

            created = true;
            var newView = View3D.CreateIsometric(doc, vfType.Id);

            if (t != null)
                t.Commit();

            return newView;
        }

        #endregion

        #region private static methods

        /// <summary>
        /// Returns the first ViewFamilyType of the requested family in collector order, or null.
        /// </summary>
        private static ViewFamilyType getDefaultViewFamily(Document doc, ViewFamily family)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(ViewFamilyType));
            var fams = collector.ToList().Cast<ViewFamilyType>().ToList();

            foreach (var fam in fams)
            {
                if (fam.ViewFamily == family)
                    return fam;
            }

            return null;
        }

        /// <summary>
        /// We need a box that is actually outside of the crop box - otherwise, we get the error
        /// Revit : ArgumentsInconsistentException: Input bounding box has an intersection with 
        /// the crop box. You should provide a larger box. 
        /// </summary>
        /// <param name="v"></param>
        /// <param name="box"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        BoundingBoxXYZ getBiggerBox(View v, BoundingBoxXYZ box, double buffer)
        {
            // Grows the box by buffer on every side and shifts X and Y, but not Z, by the negated
            // view origin. Example: Min (10,20,0), buffer 5 and origin (100,100,0) give Min
            // (-95,-85,-5).
            return new BoundingBoxXYZ()
            {
                Min = new XYZ(box.Min.X - buffer - v.Origin.X, box.Min.Y - buffer - v.Origin.Y, box.Min.Z - buffer),
                Max = new XYZ(box.Max.X + buffer - v.Origin.X, box.Max.Y + buffer - v.Origin.Y, box.Max.Z + buffer)
            };
        }

        /// <summary>
        /// Returns ids of views and sheets that must survive because of the given revisions: sheets
        /// owning a revision cloud or cloud tag of one of them, and sheets on which such a cloud's
        /// owner view is placed. It also returns the owner view itself when it is on no sheet and
        /// sheetsOnly is false, and sheets listing one of the revisions as an additional revision.
        /// </summary>
        private static IList<ElementId> getRevisionRelatedViews(Document doc, List<Element> issuedRevs, bool sheetsOnly = false)
        {
            List<ElementId> views = new List<ElementId>();

            // First find all revision clouds and revision cloud tags:
            FilteredElementCollector collector0 = new FilteredElementCollector(doc);
            // Instances of both categories are collected, and element types are excluded;
            // annotations without the revision parameter are skipped below.
            collector0.WherePasses(new LogicalOrFilter(new ElementCategoryFilter(BuiltInCategory.OST_RevisionClouds), new ElementCategoryFilter(BuiltInCategory.OST_RevisionCloudTags)));
            collector0.WhereElementIsNotElementType();
            var allRevCloudAnnotations = collector0.ToElements();

            // convenient to collect now, later
            FilteredElementCollector sheetcollector = new FilteredElementCollector(doc);
            sheetcollector.OfCategory(BuiltInCategory.OST_Sheets);
            var allSheets = sheetcollector.Cast<ViewSheet>().ToList();

            foreach (var annotation in allRevCloudAnnotations)
            {
                var idParam = annotation.get_Parameter(BuiltInParameter.REVISION_CLOUD_REVISION);
                if (idParam != null)
                {
                    var revId = idParam.AsElementId();
                    // Revisions are matched by id against the passed list, so clouds of other
                    // revisions are ignored.
                    var rev = issuedRevs.FirstOrDefault(r => r.Id == revId);
                    if (rev != null)
                    {
                        // We don't want to delete any owner view of this cloud that still appears in the model
                        // - an issued view should still be in the model and not have its cloud deleted
                        if (annotation.OwnerViewId != ElementId.InvalidElementId)
                        {
                            var v = doc.GetElement(annotation.OwnerViewId) as View;
                            // A cloud drawn directly on a sheet keeps that sheet.
                            if (v is ViewSheet)
                            {
                                // need to add this sheet back in, because its cloud is issued:
                                views.Add(annotation.OwnerViewId);
                            }
                            else
                            {
                                // find the view on the sheet?
                                bool foundView = false;
                                // The owner view is searched on the sheets in collector order, and
                                // only the first sheet holding it is added, because the loop stops
                                // once the view is found.
                                foreach (var sheet in allSheets)
                                {
                                    var placed = sheet.GetAllPlacedViews();
                                    foreach (var id in placed)
                                    {
                                        if (id == v.Id)
                                        {
                                            foundView = true;
                                            if (!views.Contains(sheet.Id))
                                                views.Add(sheet.Id);
                                        }
                                    }

                                    if (foundView)
                                        break;
                                }

                                // only if we didn't find a parent sheet, do we fall back to just keeping the view itself
                                if (!foundView)
                                {
                                    doc.Application.WriteJournalComment("NOTE: for RevisionCloud item: " + revId?.ToString() + " it is only found on view: " + v.ViewType.ToString() + ": " + v.Name, false);

                                    // With sheetsOnly, a cloud view on no sheet is left out, so
                                    // every id returned in that mode is a sheet.
                                    if (sheetsOnly)
                                    {
                                        doc.Application.WriteJournalComment(" => Specified Sheets Only, so we will NOT include this view.", false);
                                    }
                                    else
                                    {
                                        doc.Application.WriteJournalComment(" => The view with the revision " + v.ViewType.ToString() + ": " + v.Name + " is not on any sheet. We are skipping it.", false);
                                        views.Add(annotation.OwnerViewId);
                                    }
                                }
                            }
                        }

                    }
                }
            }

            // in addition to the revisionCloud checking, we also keep sheets that hold an issued revision directly:
            foreach (var sheet in allSheets)
            {
                try
                {
                    // A sheet can carry a revision without any cloud through its additional
                    // revision list. An exception reading one sheet is logged and the other sheets
                    // are still checked.
                    var additionals = sheet.GetAdditionalRevisionIds();
                    foreach (var rev in issuedRevs)
                    {
                        if (additionals.Contains(rev.Id))
                        {
                            // ok, this sheet is critical. It has a revision we must keep on it.
                            if (!views.Contains(sheet.Id))
                                views.Add(sheet.Id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    doc.Application.WriteJournalComment("Exception getting the revisions for sheet: " + sheet.SheetNumber + ": " + ex.GetType().Name + ": " + ex.Message, false);
                }
            }

            return views;
        }


        /// <summary>
        /// A null or empty name, a null or empty list, or a single empty option never match. Exact
        /// comparison ignores case. An option with "*" becomes an anchored pattern where each "*"
        /// needs at least one character, so "A1*" matches "A101" but not "A1".
        /// </summary>
        private static bool matchesName(string name, IList<string> matches)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            if (matches == null)
                return false;
            if (matches.Count == 0)
                return false;
            if (matches.Count == 1 && string.IsNullOrEmpty(matches[0]))
                return false;

            foreach (string option in matches)
            {
                // exact always matches
                if (name.ToUpper() == option.ToUpper())
                    return true;

                // wildcard?
                if (option.Contains("*"))
                {
                    // Regex.Escape turns "*" into "\*", which is then swapped for ".+"; other
                    // regex characters in the option stay literal, so "Plan (1)*" matches "Plan
                    // (1) copy".
                    string pattern = "^" + Regex.Escape(option).Replace(@"\*", ".+") + "$";
                    Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
                    if (r.IsMatch(name))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only for a non-empty string starting with "~", the marker CompareWithWildcards
        /// treats as a regular expression.
        /// </summary>
        internal static bool HasRegex(string s1)
        {
            if (string.IsNullOrEmpty(s1))
                return false;

            return s1.StartsWith("~");
        }

        /// <summary>
        /// Compares a rule s1 with a value s2. Two nulls match and one null does not; then
        /// case-insensitive equality is tried, then s1 as a "~regex" or "*" wildcard. Example:
        /// "~^L\d+" matches "l12" and "Level*" matches "Level 2".
        /// </summary>
        internal static bool CompareWithWildcards(string s1, string s2)
        {
            if (s1 == null && s2 == null)
                return true;

            if (s1 == null && s2 != null)
                return false;

            if (s1 != null && s2 == null)
                return false;

            if (s1.ToUpper() == s2.ToUpper())
                return true;

            if(s1.StartsWith("~"))
            {
                // regular expression
                string expr = s1.Substring(1);
                try
                {
                    // The expression is not anchored, so "~Plan" matches any value containing
                    // "Plan"; an invalid pattern is rethrown as an ApplicationException that names
                    // it.
                    return Regex.IsMatch(s2, expr, RegexOptions.IgnoreCase);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("Invalid regular expression pattern configured in expression: " + expr, ex);
                }
            }
            else if (s1.Contains("*"))
            {
                // Same wildcard conversion as matchesName: each "*" requires at least one
                // character and the pattern is anchored at both ends.
                string pattern = Regex.Escape(s1);
                pattern = pattern.Replace(@"\*", ".+");
                pattern = "^" + pattern + "$"; // add anchors to proper regex handling
                Regex r = new Regex(pattern, RegexOptions.IgnoreCase);

                if (r.IsMatch(s2))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Selects what StripViews deletes. All removes every deletable view, AllSheets only
        /// sheets, and AllViewsNotOnSheets keeps sheets and anything placed on them; None deletes
        /// nothing.
        /// </summary>
        public enum StripViewsOption
        {
            All, AllSheets, AllViewsNotOnSheets, None
        }

        /// <summary>
        /// Calls a non-public purge method of the Document by name.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="method"></param>
        /// <param name="runPurgeNow"></param>
        /// <returns>If runPurgeNow, returns non-null if there was an issue running the purge. If !runPurgeNow, returns the ElementId set that could be purged</returns>
        /// <exception cref="SystemException"></exception>
        private static ICollection<ElementId> callPurgeMethod(Document doc, string method, bool runPurgeNow, Action<string> log)
        {
            // Reflection looks up an instance method that is not public on the runtime Document
            // type, and it is invoked with no arguments; a name that is not found throws
            // SystemException.
            MethodInfo mi = doc.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            if (mi == null)
            {
                throw new SystemException("There is no Purge Method: " + method);
            }
            // A null result is logged and returned as null in both modes.
            var n = mi.Invoke(doc, null);

            if(n == null)
            {
                if (log != null) log("No element object returned from invoke " + method);
                return null;
            }

            // everything returns an ElementsIDSet, we can use that
            var idSet = n as ICollection<ElementId>;

            // With runPurgeNow, the set is deleted through deleteItemCollection in its own
            // transaction. The set is returned on success, and an empty list when nothing was
            // deleted or the result was not an ElementId collection. The log label drops the
            // "GetUnused" prefix, so a method named GetUnusedX logs as X.
            if (runPurgeNow)
            {
                if (idSet == null)
                {
                    if (log != null) log("No collection of elements returned from invoke " + method);
                    return new List<ElementId>();
                }

                if (deleteItemCollection(new PurgeDetails(doc, idSet, method.Replace("GetUnused", ""), log)) > 0)
                    return idSet;

                return new List<ElementId>();
            }

            return idSet;
        }

        /// <summary>
        /// Carries one purge batch to deleteItemCollection: the document, the ids, a label for log
        /// lines and an optional log action.
        /// </summary>
        private class PurgeDetails
        {
            public PurgeDetails(Document acadDoc, ICollection<ElementId> elementsSet, string typeName)
            {
                doc = acadDoc;
                elements = elementsSet;
                TypeName = typeName;
            }

            public PurgeDetails(Document acadDoc, ICollection<ElementId> elementsSet, string typeName, Action<string> log) : this(acadDoc, elementsSet, typeName)
            {
                this.log = log;
            }

            public Document doc { get; set; }
            public System.Collections.Generic.ICollection<Autodesk.Revit.DB.ElementId> elements { get; set; }
            public string TypeName { get; set; }
            public Action<string> log { get; set; }
        }

        /// <summary>
        /// Deletes one batch in a new transaction. Returns the number of ids submitted, 0 for a
        /// null or empty batch, and -1 when Start, Delete or Commit throws. Because it starts its
        /// own transaction, callers must not have one open.
        /// </summary>
        static Func<PurgeDetails, int> deleteItemCollection = purgeDetails =>
        {
            if (purgeDetails == null || purgeDetails.elements == null)
                return 0;

            if (purgeDetails.elements.Count <= 0)
            {
                purgeDetails.log?.Invoke("No " + purgeDetails.TypeName + " elements to delete.");
                return 0;
            }

            purgeDetails.log?.Invoke($"Purging {purgeDetails.elements.Count} {purgeDetails.TypeName} elements");
            int totalPurged = 0;
            Transaction t = new Transaction(purgeDetails.doc, "Purge Element(s)");
            try
            {
                // The count is taken from the request before deleting; dependents that Delete
                // removes as well are not counted.
                totalPurged = purgeDetails.elements.Count;
                t.Start();
                purgeDetails.doc.Delete(purgeDetails.elements);
                t.Commit();
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException exp)
            {

                // For Revit API exceptions, the inner message and, when present, the internal
                // function, line and file are added to the log text.
                var innerEx = exp.InnerException == null ? exp.Message : exp.Message + " --> " + exp.InnerException.Message;

                if (exp.FunctionId != null)
                {
                    var msg = string.Format("Function {0} ({1}) in {2}", exp.FunctionId.Function, exp.FunctionId.Line, exp.FunctionId.File);
                    innerEx += " : " + msg;
                }

                purgeDetails.log?.Invoke("Error purging " + purgeDetails.TypeName + " elements set(s). Details: " + innerEx);
                return -1;
            }
            catch (Exception ex)
            {
                purgeDetails.log?.Invoke("Error purging " + purgeDetails.TypeName + " elements set(s). Details: " + ex.Message);
                return -1;
            }
            finally
            {
                // Rolls back a transaction that a failure left open, so the document is not left
                // mid-transaction.
                if (t != null && t.HasStarted())
                    t.RollBack();
            }

            return totalPurged;
        };
        /// <summary>
        /// Groups every floor plan that has a generating level under "levelId_phaseId". Other view
        /// types and plans without a level are ignored, and each key collects all plans sharing
        /// that level and phase.
        /// </summary>
        private void retrieveViews()
        {
            FilteredElementCollector collector = new FilteredElementCollector(_doc);
            collector.OfClass(typeof(Autodesk.Revit.DB.View));

            var all = collector.ToElements().Cast<View>().ToList();
            foreach (View v in all)
            {
                if (v.ViewType == ViewType.FloorPlan && v.GenLevel != null)
                {
                    string key = v.GenLevel.Id + "_" + v.get_Parameter(BuiltInParameter.VIEW_PHASE).AsElementId();
                    if (_viewData.ContainsKey(key))
                    {
                        _viewData[key].Add(v);
                    }
                    else
                    {
                        _viewData.Add(key, new List<View>());
                        _viewData[key].Add(v);
                    }
                }
            }
        }


        /// <summary>
        /// Returns Document.ProjectInformation; when that is null, returns the first ProjectInfo
        /// element a collector finds. Returns null for a null document or when no such element
        /// exists, and both fallback cases are noted in the journal.
        /// </summary>
        private static ProjectInfo getProjectInfo(Document doc)
        {
            // rarely we see this null value on IFC? tasks
            if (doc == null)
                return null;

            if (doc.ProjectInformation != null)
                return doc.ProjectInformation;

            doc.Application.WriteJournalComment("NOTE: This RevitDocument has NULL for Document.ProjectInformation! Attempting to work-around.", false);

            // ok, let's try this:
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            var element = collector.OfClass(typeof(ProjectInfo)).FirstElement();

            if (element != null)
                return element as ProjectInfo;

            doc.Application.WriteJournalComment("WARNING: The RevitDocument HAS NO ProjectInformation Elements at ALL?!?!?", false);
            return null; 
        }
        #endregion
    }
}
