/*
 * Turns Revit GroupType elements into data table rows. CanAppend accepts only GroupType instances,
 * and PopulateDbRow writes each type's ids, category name, family and type names and attached
 * parent name.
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
    /// A wrapper that can export a collection of all of the GroupSymbols in the document
    /// </summary>
    public class GroupTypeList : NonCreatableElementList
    {
        protected override bool CanAppend(Element element)
        {
            return element is GroupType;
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);
            // Types without a category get the literal text "(none)" instead of a null, so this
            // column gets text in both cases.
            row[APIObjectList.ColumnRes("ColN_BP_ELEM_CATEGORY_PARAM")] = element.Category != null ? element.Category.Name : "(none)";
            // Family, type and attached-parent names all go through GetParameterValueString with a
            // built-in parameter, so each column takes whatever that helper returns for a missing
            // parameter.
            row[APIObjectList.ColumnRes("ColN_BP_ALL_MODEL_FAMILY_NAME")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_FAMILY_NAME);
            row[APIObjectList.ColumnRes("ColN_BP_ALL_MODEL_TYPE_NAME")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_TYPE_NAME);
            row[APIObjectList.ColumnRes("ColN_BP_GROUP_ATTACHED_PARENT_NAME")] = GetParameterValueString(element, BuiltInParameter.GROUP_ATTACHED_PARENT_NAME);
        }
    }
}
