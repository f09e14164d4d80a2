/*
 * Filters a sequence of Revit views down to the sheets whose sheet number appears in the given
 * list. It returns a new list in input order. Any view that is not a ViewSheet makes the whole
 * call throw a ClarityException rather than being skipped.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using Telsavia.PluginAPI;
using Microsoft.Win32;

namespace Telsavia.RevitTaskPlugins
{
    public static class RevitViewExtensions
    {
        public static IEnumerable<View> FilterBySheetNumbers(this IEnumerable<View> views, IList<string> sheetNumbers)
        {
            IList<View> newViews = new List<View>();
            foreach (var v in views)
            {
                if (v is ViewSheet)
                {
                    if (sheetNumbers.Contains((v as ViewSheet).SheetNumber))
                    {
                        newViews.Add(v);
                    }
                }
                else
                {
                    // The exception ends the loop at the first non-sheet view, so any sheets
                    // already collected are discarded.
                    throw new ClarityException("Incorrect type for divided view conversion to view: " + v.GetType().Name);
                }

            }
            return newViews;
        }
    }
}
