/*
 * Turns site locations into data rows. CanAppend admits only SiteLocation elements. PopulateDbRow
 * copies the identity columns, place name, elevation, latitude and longitude, time zone, weather
 * station and geographic coordinate system into columns named through ColumnRes.
 */
using Autodesk.Revit.DB;
using System;
using System.Data;
using RevitLinkAPI = Revit.SDK.Samples.RDBLink.CS;

namespace RevitDBExport.Objects
{
    /// <summary>
    /// A collection of SiteLocations.
    /// </summary>
    public class SiteLocationList : AlternateElementList
    {
        /// <summary>
        /// Determines if the element parameter is a desired type that should be appended to the list
        /// </summary>
        /// <param name="element">The site location</param>
        /// <returns></returns>
        protected override bool CanAppend(Autodesk.Revit.DB.Element element)
        {
            // Type test by cast; any other element, and null, is rejected.
            return element as Autodesk.Revit.DB.SiteLocation != null;
        }

        /// <summary>
        /// Populates a data entity row from a source element
        /// </summary>
        /// <param name="element">The source element</param>
        /// <param name="row">The result</param>
        protected override void PopulateDbRow(Autodesk.Revit.DB.Element element, DataRow row)
        {
            // The cast depends on CanAppend having filtered to site locations; otherwise site
            // would be null and the first property read would throw.
            var site = element as Autodesk.Revit.DB.SiteLocation;

            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_UniqueId")] = RevitLinkAPI.ElementList.GetUniqueIdValue(element);
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = RevitLinkAPI.APIObjectList.ActiveDocumentId;
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = RevitLinkAPI.ElementList.GetElementId(element);
	        row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_Name")] = site.PlaceName;
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_Elevation")] = site.Elevation;
            // Latitude and longitude are multiplied by 180/π before storing; for example, a value
            // of about 1.5708 is stored as 90.
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_Latitude")] = site.Latitude * 180.0 / Math.PI;
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_Longitude")] = site.Longitude * 180.0 / Math.PI;
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_TimeZone")] = site.TimeZone;
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_WeatherStation")] = site.WeatherStationName;
	        // A null or empty coordinate system id is stored as DBNull, so the column holds null
	        // rather than an empty string; the definition below is written as returned, with no
	        // such check.
	        if (string.IsNullOrEmpty(site.GeoCoordinateSystemId))
			{
				row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_GeoCoordSysId")] = DBNull.Value;
			}
	        else
	        {
	        		row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_GeoCoordSysId")] = site.GeoCoordinateSystemId;
	        }
            row[RevitLinkAPI.APIObjectList.ColumnRes("ColN_CST_GeoCoordSysDef")] = site.GeoCoordinateSystemDefinition;
        }
    }
}
