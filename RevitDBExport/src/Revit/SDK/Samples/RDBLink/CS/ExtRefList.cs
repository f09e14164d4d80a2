/*
 * Exports the active document's external file references and external resources into a DataTable,
 * with one row per element keyed by "documentId:elementId". Existing rows are updated and missing
 * ones are added. Export first fills every reference that ExternalFileUtils reports. It then adds
 * the remaining resource elements, whose path and status come from the getExtResourcePath and
 * getExtResourceStatus helpers. Export caches the resource id set, and CollectGarbageRows and
 * FindCorrespondingObject later use that set to decide which rows no longer match a live element.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using Clarity.RevitTaskUtils;

namespace Revit.SDK.Samples.RDBLink.CS
{
  public class ExtRefList : APIObjectList
  {
    /// <summary>
    /// Used to resolve a Revit link element's name to a model entry for the ExtRefModel column.
    /// </summary>
    RevitModelsList _modelList;

    /// <summary>
    /// Filled only by Export. FindCorrespondingObject reads it, so Export must run before garbage
    /// collection. Otherwise Contains throws, the catch returns null, and every row of the active
    /// document counts as orphaned.
    /// </summary>
    private ISet<ElementId> _allResIds;

    public ExtRefList(RevitModelsList models)
      : base()
    {
      _modelList = models;
    }

    public override void Export(DataTable dataTable)
    {
      if (dataTable == null)
      {
        return;
      }
      // Stored on the base class so that FindCorrespondingRow and CollectGarbageRows work against
      // the same table.
      DataTable = dataTable;


      // Exportables not intended by Autodesk to be used as File paths

      ICollection<ElementId> xrefElemIds = ExternalFileUtils.GetAllExternalFileReferences(ActiveDocument);
      _allResIds = ExternalResourceUtils.GetAllExternalResourceReferences(ActiveDocument);
      ISet<ElementId> allXrefs = _allResIds;

      // Sets the row key for document 5 and element 1234 to "5:1234". The same key format is used
      // in the second loop, so an element reaches at most one row per document.
      foreach (ElementId elemId in xrefElemIds)
      {
        // Assign or Create unique Datatable Row identifier
        string docElementIdString = ActiveDocumentIdString + ":" + elemId;

        DataRow dataRow = FindCorrespondingRow(docElementIdString);
        if (dataRow == null)
        {
          dataRow = dataTable.NewRow();
          dataRow[ColumnRes("ColN_CST_UniqueId")] = docElementIdString;
          dataRow[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
          dataRow[ColumnRes("ColN_CST_ElementId")] = elemId.AsLong();
          dataTable.Rows.Add(dataRow);
        }

        Element elem = ActiveDocument.GetElement(elemId);
        if (elem != null)
        {
          dataRow[ColumnRes("ColN_CST_ElementName")] = elem.Name;
        }
        else
        {
          // A missing element keeps its row, but the placeholder name is written. The link model
          // lookup further down is then skipped.
          dataRow[ColumnRes("ColN_CST_ElementName")] = "UNKNOWN!";
        }

        ExternalFileReference extRef = ExternalFileUtils.GetExternalFileReference(ActiveDocument, elemId);

        dataRow[ColumnRes("ColN_CST_ExtRefType")] = extRef.ExternalFileReferenceType.ToString();
        string path = "";
        // Absolute references report their resolved absolute path. Any other path type falls back
        // to the stored path.
        if (extRef.PathType == PathType.Absolute)
        {
          path = ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetAbsolutePath());
        }
        else
        {
          path = ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetPath());
        }
        dataRow[ColumnRes("ColN_CST_ExtRefPath")] = path;

        dataRow[ColumnRes("ColN_CST_ExtRefStatus")] = extRef.GetLinkedFileStatus().ToString();

        // Only Revit links with a live element get a model lookup. Other reference types leave
        // ExtRefModel untouched.
        if (extRef.ExternalFileReferenceType == ExternalFileReferenceType.RevitLink && elem != null)
        {
          dataRow[ColumnRes("ColN_CST_ExtRefModel")] = _modelList.LookupModelByName(elem.Name);
        }
      }

      ActiveDocument.Application.WriteJournalComment($"Investigating {allXrefs.Count} external resources (overlapping)", false);

      // Load everything else
      foreach (ElementId elemId in allXrefs)
      {
        // The resource set overlaps the file reference set. Skipping ids handled above stops a row
        // from being overwritten with resource-style type, path and status values.
        if (!xrefElemIds.Contains(elemId))
        {
          Element elem = ActiveDocument.GetElement(elemId);

          // Assign or Create unique Datatable Row identifier
          string docElementIdString = ActiveDocumentIdString + ":" + elemId;

          DataRow dataRow = FindCorrespondingRow(docElementIdString);
          if (dataRow == null)
          {
            dataRow = dataTable.NewRow();
            dataRow[ColumnRes("ColN_CST_UniqueId")] = docElementIdString;
            dataRow[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
            dataRow[ColumnRes("ColN_CST_ElementId")] = elemId.AsLong();
            dataTable.Rows.Add(dataRow);
          }

          if (elem != null)
          {
            dataRow[ColumnRes("ColN_CST_ElementName")] = elem.Name;
          }
          else
          {
            dataRow[ColumnRes("ColN_CST_ElementName")] = "UNKNOWN!";
          }

          // If elem is null, the call below throws and the exception is written to the journal.
          // The row then keeps only its key columns and the "UNKNOWN!" name.
          try
          {
            IDictionary<ExternalResourceType, ExternalResourceReference> resourceDict = null;
            resourceDict = elem.GetExternalResourceReferences();

            string path = getExtResourcePath(elem, resourceDict);
            string status = getExtResourceStatus(elem, resourceDict);

            string typeName = elem.GetType().Name;
            // Link types are labelled with the same enum name the first loop uses. This keeps
            // ExtRefType values consistent across both sources.
            if (elem is RevitLinkType) typeName = ExternalFileReferenceType.RevitLink.ToString();

            dataRow[ColumnRes("ColN_CST_ExtRefType")] = typeName;
            dataRow[ColumnRes("ColN_CST_ExtRefPath")] = path;
            dataRow[ColumnRes("ColN_CST_ExtRefStatus")] = status;

            if (elem is RevitLinkType)
            {
              dataRow[ColumnRes("ColN_CST_ExtRefModel")] = _modelList.LookupModelByName(elem.Name);
            }
          }
          catch (Exception e1)
          {
            ActiveDocument.Application.WriteJournalComment($"Encountered error retrieving ExternalResourceReferences: {e1}", false);
          }
        }
      }
    }

    /// <summary>
    /// Retrieve the inSession linkResources Path value from the supplied Element<br/>
    /// May need rework. Currently not very conventional.
    /// </summary>
    /// <param name="e"></param>
    /// <param name="dict"></param>
    /// <returns></returns>
    private string getExtResourcePath(Element e, IDictionary<ExternalResourceType, ExternalResourceReference> dict)
    {
      // Tries each dictionary entry in turn: InSessionPath first, then the short display name,
      // then a "Path" key in the reference information. The first non-empty value wins. An entry
      // that throws, or yields nothing, moves on to the next entry. The two journal calls sit
      // outside the try, so an exception from them reaches Export's catch instead.
      if (dict == null || dict.Count == 0) return string.Empty;

      foreach (var entry in dict)
      {
        ActiveDocument.Application.WriteJournalComment($"{entry.Key}: {entry.Value.InSessionPath}", false);
        ActiveDocument.Application.WriteJournalComment(entry.Value.GetResourceShortDisplayName(), false);
        try
        {
          if (!string.IsNullOrEmpty(entry.Value.InSessionPath))
          {
            return entry.Value.InSessionPath;
          }

          string resourceShortName = entry.Value.GetResourceShortDisplayName();
          if (!string.IsNullOrEmpty(resourceShortName))
          {
            return resourceShortName;
          }


          IDictionary<string, string> refInfo = entry.Value.GetReferenceInformation();
          // Additional info for Resource with Key=TopographySurface, so far only observed InSessionPath string.Empty thouugh
          if (refInfo.ContainsKey("Path"))
          {
            return refInfo["Path"];
          }
        }
        catch (Exception e1)
        {
          ActiveDocument.Application.WriteJournalComment($"Encountered error retrieving ExternalResourceReferences Dict: {e1}", false);
        }
      }

      ActiveDocument.Application.WriteJournalComment("Unable to figure out the link path from dictionary entries for " + e.GetType().Name + "?", false);
      return string.Empty;
    }

    private string getExtResourceStatus(Element e, IDictionary<ExternalResourceType, ExternalResourceReference> dict)
    {
      // An empty or null dictionary gives an empty status, even for a RevitLinkType.
      if (dict == null || dict.Count == 0) return string.Empty;

      foreach (var entry in dict)
      {
        try
        {
          if (e is RevitLinkType)
          {
            // For links, loaded state is queried from the document, not from the dictionary entry,
            // so the first iteration always returns.
            return RevitLinkType.IsLoaded(ActiveDocument, e.Id) ? LinkedFileStatus.Loaded.ToString() : LinkedFileStatus.Unloaded.ToString();
          }
          else
          {
            // For other elements, the first entry that does not throw supplies the version status.
            // "Unknown?" is returned only when every entry throws.
            return entry.Value.GetResourceVersionStatus().ToString();
          }
        }
        catch (Exception e1)
        {
          ActiveDocument.Application.WriteJournalComment($"Encountered error retrieving ExternalResourceReferences Status Dict: {e1}", false);
        }
      }
      ActiveDocument.Application.WriteJournalComment("Unable to figure out the status from dictionary entries?", false);
      return "Unknown?";
    }

    /// <summary>
    /// Collect rows corresponding to Revit APIObjects no longer existing
    /// </summary>
    /// <returns></returns>
    public override List<DataRow> CollectGarbageRows()
    {
      // Returns candidate rows without deleting them, so the caller decides what to remove. Rows
      // belonging to other documents are never returned.
      if (DataTable == null)
      {
        return new List<DataRow>();
      }
      string docIdName = ColumnRes("ColN_CST_ModelReferenceId");
      var rowsToRemove = new List<DataRow>();
      foreach (DataRow row in DataTable.Rows)
      {
        //we reuse this Existing attribute?
        if (null != row[ColumnRes("ColN_CST_ElementId")])
        {
          object rowDocId = row[docIdName];
          if (rowDocId != null && (int)rowDocId == ActiveDocumentId)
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
      // The stored ElementId column holds a long, matching the AsLong value written by Export.
      long elid = (long)dataRow[ColumnRes("ColN_CST_ElementId")];
      try
      {
        ElementId elemId = new ElementId(elid);

        // An id counts as live if it is in the cached resource set or is still a file reference.
        // Any exception, such as one from the cast or a lookup, yields null, so the row is treated
        // as stale.
        if (_allResIds.Contains(elemId) || ExternalFileUtils.IsExternalFileReference(ActiveDocument, elemId))
        {
          return ActiveDocument.GetElement(elemId);
        }
        else
        {
          return null;
        }
      }
      catch
      {
        return null;
      }

    }
    /// <summary>
    /// The API object itself serves as the single primary-key value.
    /// </summary>
    protected override Object[] GetPrimaryKeyValues(Object apiObject, TableInfo table)
    {
      return new Object[] { apiObject };
    }

  }
}
