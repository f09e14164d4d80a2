/*
 * Resolves a text selector against a Revit document into the views or sheets a task should act on,
 * and can order them by view parameters. Keywords such as [ALL SHEETS], [FLOORPLANS] or
 * [WHOLEMODEL] map to fixed queries. Text containing "=" becomes a parameter filter or a revision
 * lookup, and other text is matched against view names and saved View/Sheet sets. getViewsToPrint
 * is the print path: it gathers views, then getSortedViews builds a DataTable with one column per
 * sort parameter, fills it from each view and sorts its rows with NaturalSortRowComparer. The
 * instance keeps the last named lookup in _namedSet and _namedSheetSet, which callers read through
 * the properties afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.XPath;
using System.Text.RegularExpressions;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Telsavia.PluginAPI; 
using static Telsavia.PluginAPI.Task; 

using log4net;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.TaskPlugInUtility;
using Clarity.RevitTaskUtils;

namespace Telsavia.RevitTaskPlugins
{
    // Contiains all the functionality to find view sets using all the various rules
    internal class ViewSetFinder
    {
        /// <summary>
        /// Document that every collector in the instance methods queries; the static
        /// GetViewsFromExpression takes its own document instead.
        /// </summary>
        Document _doc = null;
        /// <summary>
        /// Model title, used only in the error text when a revision number is not found in
        /// getSpecificViewSheetSetViews.
        /// </summary>
        string _title = null;
        /// <summary>
        /// Optional progress sink; every call site checks for null or uses ?.Invoke, so passing
        /// null just silences logging.
        /// </summary>
        Action<string> _log = null;
        /// <summary>
        /// Comma-separated parameter names to sort by, read left to right by GetSortedViewTable;
        /// null, empty or "ID" in any case leaves views in collection order.
        /// </summary>
        string _sheetOrderParameter = null; 

        /// <summary>
        /// Last views found by name. GetSpecificViewSheetSets sets it from a saved set, and
        /// GetNamedViews sets it from matching view names. It is not reset by later failed lookups,
        /// so it reflects the latest successful lookup of either kind.
        /// </summary>
        ViewSet _namedSet = null;
        /// <summary>
        /// Saved set found by GetSpecificViewSheetSets; GetNamedViews does not touch it, so after a
        /// view-name match it may still hold an earlier set.
        /// </summary>
        ViewSheetSet _namedSheetSet = null;

        public ViewSheetSet NamedSheetSet
        {
            get
            {
                return _namedSheetSet; 
            }
        }

        public ViewSet NamedSet
        {
            get
            {
                return _namedSet;
            }
        }

        /// <summary>
        /// True once either named lookup has succeeded; it does not say which of the two set
        /// _namedSet.
        /// </summary>
        public bool UsesNamedSet
        {
            get
            {
                return _namedSet != null; 
            }
        }


        /// <summary>
        /// Leaves _sheetOrderParameter null, so getSortedViews returns views unsorted.
        /// </summary>
        public ViewSetFinder(Document doc, string title, Action<string> log)
        {
            _doc = doc;
            _title = title;
            _log = log;
            _namedSet = null;
            _namedSheetSet = null; 
        }

        /// <summary>
        /// Chains to the three-argument constructor, then adds the sort parameter list.
        /// </summary>
        public ViewSetFinder(Document doc, string title, Action<string> log, string sheetOrderParameter)
            : this(doc, title, log)
        {
            _doc = doc;
            _title = title;
            _sheetOrderParameter = sheetOrderParameter;
        }


        /// <summary>
        /// Case-insensitive exact name match over all saved View/Sheet sets; on success it records
        /// the set and its views in the fields before returning it. With throwIfMissing false, a
        /// missing name gives null. Otherwise the ClarityException lists every existing set name so
        /// the caller can see what was available.
        /// </summary>
        public ViewSheetSet GetSpecificViewSheetSets(string name, bool throwIfMissing = true)
        {
            FilteredElementCollector collector = new FilteredElementCollector(_doc);
            collector.OfClass(typeof(ViewSheetSet));
            IList<Element> targetSets = collector.ToElements();
            if (targetSets == null)
            {
                throw new ApplicationException("There are no saved View/Sheet Sets in the Revit model. ");
            }

            // ToUpper on both sides makes "Level 1 Sheets" match "LEVEL 1 SHEETS"; if several
            // names differ only by case, the first one collected wins.
            Element e = targetSets.Where((e) => e.Name.ToUpper() == name.ToUpper()).FirstOrDefault();
            if (e != null)
            {
                ViewSheetSet vsst = e as ViewSheetSet;
                _namedSet = vsst.Views;
                _namedSheetSet = vsst;
                return vsst; 
            }
            else
            {
                // Joined before the throwIfMissing check so the list is ready for the exception
                // message.
                string existingStuff = String.Join(",", targetSets.Select((vs)=>vs.Name));
                if (!throwIfMissing) 
                {
                    return null;
                }
                throw new ClarityException("There is no saved View/Sheet set named '" + name + "' in model.  NOTE: Existing ViewSets are: " + existingStuff, ClarityErrorCode.REVIT_VIEWSET_DOES_NOT_EXIST); 
            }
        }

        /// <summary>
        /// Unlike GetSpecificViewSheetSets, this leaves _namedSet and _namedSheetSet unchanged.
        /// </summary>
        public List <ViewSheetSet> GetAllViewSheetSets()
        {
            FilteredElementCollector collector = new FilteredElementCollector(_doc);
            collector.OfClass(typeof(ViewSheetSet));
            return collector.Cast<ViewSheetSet>().ToList(); 
        }

        /// <summary>
        /// Null, empty or "[ALL SHEETS]" in any case selects every printable sheet, falling back to
        /// every printable view; any other text goes to getSpecificViewSheetSetViews. Sorting runs
        /// only on a non-empty result, so null or an empty list passes through unchanged.
        /// </summary>
        internal IList<View> getViewsToPrint(string viewSetParameter)
        {
            IList<View> views = null;
            if (string.IsNullOrEmpty(viewSetParameter) || viewSetParameter.ToUpper() == "[ALL SHEETS]")
            {
                views = getAllSheets();
            }
            else
            {
                views = getSpecificViewSheetSetViews(viewSetParameter);
            }
            if (views != null && views.Count > 0)
            {
                views = getSortedViews(views);
            }
            return views;
        }

        /// <summary>
        /// Tries the selector in a fixed order: keywords first, then "=" expressions, then view
        /// names via GetNamedViews, then saved View/Sheet sets via GetViewSheetSetByName. The first
        /// step that yields views wins. Keywords are compared after ToUpper and Trim, so "
        /// [floorplans] " matches, but the name lookups use the text untrimmed.
        /// </summary>
        public ViewSet GetSpecifiedViews( string nameLookup, bool throwIfDoesNotExist = true)
        {

            // special individual names
            if (nameLookup.ToUpper().Trim() == "[WHOLEMODEL]" )
            {
                // ActiveView is null when the document has no active view, and the keyword cannot
                // be resolved then.
                if (null == _doc.ActiveView)
                {
                    throw new ApplicationException("The [WHOLEMODEL] option is not valid in this context. Please pick a specific view." );
                }
                ViewSet vs = new ViewSet();
                vs.Insert(_doc.ActiveView); 
                return vs;
            }

            if (nameLookup.ToUpper().Trim() == "[NAVISWORKS]")
            {
                // GetNamedViewsRegex matches case-insensitively, so any non-template view whose
                // name contains "navisworks" in any case is selected; a null result means none
                // matched.
                ViewSet navset = GetNamedViewsRegex(@".*Navisworks.*");
                if (navset == null)
                {
                    throw new ClarityException("There are no views in model: " + _doc.Title + " which contain the text 'Navisworks'" , ClarityErrorCode.REVIT_VIEWSET_DOES_NOT_EXIST); 
                }
                return navset;
            }

            if (nameLookup.ToUpper().Trim() == "[FLOORPLANS]")
            {
                // Collects every ViewPlan and keeps only floor plans that are not view templates;
                // an empty set is returned as is rather than treated as missing.
                FilteredElementCollector collector = new FilteredElementCollector(_doc);
                collector.OfClass(typeof(ViewPlan));
                List<ViewPlan> viewPlans = collector.Cast<ViewPlan>().ToList();
                ViewSet vs = new ViewSet();
                foreach (ViewPlan vp in viewPlans)
                {
                    if (!vp.IsTemplate && vp.ViewType == ViewType.FloorPlan)
                    {
                        vs.Insert(vp);
                    }
                }
                return vs;
            }

            if (nameLookup.ToUpper().Trim() == "[AREAPLANS]")
            {
                // Same filter as [FLOORPLANS], keeping area plans instead.
                FilteredElementCollector collector = new FilteredElementCollector(_doc);
                collector.OfClass(typeof(ViewPlan));
                List<ViewPlan> viewPlans = collector.Cast<ViewPlan>().ToList();
                ViewSet vs = new ViewSet();
                foreach (ViewPlan vp in viewPlans)
                {
                    if (!vp.IsTemplate && vp.ViewType == ViewType.AreaPlan)
                    {
                        vs.Insert(vp);
                    }
                }
                return vs;
            }




            if (nameLookup.ToUpper().Trim() == "[ALL SHEETS]")
            {
                // getAllSheets may fall back to all printable views or return null; null yields an
                // empty set here.
                IList<View> sheets = getAllSheets();
                ViewSet vs = new ViewSet();
                if (sheets != null)
                {
                    foreach (Autodesk.Revit.DB.View s in sheets)
                    {
                        vs.Insert(s);
                    }
                }
                return vs;
            }
             
            
            // text confirms expression
            if (nameLookup.Contains('='))
            {
                // Splits at the first "=": for "Revision Number=B" the expression is "Revision
                // Number" and insert is "B", which is not trimmed.
                string expression = nameLookup.Substring(0, nameLookup.IndexOf('='));
                string insert = nameLookup.Substring(nameLookup.IndexOf('=') + 1);

                IList<View> views = null;
                if (expression.ToUpper().Trim() == "REVISION NUMBER")
                {
                    // Only an exact revision number is looked up here; the LATEST and LATESTISSUED
                    // words are recognised only in getSpecificViewSheetSetViews.
                    Autodesk.Revit.DB.Revision r = RevitUtils.GetRevisionByNumber(_doc, insert);
                    if (null == r)
                    {
                        throw new ApplicationException("The revision: " + insert  + " does not exist in model " + _doc.Title); 
                    }
                    views = RevitUtils.GetViewsByRevision(r, true);
                }
                else
                {
                    // The whole text, not just the left side, is passed so that several
                    // comma-separated conditions can be parsed there.
                    views = GetViewsFromExpression(_doc, nameLookup); 
                }

                ViewSet vs = new ViewSet();
                // When views is null the code falls through to the name lookups below, so text
                // containing "=" can still match a view or set by name.
                if (views != null)
                {
                    foreach (View v in views)
                    {
                        vs.Insert( v ); 
                    }
                    return vs;
                }
            }

            // specific name match
            ViewSet namedViews = this.GetNamedViews(nameLookup); 
            if (null != namedViews && namedViews.Size > 0)
            {
                return namedViews;
            }

            IList<string> existing; 
            // existing receives every saved set name even when nothing matches, so the message
            // below can list them.
            ViewSet initialView = GetViewSheetSetByName(nameLookup, out existing);
            if (null != initialView && initialView.Size > 0)
            {
                return initialView;
            }

            if (throwIfDoesNotExist)
            {
                throw new ApplicationException("There is no view or View/Sheet Set named: " + nameLookup + " in model: " + _doc.Title + " Existing Sets: " + string.Join(",", existing));
            }
            return null; 
        }

        /// <summary>
        /// Static, so it runs without an instance. It returns every non-template, non-placeholder
        /// view for which all conditions match, in collector order, and returns an empty list
        /// rather than null. Progress goes to the Revit journal through WriteJournalComment, not to
        /// _log. t is only handed to RevitUtils.ParseFileName when a value holds bracketed tokens.
        /// </summary>
        public static IList<View> GetViewsFromExpression(Document doc, string expression, Telsavia.PluginAPI.Task t = null)
        {
            if (!expression.Contains('='))
            {
                throw new ApplicationException("The specified expression must contain an =");
            }

            // The character counts decide the form. "Sheet Number=A1*, Discipline=Arch" has 2 "="
            // and 1 ",", so it becomes two conditions. "Name=A,B" has 1 "=", so it is one
            // condition with the value "A,B".
            int nEquals = expression.Length - expression.Replace("=", "").Length;
            int nComma = expression.Length - expression.Replace(",", "").Length;
            Dictionary<string, string> expressionValues = new Dictionary<string, string>();
            if (nEquals > 1 && nComma == nEquals - 1)
            {
                // complex query
                doc.Application.WriteJournalComment("Recognized that we have " + nEquals + " expressions in: " + expression, false);

                string[] esubs = expression.Split(','); 
                foreach (string es in esubs)
                {
                    // A piece such as " Discipline = Arch " becomes "Discipline" and "Arch"; text
                    // after a second "=" in a piece is dropped, and a piece with no "=" throws
                    // below.
                    string[] exprparts = es.Split('='); 
                    if (exprparts.Length < 2)
                    {
                        throw new ApplicationException("The specified subexpression is invalid: '" + es + "' inside of " + expression);
                    }
                    string parameter = exprparts[0].Trim();  
                    string value = exprparts[1].Trim(); 
                    // The indexer lets a repeated parameter overwrite: "Level=1,Level=2" keeps
                    // only Level = "2".
                    expressionValues[parameter] = value; 
                }
            
            }
            else
            {
                // simple expression
                string[] exprparts = expression.Split('=');
                // Counts that do not fit the list form are treated as one condition. For example,
                // "A=1,B=2,C" has 2 "=" and 2 ",", giving parameter "A" and value "1,B", with the
                // part after the second "=" dropped.
                if (exprparts.Length < 2)
                {
                    throw new ApplicationException("The specified expression is invalid: '" + expression + "'");
                }
                string parameter = exprparts[0].Trim();
                string value = exprparts[1].Trim();
                // Add cannot hit a duplicate key here because the dictionary is still empty.
                expressionValues.Add(parameter, value); 
            }
            foreach( KeyValuePair<string, string> kvp in expressionValues)
            {
                doc.Application.WriteJournalComment("==> Searching for views where '" + kvp.Key + "' equals '" + kvp.Value + "'", false); 
            }


            List<View> viewsToRetrun = new List<View>(); 
            Autodesk.Revit.DB.FilteredElementCollector collector = new Autodesk.Revit.DB.FilteredElementCollector(doc);
            collector.OfClass(typeof(Autodesk.Revit.DB.View));
            IList<View> allViews = collector.Cast<Autodesk.Revit.DB.View>().ToList();
            doc.Application.WriteJournalComment("==> Considering " + allViews.Count + " view(s).", false);
            int parametersEvaluated = 0;
            // Counts, per view type, the views rejected because a requested parameter was missing;
            // the totals are written to the journal after the scan.
            Dictionary<ViewType, int> viewTypesWithNoResults = new Dictionary<ViewType, int> (); 
            foreach (View view in allViews)
            {
                // View templates and placeholder sheets are never candidates.
                if (!view.IsTemplate &&  !(view is ViewSheet && (view as ViewSheet).IsPlaceholder))
                {
                    bool success = true;
                    // All conditions must match; the first one that fails sets success to false
                    // and stops checking that view.
                    foreach (KeyValuePair<string, string> parameterEvaluation in expressionValues)
                    {

                        Parameter param = null;
                        // Parameter lookup order: keys in RevitUtils.BIPNames map to a built-in
                        // parameter, "Sheet Number" in any case maps to SHEET_NUMBER, and any
                        // other name takes the first parameter with that exact name.
                        if (RevitUtils.BIPNames.ContainsKey(parameterEvaluation.Key))
                        {
                            param = view.get_Parameter(RevitUtils.BIPNames[parameterEvaluation.Key]);
                            doc.Application.WriteJournalComment("Found special builtin parameter: " + RevitUtils.BIPNames[parameterEvaluation.Key].ToString() + ": " + param?.AsString(), false); 
                        }
                        else if (parameterEvaluation.Key.ToUpper() == "SHEET NUMBER")
                        {
                            param = view.get_Parameter(BuiltInParameter.SHEET_NUMBER);
                        }
                        else
                        {
                            param = view.GetParameters(parameterEvaluation.Key).FirstOrDefault();
                        }

                        if (param != null)
                        {
                            // Counts parameters found across all views, matching or not, for the
                            // summary line.
                            parametersEvaluated++; 
                            string paramValue =  RevitUtils.GetParameterAsString(view, param); 
                            if (paramValue != null)
                            {
                                string targetValue = parameterEvaluation.Value;
                                // Values containing both "[" and "]" are expanded through
                                // RevitUtils.ParseFileName before comparing, once per view and
                                // condition.
                                if (parameterEvaluation.Value != null && parameterEvaluation.Value.Contains("[") && parameterEvaluation.Value.Contains("]"))
                                {
                                    targetValue = RevitUtils.ParseFileName(targetValue, doc, string.Empty, false, t);
                                }
                                // regex compare
                                if (RevitUtils.CompareWithWildcards(targetValue, paramValue))
                                {
                                    // success, so continue to next expression
                                    continue;
                                }
                                else
                                {
                                    // this parameter didn't match, so we're done
                                    success = false; 
                                    break; 
                                }
                            }
                            else
                            {
                                // no string conversion? Means that the parameter was probably not set/empty
                                success = false;
                                break;
                            }
                        }
                        else
                        {
                            // no such parameter exists, record this viewtype
                            if (!viewTypesWithNoResults.ContainsKey(view.ViewType))
                            {
                                viewTypesWithNoResults.Add(view.ViewType, 0); 
                            }
                            viewTypesWithNoResults[view.ViewType] = viewTypesWithNoResults[view.ViewType] + 1; 
                            success = false;
                            break;
                        }
                    }
                    if (success)
                    {
                        viewsToRetrun.Add(view); 
                    }
                }
            }

            // The summary pairs the number of matches with the number of parameters evaluated,
            // which helps tell "no views had it" from "nothing matched".
            doc.Application.WriteJournalComment($"==> Result: {viewsToRetrun.Count} view(s). (Evaluated: {parametersEvaluated})", false);
            if (viewTypesWithNoResults.Count > 0)
            {
                doc.Application.WriteJournalComment(" (NOTE: Some view types did not have the parameters requested): ", false);
                foreach (KeyValuePair<ViewType, int> pair in viewTypesWithNoResults)
                {
                    doc.Application.WriteJournalComment("  => " + pair.Key.ToString() + ": " + pair.Value, false);
                }
            }

            return viewsToRetrun; 
        }

        /// <summary>
        /// Case-insensitive exact match on view name, with templates excluded. Views of different
        /// types can share a name, so the set may hold several. A match replaces _namedSet but
        /// leaves _namedSheetSet as is. No match returns null rather than an empty set.
        /// </summary>
        public ViewSet GetNamedViews( string name)
        {
            FilteredElementCollector collector = new FilteredElementCollector(_doc);
            collector.OfClass(typeof(View));
            IList<View> allViews = collector.Cast<Autodesk.Revit.DB.View>().ToList();        
            if (allViews == null)
                return null; 
            IEnumerable<View> results = allViews.Where((e) => !e.IsTemplate && e.Name.ToUpper() == name.ToUpper());
            if (null != results)
            {
                ViewSet vs = new ViewSet();
                foreach (Autodesk.Revit.DB.View ve in results)
                {
                    if (ve is View)
                    {
                        Autodesk.Revit.DB.View v = ve as Autodesk.Revit.DB.View; 
                        vs.Insert(v);
                    }
                }
                if (vs.Size > 0)
                {
                    _namedSet = vs;
                    return vs; 
                }
            }
            return null; 
        }

        /// <summary>
        /// Matches namePattern as a case-insensitive .NET regular expression against each
        /// non-template view name; an invalid pattern makes the Regex constructor throw. Returns
        /// null instead of an empty set and, unlike GetNamedViews, never updates _namedSet.
        /// </summary>
        public ViewSet GetNamedViewsRegex( string namePattern)
        {
            FilteredElementCollector collector = new FilteredElementCollector(_doc);
            collector.OfClass(typeof(View));
            IList<Element> results = collector.ToElements(); 
            if (results == null)
                return null;

            ViewSet vs = new ViewSet(); 

            Regex r = new Regex(namePattern, RegexOptions.IgnoreCase);

            foreach (Autodesk.Revit.DB.Element e in results)
            {
                if (e is View)
                {
                    Autodesk.Revit.DB.View v = e as Autodesk.Revit.DB.View;
                    if (!v.IsTemplate)
                    {
                        if (r.IsMatch(e.Name))
                        {
                            vs.Insert(v);
                        }
                    }
                }
            }
            if (0 == vs.Size)
            {
                return null;
            }
            return vs;
        }

        /// <summary>
        /// existing is assigned before any return, so callers may always join it; after the lookup
        /// it holds every saved set name. The match is case-insensitive. The result comes from
        /// RevitUtils.GetViewSetCopy over the matched set's views, and the instance fields stay
        /// unchanged.
        /// </summary>
        public ViewSet GetViewSheetSetByName(string name, out IList<string> existing)
        {
            FilteredElementCollector collector = new FilteredElementCollector(_doc);
            collector.OfClass(typeof(ViewSheetSet));
            IList<Element> e = collector.ToElements();
            existing = new List<string>(); 
            if (e == null)
                return null;
            Element doit = e.Where((l) => l.Name.ToUpper() == name.ToUpper()).FirstOrDefault();
            existing = e.Select((v) => v.Name).ToList();
            if (doit != null)
            {
                Autodesk.Revit.DB.ViewSheetSet vs = doit as Autodesk.Revit.DB.ViewSheetSet;
                return RevitUtils.GetViewSetCopy(_doc, vs.Views);
            }
            return null;
        }

        /// <summary>
        /// Returns the input untouched unless sort parameters are configured. Otherwise
        /// GetSortedViewTable builds the table, PopulateViewTable adds one row per view, and
        /// NaturalSortRowComparer sorts the rows over the sort columns. The sorted ElementIds are
        /// then mapped back to the original View objects.
        /// </summary>
        private IList<View> getSortedViews(IList<View> views)
        {

            if (string.IsNullOrEmpty(_sheetOrderParameter) || _sheetOrderParameter.ToUpper() == "ID")
            {
                if (_log != null)
                {
                    _log("There is no specified Sheet Order"); 
                }
                return views; 
            }

            DataTable dt = GetSortedViewTable(views, _sheetOrderParameter); 

            PopulateViewTable(dt, views); 
            // Columns keep the order given in _sheetOrderParameter, minus any skipped for an
            // unhandled storage type, and that order is what the comparer receives.
            List<String> cols = new List<string>(); 
            foreach (DataColumn c in dt.Columns) 
            {
                if (c.ColumnName != "ElementId")
                {
                    cols.Add(c.ColumnName); 
                }
            }

            // perform the sorting now
            if (null != _log)
            {
                _log("Sorting by " + _sheetOrderParameter); 
            }

            List<View> sorted = new List<View>();
            List<DataRow> drows = new List<DataRow>(); 
            foreach (DataRow r in dt.Rows)
            {
                drows.Add(r); 
            }
            NaturalSortRowComparer ssc = new NaturalSortRowComparer(cols); 
            drows.Sort(ssc); 
            // r[0] is the ElementId column because GetSortedViewTable adds it first; the stored
            // long is turned back into an ElementId and looked up in the input list.
            foreach (ElementId id in drows.Select((r) => new ElementId((long)r[0])).ToList())
            {
                View sortedView = views.FirstOrDefault((v) => v.Id == id); 
                if (sortedView == null)
                {
                    throw new ApplicationException("Bad View Sorting. Couldn't find original elementId: " + id?.ToString()); 
                }
                sorted.Add(sortedView);
                if (sortedView is ViewSheet)
                {
                    _log?.Invoke("  Sorted Sheet: " + (sortedView as ViewSheet).SheetNumber + ": " + sortedView.ViewName(_doc));
                }
                else
                {
                    _log?.Invoke("  Sorted View Name: " + (sortedView.ViewName(_doc)));
                }
            }
            return sorted;
        }

        /// <summary>
        /// Adds one row per view in input order: ElementId first, then each sort column from the
        /// view's LookupParameter value, converted to suit the column type. A cell can remain
        /// DBNull, for example when text in a double column does not parse.
        /// </summary>
        internal void PopulateViewTable(DataTable dt, IList<View> views)
        {
            foreach (View v in views)
            {
                DataRow r = dt.NewRow();
                r["ElementId"] = v.Id.AsLong(); 
                // The row is added before its sort columns are filled; later assignments still
                // update that same row in the table.
                dt.Rows.Add(r); // add the view/sheet row to the table

                foreach (DataColumn c in dt.Columns)
                {
                    if (c.ColumnName == "ElementId")
                    {
                        continue; 
                    }
                    Parameter sortOn = v.LookupParameter(c.ColumnName);

                    if (sortOn != null && sortOn.HasValue)
                    {
                        switch (sortOn.StorageType)
                        {
                            case StorageType.Double:
                                r[c.ColumnName] = sortOn.AsDouble(); 
                                break; 
                            case StorageType.Integer:
                                r[c.ColumnName] = sortOn.AsInteger();
                                break;
                            case StorageType.ElementId:
                                // An unset element reference stores "(none)", and continue moves
                                // to the next column. Otherwise the referenced element's name is
                                // stored, so sorting on a level reference compares level names.
                                ElementId eid = sortOn.AsElementId(); 
                                if (eid == ElementId.InvalidElementId)
                                {
                                    r[c.ColumnName] = "(none)"; 
                                    continue;
                                }
                                Element e = _doc.GetElement(eid); 
                                string ename = e.Name;
                                r[c.ColumnName] = ename;
                                break;
                            case StorageType.String:
                                // Text parameters follow the column type chosen in
                                // GetSortedViewTable: string columns take the raw text, and double
                                // columns take the parsed number. "12.5" becomes 12.5, while "A12"
                                // fails to parse and the cell stays DBNull.
                                if (c.DataType == typeof(string))
                                {
                                    r[c.ColumnName] = sortOn.AsString();
                                }
                                if (c.DataType == typeof(double))
                                {
                                    double n = -1; 
                                    if (!double.TryParse(sortOn.AsString(), out n))
                                    {
                                        continue;
                                    }
                                    r[c.ColumnName] = n; 
                                }
                                break;
                            default:
                                break; 
                        }
                    }
                    else
                    {
                        // Views lacking the parameter or its value get a fill value by column
                        // type: an empty string, int.MaxValue or 99999999.
                        if (c.DataType == typeof(string))
                        {
                            r[c.ColumnName] = string.Empty ; 
                        }
                        if (c.DataType == typeof(int))
                        {
                            r[c.ColumnName] = int.MaxValue;
                        }
                        if (c.DataType == typeof(double ))
                        {
                            r[c.ColumnName] = 99999999d;
                        }
                    }
                }
                
            }
        }


        /// <summary>
        /// Builds an empty table: a long ElementId column first, then one column per trimmed name
        /// in sheetOrderParam. Each column's type comes from the storage type of that parameter in
        /// the first view that has it, so "Sheet Number, Page" gives ElementId, "Sheet Number" and
        /// "Page". A name found in no view throws; other storage types are logged and get no
        /// column.
        /// </summary>
        internal DataTable GetSortedViewTable( IList<View> views, string sheetOrderParam)
        {

            string[] sortParams = sheetOrderParam.Split(',');
            for (int i = 0; i < sortParams.Length; i++)
            {
                sortParams[i] = sortParams[i].Trim(); 
            }

            DataTable dt = new DataTable(); 

            // add a column for the element id
            dt.Columns.Add("ElementId", typeof(long)); 
            // add a column for each item to sort on

            foreach (string parm in sortParams)
            {
                Parameter paramToUse = findParameterInAnyView(views, parm);
                if (paramToUse == null)
                {
                    throw new ApplicationException("The sheet order parameter: " + parm + " was not found in any considered view!");
                }
                Type type = null;
                switch (paramToUse.StorageType)
                {
                    case StorageType.Double:
                        type = typeof(double);
                        break;
                    case StorageType.Integer:
                        type = typeof(int);
                        break;
                    case StorageType.ElementId:
                        // Element references are compared by the referenced element's name, which
                        // PopulateViewTable stores as text.
                        type = typeof(string);
                        break;
                    case StorageType.String:
                        if (views.AreAllParametersNumeric(parm, _log))
                        {
                            type = typeof(double); // we want to sort this element numerically, not by natural string sorting or alpha sorting
                        }
                        else
                        {
                            type = typeof(string);
                        }
                        break;
                    default:
                        if (null != _log)
                        {
                            _log("Unable to deal with parameter: " + parm + " storage type: " + paramToUse.StorageType.ToString());
                        }
                        continue;
                }
                dt.Columns.Add(parm, type);
            }
            return dt; 
        }

        /// <summary>
        /// Returns the parameter from the first view, in list order, that has one with this exact
        /// name; that one view alone decides the column type. The note is logged only when at least
        /// two views were passed over first.
        /// </summary>
        private Parameter findParameterInAnyView(IList<View> views, string parm)
        {
            int skippedViews = 0; 
           foreach (View v in views)
            {
                Parameter p = v.GetParameters(parm).FirstOrDefault();
                if (null != p)
                {
                    if (skippedViews > 1)
                    {
                        _log?.Invoke("NOTE: Needed to scan " + skippedViews + " views before finding the " + parm + " parameter"); 
                    }
                    return p; 
                }
                skippedViews++; 
            }
            return null; 
        }

        /// <summary>
        /// Text with "=" is either a revision selector or a parameter expression; other text is
        /// taken as a saved View/Sheet set name. For "Revision Number=LATEST" the latest revision
        /// is used, "LATESTISSUED" picks the latest issued one, and anything else is looked up as
        /// an exact number.
        /// </summary>
        private IList<View> getSpecificViewSheetSetViews(string name)
        {
            if (name.Contains('='))
            {
                // Splits on every "=", but only the first two pieces are read; the revision value
                // is compared after Trim and ToUpper for the keywords, though the untrimmed text
                // goes to GetRevisionByNumber.
                string[] expressionparts = name.Split('='); 
                if (expressionparts[0].Trim().ToUpper() == "REVISION NUMBER")
                {
                    _log?.Invoke("Retrieving Revision: " + expressionparts[1]); 
                    Autodesk.Revit.DB.Revision r = null;
                    if (expressionparts[1].ToUpper().Trim() == "LATEST")
                    {
                        r = RevitUtils.GetLatestRevision(_doc, false); 
                        if (null == r)
                        {
                            throw new ApplicationException("No Revision was found to use as the latest"); 
                        }
                        _log?.Invoke("Requested Latest Revision: " + r.RevisionNumber + " Issued: " + r.Issued + " Issued By: " + r.IssuedBy + " Date: " + r.RevisionDate);
                    }
                    else if (expressionparts[1].ToUpper().Trim() == "LATESTISSUED")
                    {
                        r = RevitUtils.GetLatestRevision(_doc, true);
                        if (null == r)
                        {
                            throw new ApplicationException("No Revision was found to use as the latest issued revision");
                        }
                        _log?.Invoke("Requested Latest Issued Revision: " + r.RevisionNumber + " Issued By: " + r.IssuedBy + " Date: " + r.RevisionDate);
                    }
                    else
                    {
                        r = RevitUtils.GetRevisionByNumber(_doc, expressionparts[1]);
                        if (null == r)
                        {
                            throw new ApplicationException("The revision: " + expressionparts[1] + " does not exist in model " + _title);
                        }
                    }
                    IList<View> views = RevitUtils.GetViewsByRevision(r, true);
                    _log?.Invoke("Retrieved " + views.Count + " views/sheets associated with Revision Number: " + r.RevisionNumber);
                    return views; 
                }
                else
                {
                    _log?.Invoke("Retrieving views that match expression: " + name);
                    IList<View> views = GetViewsFromExpression(_doc, name);
                    _log?.Invoke("Retrieved " + views.Count + " view(s) that matched the expression: " + name);
                    return views;
                }

            }

            // getOrderedList asks GetSpecificViewSheetSets to throw on a missing name, so an
            // unknown set name raises the ClarityException from there.
            List<View> ordered = getOrderedList(name);
            if (ordered != null)
            {
                return ordered;
            }

            ViewSheetSet vs = GetSpecificViewSheetSets(name, true);
            if (vs == null)
            {
                return null;
            }
            List<View> views2 = new List<View>();
            foreach (View o in vs.Views)
            {
                if (o.CanBePrinted)
                {
                    View v = o; 
                    v = _doc.GetElement(o.Id) as View; 
                    _log?.Invoke("Retrieved View: " + o.GetType().Name + " Id: " + o.Id?.ToString() + ": " + o.Name + "  but converted it into a " + v.GetType().Name);
                    views2.Add(v);
                }
            }
            return views2;
        }

        /// <summary>
        /// Returns the views in the order saved in the set via OrderedViewList; as a side effect of
        /// GetSpecificViewSheetSets, the set is recorded in _namedSet and _namedSheetSet.
        /// </summary>
        private List<View> getOrderedList(string name)
        {
            ViewSheetSet vs = GetSpecificViewSheetSets(name, true);
            if (vs == null)
            {
                return null;
            }
            IReadOnlyList<View> ordered = vs.OrderedViewList;
            List<View> o = new List<View>();
            o.AddRange(ordered);
            _log?.Invoke($"Retrieved Ordered View List of {ordered.Count} views in '{name}' sheet set.");
            return o; 
        }

        /// <summary>
        /// Keeps sheets that can be printed and are not placeholders. When the model has sheets but
        /// none qualify, it falls back to getAllPrintableViewsList, which may return null. A model
        /// with no sheets at all returns null without the fallback.
        /// </summary>
        private IList<View> getAllSheets()
        {
            FilteredElementCollector collector = new FilteredElementCollector(_doc);
            collector.OfCategory(BuiltInCategory.OST_Sheets); // include only sheets
            IList<Element> sheets = collector.ToElements();
            if (sheets == null || sheets.Count == 0)
            {
                return null;
            }

            List<ViewSheet> ss = sheets.Cast<ViewSheet>().ToList();
            List<View> vs = new List<View>(); 
            foreach (ViewSheet s in ss)
            {
                if (s.CanBePrinted && !s.IsPlaceholder)
                {
                    vs.Add(s as View); 
                }
            }
            if (vs.Count == 0)
            {
                return getAllPrintableViewsList(); 
            }
            return vs;
        }

        /// <summary>
        /// Returns every view of any type whose CanBePrinted is true, or null when the model has no
        /// views or none can be printed.
        /// </summary>
        private IList<View> getAllPrintableViewsList()
        {
            FilteredElementCollector collector = new FilteredElementCollector(_doc);
            collector.OfClass(typeof(Autodesk.Revit.DB.View));
            IList<Element> sheets = collector.ToElements();
            if (sheets == null || sheets.Count == 0)
            {
                return null;
            }

            List<View> ss = sheets.Cast<Autodesk.Revit.DB.View>().ToList();
            List<View> vs = new List<View>();
            foreach (View s in ss)
            {
                if (s.CanBePrinted)
                {
                    vs.Add(s as View);
                }
            }
            if (vs.Count == 0) // didn't find at least one item that was printable 
            {
                return null;
            }
            return vs;
        }

    }
}
