/*
 * Exports the active model's Revit warnings as one table row per failure definition per model,
 * with counts, element details, a category, a level and two severities. The constructor first maps
 * each built-in failure id to its property name by reflection over BuiltInFailures, then, when a
 * server name is given, loads the central warning list whose ClaritySeverity overrides the Medium
 * default. Export walks ActiveDocument.GetWarnings and keys every row as "modelId:failureGuid",
 * the same key that GetPrimaryKeyValues and FindCorrespondingObject build, so all warnings of one
 * definition fold into one row. The running totals for each key live in collectedWarnings, which
 * Export fills and nothing in this class clears, so a second Export on the same instance keeps
 * adding to them. CollectGarbageRows uses that key to drop rows of the active model whose warning
 * no longer appears.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Clarity.DistributedTasks;
using Autodesk.Revit.DB;

using RevitWarning = Revit.SDK.Samples.RDBLink.CS.RevitWarning;


namespace Revit.SDK.Samples.RDBLink.CS
{
  public class RevitWarningList : APIObjectList
  {
    public object BindingFlags { get; private set; }
    /// <summary>
    /// A collection of all Revit warnings that Clarity knows about
    /// </summary>
    private readonly IList<Clarity.DistributedTasks.Proxies.RevitWarning> _allRevitWarnings = new List<Clarity.DistributedTasks.Proxies.RevitWarning>();
    /// <summary>
    /// Running element count and details text for each row key. A warning whose key is already here
    /// adds to the stored totals instead of starting new ones.
    /// </summary>
    private readonly Dictionary<string, CollectedWarnings> collectedWarnings = new Dictionary<string, CollectedWarnings>();

    /// <summary>
    /// Maps each built-in failure definition id to the name of the BuiltInFailures property that
    /// returns it. The constructor fills it once, and Export reads it for the short-name column.
    /// </summary>
    readonly Dictionary<FailureDefinitionId, string> allBuiltInFailures = new Dictionary<FailureDefinitionId, string>();

    /// <summary>
    /// server names the central host for the severity list. An empty or null name skips that load,
    /// so every exported warning keeps the Medium severity.
    /// </summary>
    public RevitWarningList(string server) : base()
    {
      // Find all built-in failure definition Ids
      foreach (var nestedClass in typeof(BuiltInFailures).GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
      {
        // Reflection reports a C# static class as abstract, so this test selects the static groups
        // that hold the failure id properties.
        if (nestedClass.IsAbstract)
        {
          foreach (var mi in nestedClass.GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
          {
            if (mi.PropertyType == typeof(FailureDefinitionId))
            {
              var internalName = mi.GetValue(null) as FailureDefinitionId;
              // When two properties return the same id, the first one found keeps its name.
              // Without this check, Add would throw on the duplicate key and abort the
              // constructor.
              if (!allBuiltInFailures.ContainsKey(internalName))
              {
                allBuiltInFailures.Add(internalName, mi.Name);
              }
            }
          }
        }
      }

      if (string.IsNullOrEmpty(server))
      {
        log("No Clarity host server name was inputted for acquirings the Clarity warning severity.");
        return;
      }

      try
      {
        // The logger is handed to the manager so that its messages go to the same export log.
        RevitWarningsManager rwMgr = RevitWarningsManager.GetRevitWarningsManager(server, log);

        if (rwMgr == null)
        {
          log("Unable to get the Warnings Manager for " + server);
        }

        _allRevitWarnings = rwMgr.GetAllRevitWarnings();

        // An empty list is only logged; Export then falls back to Medium for every warning.
        if (_allRevitWarnings.Count == 0)
        {
          log("No Revit warnings were found in the database.");
        }
      }
      catch (Exception e)
      {
        // Any failure while reaching the server is logged with its type, message and stack trace
        // instead of being thrown, so the list is still built and severities default to Medium.
        log("Unable to report on Revit Warnings! " + e.GetType().Name + ": " + e.Message);
        log(e.StackTrace);
      }
    }

    private void log(string s)
    {
      RevitDBExport.Logger.WriteLine(s);
    }

    /// <summary>
    /// Adds or updates rows in the given table for the active model's warnings. A null table leaves
    /// everything unchanged; otherwise the table is kept in DataTable for CollectGarbageRows.
    /// </summary>
    public override void Export(DataTable dataTable)
    {
      if (dataTable == null)
      {
        return;
      }
      DataTable = dataTable;
      //Track other data members for aggregate results of warnings. e.g. count of elements as opposed to a row for each element.


      IList<FailureMessage> allwarnings = ActiveDocument.GetWarnings();
      if (null != allwarnings)
      {
        foreach (FailureMessage warn in allwarnings)
        {
          if (null != warn)
          {
            string elementsSummary = string.Empty;
            // The category and level come from the failing elements, or from the additional
            // elements when there are no failing ones. They are written only the first time a row
            // key is seen.
            ElementId ofCategoryId = null;
            ElementId ofLevelId = ElementId.InvalidElementId;

            try
            {
              // FindCorrespondingRow looks for a row already holding this warning's key. When none
              // is found, a new row is filled below, so later warnings of the same definition
              // reuse that row.
              DataRow dataRow = FindCorrespondingRow(warn);

              // Default to the only serverity level represented in Autodesk's Failure Classes. Saves an iteration!
              var claritySeverity = RevitWarning.ClaritySeverity.Medium.ToString();

              // Known warnings based on Autodesk's Failure Class documentation
              // https://www.revitapidocs.com/2020/2077c5e8-85a9-cdf2-6f10-45bed180dfa9.htm
              if (null == dataRow)
              {
                dataRow = dataTable.NewRow();
                // The key joins the model id and the failure definition Guid, as in "12:<guid>".
                // Each definition therefore gets one row per model however many times it occurs.
                dataRow[ColumnRes("ColN_CST_UniqueId")] = ActiveDocumentIdString + ":" + warn.GetFailureDefinitionId().Guid.ToString();
                dataRow[ColumnRes("ColN_CST_ModelReferenceId")] = ActiveDocumentId;
                dataRow[ColumnRes("ColN_CST_FailureDefGuid")] = warn.GetFailureDefinitionId().Guid.ToString();
                // Descriptions of 255 characters or more are cut to their first 255.
                dataRow[ColumnRes("ColN_CST_FailureDefName")] = warn.GetDescriptionText().Length < 255 ? warn.GetDescriptionText() : warn.GetDescriptionText().Substring(0, 255);
                FailureDefinitionId internalName = warn.GetFailureDefinitionId();
                var shortName = string.Empty;
                // Warnings not defined in BuiltInFailures get an empty short name.
                if (allBuiltInFailures.ContainsKey(internalName))
                {
                  shortName = allBuiltInFailures[internalName];
                }

                dataRow[ColumnRes("ColN_CST_FailureDefShortName")] = shortName;
                dataTable.Rows.Add(dataRow);
              }

              if (warn.GetFailingElements() != null)
              {
                // Can't always trust the warning severity returned by the warning message
                // Use the user provided Clarity server input to get these values from Company database
                foreach (ElementId elemInfo in warn.GetFailingElements())
                {
                  Element e = ActiveDocument.GetElement(elemInfo);

                  if (null != e)
                  {
                    // Each failing element that resolves to an Element adds "Name : id N", and the
                    // first is prefixed with "Element Group : ". Example: "Element Group : Wall A
                    // : id 101, Wall B : id 102".
                    if (string.IsNullOrEmpty(elementsSummary))
                    {
                      elementsSummary += string.Format("Element Group : {0} : id {1}", e.Name, e.Id.ToString());
                    }
                    else
                    {
                      elementsSummary += string.Format(", {0} : id {1}", e.Name, e.Id.ToString());
                    }
                  }
                }
              }

              // A central entry whose Guid text equals this warning's definition Guid replaces the
              // Medium default; with no match, the default stays.
              var warning = _allRevitWarnings.Where(x => x.Guid == warn.GetFailureDefinitionId().Guid.ToString()).FirstOrDefault();
              if (null != warning)
                claritySeverity = warning.ClaritySeverity;

              // Example: a definition seen first with 2 failing elements and then with 3 gives
              // NumElements 2 and NumWarnings 1 after the first warning. After the second it gives
              // NumElements 5 and NumWarnings 2, with the second summary appended after a comma.
              if (collectedWarnings.TryGetValue(ActiveDocumentIdString + ":" + warn.GetFailureDefinitionId().Guid.ToString(), out CollectedWarnings warningInfo))
              {
                warningInfo.elementSummary += string.Format(", {0}", elementsSummary);
                warningInfo.numElements += warn.GetFailingElements().Count;

                dataRow[ColumnRes("ColN_CST_NumElements")] = warningInfo.numElements;
                dataRow[ColumnRes("ColN_CST_Details")] = warningInfo.elementSummary;
                dataRow[ColumnRes("ColN_CST_NumWarnings")] = (int)dataRow[ColumnRes("ColN_CST_NumWarnings")] + 1;
              }
              else
              {
                // This is the first occurrence of this key in collectedWarnings. The counts start
                // from this warning alone, and the category, level and severities are written only
                // here.
                warningInfo = new CollectedWarnings() { numElements = warn.GetFailingElements().Count, elementSummary = elementsSummary };
                dataRow[ColumnRes("ColN_CST_NumElements")] = warningInfo.numElements;
                dataRow[ColumnRes("ColN_CST_Details")] = warningInfo.elementSummary;
                dataRow[ColumnRes("ColN_CST_NumWarnings")] = 1;

                string category = "";
                Category c = null;
                if (warn.GetFailingElements() != null && warn.GetFailingElements().Count > 0)
                {
                  foreach (ElementId elemInfo in warn.GetFailingElements())
                  {
                    Element e = ActiveDocument.GetElement(elemInfo);

                    if (null != e)
                    {
                      if (ofCategoryId == null || ofLevelId == null)
                      {
                        if (ofCategoryId == null && null != e.Category)
                        {
                          c = e.Category;
                          category = e.Category.Name;
                        }

                        // The level is the first resolved element's LevelId that is not
                        // InvalidElementId; if no element has one, it stays invalid.
                        if (ofLevelId == ElementId.InvalidElementId)
                        {
                          ofLevelId = e.LevelId;
                        }

                      }
                    }
                  }
                }
                else if (warn.GetAdditionalElements() != null && warn.GetAdditionalElements().Count > 0)
                {
                  // The additional elements are used for category and level only when the warning
                  // has no failing elements.
                  foreach (ElementId elemInfo in warn.GetAdditionalElements())
                  {
                    Element e = ActiveDocument.GetElement(elemInfo);

                    if (null != e)
                    {
                      if (ofCategoryId == null || ofLevelId == null)
                      {
                        if (ofCategoryId == null && null != e.Category)
                        {
                          c = e.Category;
                          category = e.Category.Name;
                        }

                        if (ofLevelId == ElementId.InvalidElementId)
                        {
                          ofLevelId = e.LevelId;
                        }
                      }
                    }
                  }
                }

                // Ensure proper specificity for the Revit category that caused the warnings,
                // not the most specific SubCategory of warning due to limited generalization
                while( null != c && null != c.Parent)
                {
                  // Each step up the parent chain is logged. The loop stops at a category with no
                  // parent, so a subcategory is reported as its top-level category.
                  log(string.Format("Using Parent Category '{2}' instead of SubCategory '{1}' in warning: {0}", dataRow[ColumnRes("ColN_CST_FailureDefShortName")], category, c.Parent.Name));
                  c = c.Parent;
                }

                // With no category found, the invalid id is stored, passed through
                // ElementList.GetUniqueIdValue like the level below.
                dataRow[ColumnRes("ColN_CST_CategoryId")] = ElementList.GetUniqueIdValue(null != c ? c.Id : ElementId.InvalidElementId);
                dataRow[ColumnRes("ColN_CST_LevelId")] = ElementList.GetUniqueIdValue(ofLevelId);
                // RevitSeverity is Revit's own severity name; ClaritySeverity is the central value
                // or Medium.
                dataRow[ColumnRes("ColN_CST_RevitSeverity")] = warn.GetSeverity().ToString();
                dataRow[ColumnRes("ColN_CST_ClaritySeverity")] = claritySeverity;
              }

              // CollectedWarnings is a struct, so the value from TryGetValue is a copy. Storing it
              // back here is what carries the updated totals to the next warning with this key.
              collectedWarnings[ActiveDocumentIdString + ":" + warn.GetFailureDefinitionId().Guid.ToString()] = warningInfo;
            }
            catch (Exception e)
            {
              // A failure on one warning is logged with its description, and the loop goes on with
              // the next warning.
              log("Exception in warning: " + warn.GetDescriptionText() + " Ex: " + e);
            }
          }
        }
      }
    }

    /// <summary>
    /// Collect rows corresponding to Revit APIObjects no longer existing
    /// </summary>
    /// <returns></returns>
    public override List<DataRow> CollectGarbageRows()
    {
      // Before any Export there is no table, so there is nothing to remove.
      if (DataTable == null)
      {
        return new List<DataRow>();
      }
      var rowsToRemove = new List<DataRow>();
      foreach (DataRow row in DataTable.Rows)
      {

        var uid = row[ColumnRes("ColN_CST_UniqueId")];
        if (null != uid)
        {
          // The model id is the text before the first colon of the key, and int.Parse throws if
          // that part is not a number. Only rows of the active model are checked; rows of other
          // models are never removed here.
          var docId = int.Parse((uid.ToString()).Split(':')[0]);
          if (docId == ActiveDocumentId)
          {
            var obj = FindCorrespondingObject(row);

            // A row is removed when no current warning of the active model builds its key, meaning
            // the definition no longer has any warnings.
            if (obj == null)
            {
              rowsToRemove.Add(row);
            }
          }
        }
      }
      return rowsToRemove;
    }

    /// <summary>
    /// Scans the active model's current warnings and returns the first whose "modelId:Guid" key
    /// equals the row's UniqueId, or null when none does.
    /// </summary>
    public override Object FindCorrespondingObject(DataRow dataRow)
    {
      string uniqueId = (string)dataRow[ColumnRes("ColN_CST_UniqueId")];

      IList<FailureMessage> allwarnings = ActiveDocument.GetWarnings();
      if (allwarnings == null)
      {
        return null;
      }

      foreach (FailureMessage warn in allwarnings)
      {
        if (ActiveDocumentIdString + ":" + warn.GetFailureDefinitionId().Guid.ToString() == uniqueId)
        {
          return warn;
        }
      }

      return null;
    }

    protected override Object[] GetPrimaryKeyValues(Object apiObject, TableInfo table)
    {
      // This key format must match the UniqueId written by Export and compared in
      // FindCorrespondingObject. Any other object gets a DBNull key.
      if (apiObject is FailureMessage warning)
      {
        return new Object[] { ActiveDocumentIdString + ":" + warning.GetFailureDefinitionId().Guid.ToString() };
      }

      return new System.Object[] { DBNull.Value };
    }

    /// <summary>
    /// Running totals for one row key: the number of failing elements and the comma-joined details
    /// text.
    /// </summary>
    struct CollectedWarnings
    {
      public int numElements;
      public string elementSummary;

      public CollectedWarnings(int n, string s)
      {
        numElements = n;
        elementSummary = s;
      }
    }
  }
}
