using System;
using System.Collections.Generic;
using System.Data;
using Autodesk.Revit.DB;

using Revit.SDK.Samples.RDBLink.CS;
using RevitDBExport;

/* Revit2019 Add Workset Enhancements */



namespace Revit.SDK.Samples.RDBLink.CS
{
  public class WorksetList : APIObjectList
  {
    public enum ExportOptionEnum
    {
      Basic = 0,
      Medium = 1,
      Advanced = 2,
      Exhaustive = 3
    }

    private ExportOptionEnum _option;

    public WorksetList(ExportOptionEnum option)
      : base()
    {
      _option = option;
    }

    public override void Export(DataTable dataTable)
    {
      if (dataTable == null)
      {
        return;
      }
      DataTable = dataTable;

      try
      {
        var filteredWorksets = new FilteredWorksetCollector(ActiveDocument);
        int numElements = 0;
        foreach (Workset ws in filteredWorksets)
        {
          // What conditions are necessary for returning x number of worksets?
          // 1. WorkSharing is enabled - aka - Workset.Kind = WorksetKind.UserWorkset
          // 2. Model was created with Workset Enhancements - .IsEditable
          // 3. Multiple Multi-Access - .IsOpen
          // Creating a standalone model with no editable and default Worksets,
          // simulating 3, or Enabling individual WorkSharing will generate these Union of Worksets
          // Attempt to cover all cases using default export option


          // Default export option, lets filter out 1. WorkSharing not enabled - aka - Workset.Kind = WorksetKind.UserWorkset
          if ((_option != ExportOptionEnum.Basic && _option != ExportOptionEnum.Medium) || ws.Kind == WorksetKind.UserWorkset)
          {

            // Advanced additional filter. Filter out 2. Model was not created with Workset Enhancements - .IsEditable
            // Below will filter out models enhanced with Workset's but not assigned to any ModelThings. Useful for DetachedModels
            if (_option == ExportOptionEnum.Advanced && ws.Kind != WorksetKind.UserWorkset && ws.Kind != WorksetKind.StandardWorkset) continue;

            // "UniqueId" string persists after closing document, "Id" Element value does not.
            string docElementIdString = ActiveDocumentIdString + ":" + ws.Id.IntegerValue.ToString();

            // find existing rows to update
            DataRow dataRow = FindCorrespondingRow(docElementIdString);

            if (dataRow == null)
            {
              dataRow = dataTable.NewRow();
              dataRow[ColumnRes("ColN_CST_UniqueId")] = docElementIdString;
              // ModelReferenceId - Document data values are constant
              dataRow[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
              // ElementId - IntegerValue int to long
              dataRow[ColumnRes("ColN_BP_ID_PARAM")] = ws.Id.IntegerValue;
              dataRow[ColumnRes("ColN_CST_ElementGuid")] = ws.UniqueId.ToString();

              // The new rowis cached for writing to Db
              dataTable.Rows.Add(dataRow);
            }

            dataRow[ColumnRes("ColN_CST_Name")] = ws.Name;
            dataRow[ColumnRes("ColN_CST_Kind")] = ws.Kind.ToString();
            dataRow[ColumnRes("ColN_CST_Owner")] = ws.Owner.ToString();
            dataRow[ColumnRes("ColN_CST_IsDefault")] = ws.IsDefaultWorkset;
            dataRow[ColumnRes("ColN_CST_IsEditable")] = ws.IsEditable;
            dataRow[ColumnRes("ColN_CST_IsEditable")] = ws.IsEditable;
            dataRow[ColumnRes("ColN_CST_IsOpen")] = ws.IsOpen;
            dataRow[ColumnRes("ColN_CST_IsVisibleByDefault")] = ws.IsVisibleByDefault;

            // Performance Exhaustive - May cause time out of simple queries on large model data
            numElements = -1;
            if (_option != ExportOptionEnum.Basic)
            {
              // FilteredElementCollector Model Level.WherePasses(ElementWorksetFilter)
              var numElementsCollector = new RevitDBExport.RevitApiVersions.FilteredElementCollectorElementCount(new FilteredElementCollector(ActiveDocument));
              //this changes your original collector, you can chain .WherePasses() to it's .WherePasses() response
              numElementsCollector.WherePasses(new ElementWorksetFilter(ws.Id));
              numElements = numElementsCollector.GetElementCount();
            }
            dataRow[ColumnRes("ColN_CST_ElementCount")] = numElements;

          }
        }
      }
      catch (Exception ex)
      {
        Logger.WriteLine("Exception reading workset data. ActiveDocumentPath: " + ActiveDocumentPath + " " + ex.ToString());
        throw;
      }
    }

    /// <summary>
    /// Collect rows corresponding to Revit APIObjects no longer existing
    /// </summary>
    /// <returns></returns>
    public override List<DataRow> CollectGarbageRows()
    {
      if (DataTable == null)
      {
        return new List<DataRow>();
      }
      string docIdName = ColumnRes("ColN_CST_ModelReferenceId");
      var rowsToRemove = new List<DataRow>();
      foreach (DataRow row in DataTable.Rows)
      {
        //we reuse this Existing attribute?
        if (null != row[ColumnRes("ColN_BP_ID_PARAM")])
        {
          if ((int)row[docIdName] == ActiveDocumentId)
          {
            var obj = FindCorrespondingObject(row);

            if (obj == null)
            {
              rowsToRemove.Add(row);
            }
          }
        }
      }
      return rowsToRemove;
    }

    public override Object FindCorrespondingObject(DataRow dataRow)
    {
      //BP_ID_PARAM aliased to Workset.Id
      long wsId = (long)dataRow[ColumnRes("ColN_BP_ID_PARAM")];

      if ((int)dataRow[ColumnRes("ColN_CST_ModelReferenceId")] != ActiveDocumentId)
      {
        return null;
      }

      // Changes to Workset.-Id ValueOrInt behavior in 2019
      try
      {
        WorksetId worksId = new WorksetId(Convert.ToInt32(wsId));
        return ActiveDocument.GetWorksetTable().GetWorkset(worksId);
      }
      catch
      {
        return null;
      }
    }

    protected override Object[] GetPrimaryKeyValues(Object apiObject, TableInfo table)
    {
      return new Object[] { apiObject };
    }
  }
}
