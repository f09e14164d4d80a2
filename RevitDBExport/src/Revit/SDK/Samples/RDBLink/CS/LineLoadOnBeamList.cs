/*
 * Exports line loads whose host is structural framing, one row per load with the load's and the
 * host beam's unique ids and the document id.
 */
using System.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Structure;

namespace Revit.SDK.Samples.RDBLink.CS
{
    public class LineLoadOnBeamList : NonCreatableElementList
    {

        protected override bool CanAppend(Element element)
        {
            LineLoad ll = element as LineLoad;
            if (ll != null)
            {
                // The host is found through the helper; loads with no host, or with a host of any
                // other category, are left out.
                Element ourBeam = Telsavia.RevitTaskPlugins.RevitAPIVersionHelper.GetHostedElement(ll);
                if (ourBeam != null)
                {
                    return ElementList.GetCategoryId(ourBeam) == BuiltInCategory.OST_StructuralFraming;
                }
            }

            return false;
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            LineLoad ll = element as LineLoad;

            row[APIObjectList.ColumnRes("ColN_CST_LineLoadId")] = ElementList.GetUniqueIdValue(ll);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            // The host is looked up again here rather than kept from CanAppend.
            Element ourBeam = Telsavia.RevitTaskPlugins.RevitAPIVersionHelper.GetHostedElement(ll);
            if (ourBeam != null)
            {
                row[APIObjectList.ColumnRes("ColN_CST_BeamId")] = ElementList.GetUniqueIdValue(ourBeam);
            }
            else
            {
                // When no host is found, the beam column gets -1 instead of an id.
                row[APIObjectList.ColumnRes("ColN_CST_BeamId")] = -1;
            }
        }
    }
}
