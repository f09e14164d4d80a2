/*
 * Turns dimension types into data rows. CanAppend admits only DimensionType elements, and
 * PopulateDbRow then writes the id, model reference, name, style and unit label into columns whose
 * names come from ColumnRes lookups.
 */
using System.Data;
using RevitLinkAPI = Revit.SDK.Samples.RDBLink.CS;

namespace RevitDBExport.Objects
{
    /// <summary>
    /// A collection of dimension styles.
    /// </summary>
    public class DimStyleList : AlternateElementList
    {
        /// <summary>
        /// Determines if the element parameter is a desired type that should be appended to the list
        /// </summary>
        /// <param name="element">The dimension type</param>
        /// <returns></returns>
        protected override bool CanAppend(Autodesk.Revit.DB.Element element)
        {
            // Type test by cast; any other element, and null, is rejected.
            return element as Autodesk.Revit.DB.DimensionType != null;
        }

        /// <summary>
        /// Populates a data entity row from a source element
        /// </summary>
        /// <param name="element">The source element</param>
        /// <param name="row">The result</param>
        protected override void PopulateDbRow(Autodesk.Revit.DB.Element element, DataRow row)
        {
            // The cast depends on CanAppend having filtered to dimension types; for any other
            // element dimType would be null and the style line would throw.
            var dimType = element as Autodesk.Revit.DB.DimensionType;
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_UniqueId")] = RevitLinkAPI.ElementList.GetUniqueIdValue(element);
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = RevitLinkAPI.APIObjectList.ActiveDocumentId;
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_Id")] = RevitLinkAPI.ElementList.GetElementId(element);
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_Name")] = element.Name;
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_StyleType")] = dimType.StyleType.ToString();
            // The unit column holds the readable label of the spec type rather than its
            // identifier.
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_UnitType")] = Autodesk.Revit.DB.LabelUtils.GetLabelForSpec(dimType.GetSpecTypeId());
        }
    }
}
