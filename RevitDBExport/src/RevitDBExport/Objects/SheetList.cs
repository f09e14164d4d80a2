/*
 * Turns sheets into data rows. CanAppend keeps only ViewSheet elements. PopulateDbRow writes the
 * fixed identity columns and the built-in sheet parameters, all read as strings except the
 * scheduled flag, which is read as an int, and then the placeholder flag. It ends by filling any
 * custom columns from the inherited TableInfo, matching each column to a parameter by its
 * definition name.
 */
using System.Data;
using RevitLinkAPI = Revit.SDK.Samples.RDBLink.CS;

namespace RevitDBExport.Objects
{
    /// <summary>
    /// A collection of Sheets.
    /// </summary>
    public class SheetList : AlternateElementList
    {
        /// <summary>
        /// Determines if the element parameter is a desired type that should be appended to the list
        /// </summary>
        /// <param name="element">The sheet</param>
        /// <returns></returns>
        protected override bool CanAppend(Autodesk.Revit.DB.Element element)
        {
            // Type test by cast; any other element, and null, is rejected.
            return element as Autodesk.Revit.DB.ViewSheet != null;
        }

        /// <summary>
        /// Populates a data entity row from a source element
        /// </summary>
        /// <param name="element">The source element</param>
        /// <param name="row">The result</param>
        protected override void PopulateDbRow(Autodesk.Revit.DB.Element element, DataRow row)
        {
            // The cast depends on CanAppend having filtered to sheets; sheet is used only for the
            // placeholder flag.
            var sheet = element as Autodesk.Revit.DB.ViewSheet;

	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_UniqueId")] = RevitLinkAPI.ElementList.GetUniqueIdValue(element);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = RevitLinkAPI.APIObjectList.ActiveDocumentId;
			// The element id goes into the ID_PARAM column, as in the site and project location
			// lists; DimStyleList uses the Id column instead.
			row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = RevitLinkAPI.ElementList.GetElementId(element);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_SHEET_NAME")] = RevitLinkAPI.ElementList.GetParameterValueString(element, Autodesk.Revit.DB.BuiltInParameter.SHEET_NAME);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_SHEET_NUMBER")] = RevitLinkAPI.ElementList.GetParameterValueString(element, Autodesk.Revit.DB.BuiltInParameter.SHEET_NUMBER);
	        // SHEET_SCHEDULED is read through the int getter, unlike the string reads around it.
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_SHEET_SCHEDULED")] = RevitLinkAPI.ElementList.GetParameterValueInt(element, Autodesk.Revit.DB.BuiltInParameter.SHEET_SCHEDULED);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_SHEET_APPROVED_BY")] = RevitLinkAPI.ElementList.GetParameterValueString(element, Autodesk.Revit.DB.BuiltInParameter.SHEET_APPROVED_BY);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_SHEET_CHECKED_BY")] = RevitLinkAPI.ElementList.GetParameterValueString(element, Autodesk.Revit.DB.BuiltInParameter.SHEET_CHECKED_BY);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_SHEET_CURRENT_REVISION")] = RevitLinkAPI.ElementList.GetParameterValueString(element, Autodesk.Revit.DB.BuiltInParameter.SHEET_CURRENT_REVISION);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_SHEET_CURRENT_REVISION_DATE")] = RevitLinkAPI.ElementList.GetParameterValueString(element, Autodesk.Revit.DB.BuiltInParameter.SHEET_CURRENT_REVISION_DATE);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_SHEET_CURRENT_REVISION_DESCRIPTION")] = RevitLinkAPI.ElementList.GetParameterValueString(element, Autodesk.Revit.DB.BuiltInParameter.SHEET_CURRENT_REVISION_DESCRIPTION);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_SHEET_CURRENT_REVISION_ISSUED")] = RevitLinkAPI.ElementList.GetParameterValueString(element, Autodesk.Revit.DB.BuiltInParameter.SHEET_CURRENT_REVISION_ISSUED);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_SHEET_CURRENT_REVISION_ISSUED_BY")] = RevitLinkAPI.ElementList.GetParameterValueString(element, Autodesk.Revit.DB.BuiltInParameter.SHEET_CURRENT_REVISION_ISSUED_BY);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_SHEET_CURRENT_REVISION_ISSUED_TO")] = RevitLinkAPI.ElementList.GetParameterValueString(element, Autodesk.Revit.DB.BuiltInParameter.SHEET_CURRENT_REVISION_ISSUED_TO);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_SHEET_DRAWN_BY")] = RevitLinkAPI.ElementList.GetParameterValueString(element, Autodesk.Revit.DB.BuiltInParameter.SHEET_DRAWN_BY);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_SHEET_ISSUE_DATE")] = RevitLinkAPI.ElementList.GetParameterValueString(element, Autodesk.Revit.DB.BuiltInParameter.SHEET_ISSUE_DATE);
	        // Stored as the sheet's boolean IsPlaceholder value, not read through a parameter.
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_IsPlaceholder")] = sheet.IsPlaceholder;

            // This second pass over TableInfo covers columns defined beyond the fixed ones written
            // above.
            foreach (var tableInfo in TableInfo)
            {
                // Only custom columns with no built-in parameter are filled, and those named
                // ModelRefId or UniqueId are skipped.
                if (tableInfo.BuiltInParameter == Autodesk.Revit.DB.BuiltInParameter.INVALID && tableInfo is RevitLinkAPI.CustomColumnInfo && !(tableInfo.Name == "ModelRefId" || tableInfo.Name == "UniqueId"))
		        {
			        var param = RevitLinkAPI.ElementList.GetParameterByDefinitionName(element, tableInfo);

                    // The row column here is addressed directly by the TableInfo name, not through
                    // ColumnRes, and GetParameterDdValue converts the parameter's value.
                    row[tableInfo.Name] = GetParameterDdValue (param, tableInfo);
                }
            }


        }
    }
}
