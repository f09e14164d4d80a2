using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitDBExport;
using System;
using System.Collections.Generic;
using System.Data;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// Class to contain collected AreaVolume information
    /// </summary>
    public class AreaVolumeList : APIObjectList
    {
        /// <summary>
        /// Area/Volume Settings only exists once per Document - this is handled differently so we can be sure we only ever have one value.
        /// </summary>
        public override List<DataRow> CollectGarbageRows()
        {
            return new List<DataRow>();
        }

        public override void Export(DataTable dataTable)
        {
            DataTable = dataTable;

            DataRow areaVolumeRow = null;
            DataRow[] avDataRows = dataTable.Select(ColumnRes("ColN_CST_ModelRefId") + "=" + ActiveDocumentId.ToString());
            if (avDataRows == null || avDataRows.Length == 0)
            {
                areaVolumeRow = dataTable.NewRow();
                areaVolumeRow[ColumnRes("ColN_CST_ModelRefId")] = ActiveDocumentId;

                dataTable.Rows.Add(areaVolumeRow);
            }
            else
            {
                areaVolumeRow = avDataRows[0];
            }

            try
            {
                AreaVolumeSettings areaVolumeSettings = AreaVolumeSettings.GetAreaVolumeSettings(ActiveDocument);

                areaVolumeRow[ColumnRes("ColN_CST_UniqueId")] = ElementList.GetUniqueIdValue(areaVolumeSettings.Id);
                areaVolumeRow[ColumnRes("ColN_CST_ComputeVolumes")] = areaVolumeSettings.ComputeVolumes;
                areaVolumeRow[ColumnRes("ColN_CST_RoomBoundaryLocation")] = areaVolumeSettings.GetSpatialElementBoundaryLocation(SpatialElementType.Room).ToString();
                areaVolumeRow[ColumnRes("ColN_CST_SpaceBoundaryLocation")] = areaVolumeSettings.GetSpatialElementBoundaryLocation(SpatialElementType.Space).ToString();
                areaVolumeRow[ColumnRes("ColN_CST_AreaBoundaryLocation")] = areaVolumeSettings.GetSpatialElementBoundaryLocation(SpatialElementType.Area).ToString();
            }
            catch (Exception ex)
            {
                Logger.WriteException("Error occurred checking Area/Volume Settings?", ex);
            }
        }

        public override object FindCorrespondingObject(DataRow dataRow)
        {
            // Area/Volume Settings only exists once per Document - this is handled differently so we can be sure we only ever have one value.
            return null;
        }

        /// <summary>
        /// Should only ever be one of these for the entire document...
        /// </summary>
        protected override object[] GetPrimaryKeyValues(object apiObject, TableInfo table)
        {
            Element element = apiObject as Element;
            if (element != null)
            {
                object[] primaryKeyValues = new object[table.PrimaryKeys.Count];
                for (int i = 0; i < table.PrimaryKeys.Count; ++i)
                {
                    if (table.PrimaryKeys[i].DataType == DataType.ELEMENT)
                    {
                        primaryKeyValues[i] = ElementList.GetUniqueIdValue(element.Id);
                    }
                    else
                    {
                        primaryKeyValues[i] = ElementList.GetIdDbValue(element);
                    }
                }
                return primaryKeyValues;
            }
            else
            {
                return new object[] { DBNull.Value };
            }
        }
    }
}
