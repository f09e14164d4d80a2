/*
 * Exports the grids of the active document, one row per grid, holding its identity, type, workset,
 * pinned and monitoring state and its direction angle. Each row is keyed by the element's unique
 * id and tagged with the active document's id, which keeps the rows of different models apart.
 */
using System;
using System.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using System.Windows.Forms;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// Class of Grid ElementList (non-creatable)
    /// </summary>
    public class GridInstanceList : NonCreatableElementList
    {
        protected override bool CanAppend(Element element)
        {
            return element is Grid;
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            Grid grid = element as Grid;

            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = ElementList.GetUniqueIdValue(element);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = ElementList.GetElementId(element);

            row[APIObjectList.ColumnRes("ColN_CST_Name")] = grid.Name;
            row[APIObjectList.ColumnRes("ColN_BP_SYMBOL_ID_PARAM")] = ElementList.GetUniqueIdValueByParameter(element, BuiltInParameter.ELEM_TYPE_PARAM);
            row[APIObjectList.ColumnRes("ColN_CST_IsCurve")] = grid.IsCurved;
            // The workset number is prefixed with the document id, so document 7 and workset 12
            // give "7:12", and the same workset number in different models gives different values.
            row[APIObjectList.ColumnRes("ColN_CST_WorksetId")] = APIObjectList.ActiveDocumentId.ToString() + ":" + grid.WorksetId.IntegerValue.ToString();
            row[APIObjectList.ColumnRes("ColN_CST_IsPinned")] = grid.Pinned;
            row[APIObjectList.ColumnRes("ColN_CST_IsMonitoringLink")] = grid.IsMonitoringLinkElement();

            // Curved grids, and straight grids whose curve is not a Line, keep angle 0. AngleTo is
            // unsigned, so a grid along either Y direction gives 90.00 and one pointing along -X
            // gives 180.00.
            double angle = 0;
            if (false == grid.IsCurved)
            {
                {
                    Line l = grid.Curve as Line;
                    if (null != l)
                    {
                        angle = l.Direction.AngleTo(XYZ.BasisX);
                        angle = angle * 180 / Math.PI;
                        angle = Math.Round(angle, 2);
                    }
                }
            }
            row[APIObjectList.ColumnRes("ColN_CST_Angle")] = angle;
        }
    }
}
