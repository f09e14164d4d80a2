/*
 * Space variant of SpatialAssociationsList. Its overrides supply the space column resource names,
 * the test for a space on a family instance, the space lookup at a point in the active document,
 * the Space type test, the phases with spaces and the levels carrying OST_MEPSpaces elements. It
 * has the same shape as the room variant, with Space and get_Space in place of Room and get_Room.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using System.Collections.Generic;
using RevitDBExport;

namespace Revit.SDK.Samples.RDBLink.CS
{
    public class SpaceAssociationsList : SpatialAssociationsList
    {
        protected override string GetSpatialDocColumnResource() { return APIObjectList.ColumnRes("ColN_CST_SpaceModelRefId"); }
        protected override string GetSpatialIdColumnResource() { return APIObjectList.ColumnRes("ColN_CST_SpaceId"); }
        protected override string GetSpatialBelowIdColumnResource() { return APIObjectList.ColumnRes("ColN_CST_SpaceBelowId"); }

        protected override bool FamilyHasSpatialElement(FamilyInstance familyInstance, Phase phase)
        {
            // Unlike getSpatialElement, an exception from get_Space is not caught here.
            return null != familyInstance.get_Space(phase);
        }
        protected override SpatialElement GetSpatialElementAtPoint(XYZ linkLocation, Phase phase)
        {
            // The point is looked up in the active document, so it must use that document's
            // coordinates.
            return APIObjectList.ActiveDocument.GetSpaceAtPoint(linkLocation, phase);
        }

        protected override bool isSpatialElementType(Element elem)
        {
            return elem is Space;
        }

        protected override List<Phase> getRelevantPhases()
        {
            return RevitUtilities.Instance.GetPhasesWithSpaces();
        }
        protected override IList<ElementId> getLevelsWithSpatial()
        {
            return RevitUtilities.Instance.GetLevelsWithSpatial(BuiltInCategory.OST_MEPSpaces, APIObjectList.ActiveDocument);
        }

        /// <summary>
        /// Exceptions from get_Space are swallowed, so a failed lookup and "no space in this phase"
        /// both return null.
        /// </summary>
        protected override SpatialElement getSpatialElement(FamilyInstance fi, Phase phase)
        {
            try
            {
                return fi.get_Space(phase);
            }
            catch
            {
                //Do nothing
            }
            return null;
        }
    }
}
