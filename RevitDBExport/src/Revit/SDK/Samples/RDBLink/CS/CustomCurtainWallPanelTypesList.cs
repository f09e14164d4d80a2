/*
 * Decides which elements belong to an export list of wall types and curtain wall panel types, and
 * fills one DataRow for a given element. CanAppend acts as the membership filter. PopulateDbRow
 * first writes fixed identity and built-in parameter columns, then walks TableInfo to fill
 * user-defined columns by parameter name.
 */
using System.Data;

using Autodesk.Revit;

using Autodesk.Revit.DB;

using Autodesk.Revit.UI;

namespace Revit.SDK.Samples.RDBLink.CS
{
    public class CustomCurtainWallPanelTypesList : ElementList
    {
        protected override bool CanAppend(Element element)
        {
            // A WallType is accepted without any category check.
            if (element is WallType)
            {
                return true;
            }
            else if (element.Category != null && element.Category.Id == new ElementId(BuiltInCategory.OST_CurtainWallPanels))
            {
                // Only types pass inside the curtain wall panels category; placed panels share the
                // category but are not ElementType, so they return false here.
                return element is ElementType;
            }
            // Elements with a null Category that are not wall types end up here and are rejected.
            return false;
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            // Identity columns come first: the element's unique id, the active document id and the
            // element id. Each column name is resolved from a resource key through ColumnRes.
            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);
            row[APIObjectList.ColumnRes("ColN_BP_KEYNOTE_PARAM")] = GetParameterValueString(element, BuiltInParameter.KEYNOTE_PARAM);
            row[APIObjectList.ColumnRes("ColN_BP_ALL_MODEL_MODEL")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_MODEL);
            row[APIObjectList.ColumnRes("ColN_BP_ALL_MODEL_MANUFACTURER")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_MANUFACTURER);
            row[APIObjectList.ColumnRes("ColN_BP_ALL_MODEL_TYPE_COMMENTS")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);
            row[APIObjectList.ColumnRes("ColN_BP_ALL_MODEL_URL")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_URL);
            row[APIObjectList.ColumnRes("ColN_BP_ALL_MODEL_DESCRIPTION")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_DESCRIPTION);
            // The assembly code column is filled from the UNIFORMAT_CODE built-in parameter.
            row[APIObjectList.ColumnRes("ColN_BP_ASSEMBLY_CODE")] = GetParameterValueString(element, BuiltInParameter.UNIFORMAT_CODE);
            row[APIObjectList.ColumnRes("ColN_BP_ALL_MODEL_FAMILY_NAME")] = GetParameterValueString(element, BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
            row[APIObjectList.ColumnRes("ColN_BP_ALL_MODEL_TYPE_NAME")] = GetParameterValueString(element, BuiltInParameter.SYMBOL_NAME_PARAM);
            row[APIObjectList.ColumnRes("ColN_BP_WINDOW_TYPE_ID")] = GetParameterValueString(element, BuiltInParameter.WINDOW_TYPE_ID);
            
            row[APIObjectList.ColumnRes("ColN_BP_CASEWORK_FINISH")] = GetParameterValueString(element, BuiltInParameter.CASEWORK_FINISH); 
            row[APIObjectList.ColumnRes("ColN_BP_CURTAIN_WALL_PANELS_CONSTRUCTION_TYPE")] = GetParameterValueString(element, BuiltInParameter.CURTAIN_WALL_PANELS_CONSTRUCTION_TYPE);
            // Cost is the only value in this block read as a double; the other parameters are
            // written as strings.
            row[APIObjectList.ColumnRes("ColN_BP_ALL_MODEL_COST")] = GetParameterValueDouble(element, BuiltInParameter.ALL_MODEL_COST);
            
            // Second pass: columns that are not tied to a built-in parameter are filled by looking
            // the parameter up by its definition name.
            foreach (ColumnInfo ci in TableInfo)
            {
                // A BuiltInParameter cast to -1 marks a column with no built-in parameter. Only
                // CustomColumnInfo entries qualify, and columns named ModelRefId or UniqueId are
                // left out of this pass.
                if ((int)ci.BuiltInParameter == -1 && ci is CustomColumnInfo && ci.Name != "ModelRefId" && ci.Name != "UniqueId")
                {
                    // Look for element parameter first, followed by type parameter if not found.
                    Parameter p = GetParameterByDefinitionName(element, ci);
                    // The found parameter, which may be null, is converted to a column value
                    // according to the column's info.
                    row[ci.Name] = GetParameterDdValue(p, ci);
                }
            }
        }
    }
}
