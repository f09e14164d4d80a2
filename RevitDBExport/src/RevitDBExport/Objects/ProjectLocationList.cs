/*
 * Turns project locations into data rows. CanAppend admits only ProjectLocation elements.
 * PopulateDbRow writes the identity columns, the name, the unique id of the related site location
 * and the position measured at the model origin.
 */
using Autodesk.Revit.DB;
using System;
using System.Data;
using RevitLinkAPI = Revit.SDK.Samples.RDBLink.CS;

namespace RevitDBExport.Objects
{
    /// <summary>
    /// A collection of ProjectLocations
    /// </summary>
    public class ProjectLocationList : AlternateElementList
    {
        /// <summary>
        /// Determines if the element parameter is a desired type that should be appended to the list 
        /// </summary>
        /// <param name="element">The Project Location</param>
        /// <returns></returns>
        protected override bool CanAppend(Autodesk.Revit.DB.Element element)
        {
            // Type test by cast; any other element, and null, is rejected.
            return element as Autodesk.Revit.DB.ProjectLocation != null;
        }

        /// <summary>
        /// Populates a data entity row from a source element
        /// </summary>
        /// <param name="element">The source element</param>
        /// <param name="row">The result</param>
        protected override void PopulateDbRow(Autodesk.Revit.DB.Element element, DataRow row)
        {
            var projLoc = element as Autodesk.Revit.DB.ProjectLocation;

            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_UniqueId")] = RevitLinkAPI.ElementList.GetUniqueIdValue(element);
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = RevitLinkAPI.APIObjectList.ActiveDocumentId;
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = RevitLinkAPI.ElementList.GetElementId(element);
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_Name")] = projLoc.Name;
            // Only a location named exactly "DefaultLocation" gets a null site link; every other
            // location stores its site location's unique id.
            if (projLoc.Name == "DefaultLocation")
            {
                row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_SiteLoc")] = DBNull.Value;
            }
            else
            {
                row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_SiteLoc")] = RevitLinkAPI.ElementList.GetUniqueIdValue(projLoc.GetSiteLocation());
            }
            // The position is taken at XYZ.Zero, so the angle and offsets describe that origin
            // point.
            var position = projLoc.GetProjectPosition(XYZ.Zero);
            // The angle is converted from radians to degrees before storing; an angle of about
            // 0.7854 is stored as 45, while the offsets and elevation are stored as returned.
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_Angle")] = position.Angle * 180.0 / Math.PI;
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_EastWest")] = position.EastWest;
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_NorthSouth")] = position.NorthSouth;
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_Elevation")] = position.Elevation;
        }
    }
}
