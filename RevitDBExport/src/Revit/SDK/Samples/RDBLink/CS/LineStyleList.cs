/*
 * Exports the line styles of the active document, the subcategories of its Lines category, into a
 * DataTable with one row per subcategory. Rows are keyed by a string of the document id and the
 * category id, so Export updates a matching row or adds a new one. Each row gets the weight,
 * pattern id and name, and a color name. CollectGarbageRows needs Export to have set DataTable
 * first. It then uses FindCorrespondingObject to flag rows of the active document whose line style
 * no longer resolves.
 */
using Autodesk.Revit.DB;
using Clarity.RevitTaskUtils;
using RevitDBExport;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using Color = System.Drawing.Color;
using System.Linq;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// Class to contain collected Linestyle information
    /// </summary>
    public class LineStyleList : APIObjectList
    {
        public LineStyleList()
        {
            // nothing to do, everything is handled at the base class.
        }


        public override void Export(DataTable dataTable)
        {

            if (dataTable == null)
                return;

            DataTable = dataTable;

            try
            {
                Category canonicalLines = Category.GetCategory(ActiveDocument, BuiltInCategory.OST_Lines);

                // Keeps only the KnownColor values after Transparent up to YellowGreen in enum
                // order, which leaves out the system colors. It uses a lookup because several
                // names share one ARGB value, such as Aqua and Cyan.
                ILookup<int, Color> colorLookup = Enum.GetValues(typeof(KnownColor))
                    .Cast<KnownColor>()
                    .Where(c => c > KnownColor.Transparent && c <= KnownColor.YellowGreen)
                    .Select(Color.FromKnownColor)
                    .ToLookup(c => c.ToArgb());


                foreach (Category cat in canonicalLines.SubCategories)
                {
                    // If ActiveDocumentIdString were "7" and the category id 123, the key is
                    // "7:123". FindCorrespondingObject parses the id back from the text after the
                    // last colon.
                    string uniqueId = ActiveDocumentIdString + ":" + cat.Id.ToString();
                    DataRow curRow = FindCorrespondingRow(uniqueId);
                    if (curRow == null)
                    {
                        curRow = dataTable.NewRow();
                        curRow[ColumnRes("ColN_CST_UniqueId")] = uniqueId;
                        dataTable.Rows.Add(curRow);
                    }

                    curRow[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;

                    curRow[ColumnRes("ColN_CST_Id")] = cat.Id.AsLong();

                    curRow[ColumnRes("ColN_CST_Name")] = cat.Name;

                    int? weight = cat.GetLineWeight(GraphicsStyleType.Projection);
                    // When no projection weight is set, -1 is stored.
                    curRow[ColumnRes("ColN_CST_Weight")] = weight.HasValue ? weight.Value : -1;

                    ElementId patternId = cat.GetLinePatternId(GraphicsStyleType.Projection);
                    curRow[ColumnRes("ColN_CST_PatternId")] = patternId.AsLong();

                    Element pattern = ActiveDocument.GetElement(patternId);
                    curRow[ColumnRes("ColN_CST_PatternName")] = ((pattern is null) ? "" : pattern.Name);

                    // A null or invalid category color falls back to black.
                    Color lineColor = Color.Black;
                    if (cat.LineColor != null && cat.LineColor.IsValid)
                    {
                        lineColor = Color.FromArgb(cat.LineColor.Red, cat.LineColor.Green, cat.LineColor.Blue);
                    }
                    // A color of 255,0,0 matches the known color named "Red". A color of 18,52,86
                    // matches none, so its Name gives the ARGB hex "ff123456". First() picks the
                    // earliest matching name in enum order.
                    if (colorLookup.Contains(lineColor.ToArgb()))
                    {
                        // If it is a known color (<27 covers a few that are considered colors but that we wouldn't want to export) then use that.
                        curRow[ColumnRes("ColN_CST_LineColor")] = colorLookup[lineColor.ToArgb()].First().Name;
                    }
                    else
                    {
                        curRow[ColumnRes("ColN_CST_LineColor")] = lineColor.Name;
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.WriteException("Exception reading LineStyle data. ActiveDocumentPath: " + ActiveDocumentPath, exc);
            }
        }

        /// <summary>
        /// Find any rows that are both from this document and are not in it anymore.
        /// </summary>
        public override List<DataRow> CollectGarbageRows()
        {
            // Before Export has set DataTable, there is nothing to check.
            if (DataTable == null)
                return new List<DataRow>();

            string modelRefIdColName = ColumnRes("ColN_CST_ModelReferenceId");

            List<DataRow> garbageRows = new List<DataRow>();
            foreach (DataRow dataRow in DataTable.Rows)
            {
                if (dataRow[ColumnRes("ColN_CST_UniqueId")] != null)
                {
                    object modelRefId = dataRow[modelRefIdColName];
                    // Only rows of the active document are candidates, so rows from other models
                    // are never removed here.
                    if (modelRefId != null && (int)modelRefId == ActiveDocumentId)
                    {
                        if (FindCorrespondingObject(dataRow) == null)
                        {
                            garbageRows.Add(dataRow);
                        }
                    }
                }
            }
            return garbageRows;
        }

        public override object FindCorrespondingObject(DataRow dataRow)
        {
            string uniqueId = (string)dataRow[ColumnRes("ColN_CST_UniqueId")];
            // Rows of other documents never resolve, so the call returns null for them.
            if ((int)dataRow[ColumnRes("ColN_CST_ModelReferenceId")] != ActiveDocumentId)
            {
                return null;
            }
            // For a key of "7:-2000051", this parses -2000051. CollectGarbageRows treats a null
            // result as a line style that is gone.
            ElementId bic = new ElementId(long.Parse(uniqueId.Split(':').Last()));

            return Category.GetCategory(ActiveDocument, bic);
        }

        protected override object[] GetPrimaryKeyValues(object apiObject, TableInfo table)
        {
            // The API object itself is the single primary key value.
            return new object[] { apiObject };
        }
    }
}
