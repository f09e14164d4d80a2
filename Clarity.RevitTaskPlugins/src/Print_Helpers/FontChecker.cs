/*
 * Reports, for each text note in the given views, whether the font of its type is installed on the
 * machine running the task. It first builds a lowercase list of installed font family names and
 * logs that list. It then walks each view's text notes in the Revit document and logs one
 * availability line per note through the callback passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Linq;
using Autodesk.Revit.DB;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    class FontChecker
    {
        private Action<string, bool> _log;
        private Document _doc;

        public FontChecker(Document doc, Action<string,bool> log)
        {
            _log = log;
            _doc = doc;
        }

        internal void CheckInModel(IList<View> viewsToPrint)
        {
            List<string> installedFontNames = new List<string>();

            using (InstalledFontCollection fontsCollection = new InstalledFontCollection())
            {
                foreach (System.Drawing.FontFamily fontFamily in fontsCollection.Families)
                {
                    // GetName(0) takes the neutral-language family name. Lowercasing it here and
                    // lowercasing the note's font below makes the comparison ignore case.
                    installedFontNames.Add(fontFamily.GetName(0).ToLower());
                }

                _log?.Invoke($"Installed fonts: " + string.Join(", ", installedFontNames), true);
            }

            foreach (View view in viewsToPrint)
            {
                // The collector is scoped to the view id, so it only returns elements visible in
                // that view, and a note shown in several views is reported once per view.
                FilteredElementCollector collector = new FilteredElementCollector(_doc, view.Id);
                var elements = collector.OfCategory(BuiltInCategory.OST_TextNotes).ToList();

                foreach (Element element in elements)
                {
                    TextNote tn = element as TextNote;
                    if (tn != null)
                    {
                        var typeId = tn.GetTypeId();
                        // Notes without a valid type, or whose type is not a TextNoteType, are
                        // skipped without logging.
                        if (typeId != ElementId.InvalidElementId)
                        {
                            var tnType = _doc.GetElement(typeId) as Autodesk.Revit.DB.TextNoteType;
                            if (tnType != null)
                            {
                                var fontName = tnType.LookupParameter("Text Font").AsString();
                                if (installedFontNames.Contains(fontName.ToLower()))
                                {
                                    _log?.Invoke(string.Format("Font {0} IS available on this task server and is used in a text note in view: {1}",
                                        fontName, view.Name), false);
                                }
                                else
                                {
                                    _log?.Invoke(string.Format("Font {0} is not available on this task server and is used in a text note in view: {1}",
                                        fontName, view.Name), false);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
