/*
 * Turns Revit Group elements into data table rows. CanAppend accepts only Group instances, and
 * PopulateDbRow writes one row per group with its unique id, the active document id, element id,
 * type and level references, member count, owning view and enclosing group.
 */
namespace Revit.SDK.Samples.RDBLink.CS
{
    using System.Data;
    using Autodesk.Revit;
    using Autodesk.Revit.DB;
    using Document = Autodesk.Revit.DB.Document;
    using Element = Autodesk.Revit.DB.Element;
    using ElementType = Autodesk.Revit.DB.ElementType;
    using Application = Autodesk.Revit.ApplicationServices.Application;
    using RevitProduct = Autodesk.Revit.ApplicationServices.Application;

    /// <summary>
    /// A wrapper that can export a collection of all of the Groups in the document
    /// </summary>
    public class GroupList : NonCreatableElementList
    {
        protected override bool CanAppend(Element element)
        {
            return (element is Group);
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            var g = element as Group;

            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(g);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);
            row[APIObjectList.ColumnRes("ColN_BP_SYMBOL_ID_PARAM")] = GetUniqueIdValueByParameter(element, BuiltInParameter.SYMBOL_ID_PARAM);
            row[APIObjectList.ColumnRes("ColN_BP_GROUP_LEVEL")] = GetUniqueIdValueByParameter(g, BuiltInParameter.GROUP_LEVEL);
            // Stores the number of member ids the group reports, for example 3 for a group of
            // three walls.
            row[APIObjectList.ColumnRes("ColN_CST_NumMembers")] = g.GetMemberIds().Count;
            // Only view-specific groups belong to a single view, so only they record the owner
            // view's unique id; model groups leave the column null.
            if(element.ViewSpecific)
            {
                row[APIObjectList.ColumnRes("ColN_CST_DetailGroupView")] = GetUniqueIdValue(element.OwnerViewId);
            }
            else
            {
                row[APIObjectList.ColumnRes("ColN_CST_DetailGroupView")] = null;
            }
            // Records the group that contains this group, converted through GetUniqueIdValue from
            // the element's GroupId.
            row[APIObjectList.ColumnRes("ColN_CST_GroupId")] = GetUniqueIdValue(element.GroupId);
        }
    }
}
