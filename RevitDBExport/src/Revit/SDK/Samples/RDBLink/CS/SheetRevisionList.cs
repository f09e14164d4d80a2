using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;

using Data = System.Data;
using Revit.SDK.Samples.RDBLink.CS;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// This class does all the real work for collecting and
    /// exporting element values.
    /// </summary>
    public class SheetRevisionList
        : NonCreatableElementList
    {

      #region Private Members

      /// <summary>
      /// This is the Sheet/Revision key set.
      /// </summary>
      private HashSet<string> _index = new HashSet<string>();

      #endregion

        protected override bool CanAppend( Element element )
        {
            return( element.Category != null && element.Category.Id.Value == (long)BuiltInCategory.OST_Sheets );
        }

        /// <summary>
        /// 1:M property export handling
        /// </summary>
        /// <param name="dataTable"></param>
        public override void Export(Data.DataTable dataTable)
        {
            DataTable = dataTable;
            // export all the elements of the list
            foreach (object elem in m_elements)
            {
                Element element = elem as Element;
                if (element is ViewSheet)
                {
                    ViewSheet viewSheet = element as ViewSheet;
                    IList<ElementId> revIds = viewSheet.GetAllRevisionIds();
                    ICollection<ElementId> additionalRevIds = viewSheet.GetAdditionalRevisionIds();
                    foreach (ElementId revId in revIds)
                    {
                        bool isAdditional = additionalRevIds.Contains(revId);
                        InsertDbRow(viewSheet, revId, isAdditional);
                    }
                }
            }
        }

        private void InsertDbRow(ViewSheet vs, ElementId revId, bool isAdditional)
        {
            bool isElementCreated = false;

            //ADN Cloud uses Unique Ids for our Primary/Foreign Keys
            string selectExpr = APIObjectList.ColumnRes("ColN_CST_Sheet") + "='" + GetUniqueIdValue(vs) + "'" +
                                " AND " + APIObjectList.ColumnRes("ColN_CST_Revision") + "='" + GetUniqueIdValue(revId) + "'";
            Data.DataRow[] dataRowArray = DataTable.Select(selectExpr);

            Data.DataRow dataRow = null;
            if (dataRowArray != null && dataRowArray.Length > 0)
            {
                dataRow = dataRowArray[0];
            }
            if(dataRow == null)
            {
                dataRow = DataTable.NewRow();
                DataTable.Rows.Add(dataRow);
                isElementCreated = true;
            }

            //these are used to just to make the logic less verbose?
            object sheetUniqueId = GetUniqueIdValue(vs);
            object revisionUniqueId = GetUniqueIdValue(revId);

            if(isElementCreated)
            {
              //we create the primary key because the merge will need it to do related joins for updates
              dataRow[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = System.Guid.NewGuid().ToString();
            }


            //Literal Values to populate row
            dataRow[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;

            //Unique Id Values to populate row
            dataRow[APIObjectList.ColumnRes("ColN_CST_Sheet")] = sheetUniqueId;

            //Element Id doesn't need to identify the Revision uniquely (UniqueId Does), just allows us to print
            //it on the drawings (hidden fields) :
            dataRow[APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = revId.Value;
            dataRow[APIObjectList.ColumnRes("ColN_CST_Revision")] = revisionUniqueId;

            dataRow[APIObjectList.ColumnRes("ColN_CST_RevRefType")] = isAdditional;

            // Create the index and indexed value.
            // When finished we can idenify Records to delete in the collectGarbageRows method at the
            // cost of memory usage for the HashTable.
            string val = sheetUniqueId.ToString() + "_" + revisionUniqueId.ToString();
            _index.Add(val);

        }

        protected override void PopulateDbRow(
                                    Element element,
                                    Data.DataRow row )
        {

        }

        public override List<Data.DataRow> CollectGarbageRows()
        {
            //if this table didn't get initialized for some reason, don't error out.
            if (DataTable == null)
            {
                return new List<Data.DataRow>();
            }

            //Create Return List
            List<Data.DataRow> results = new List<Data.DataRow>();
            foreach (Data.DataRow row in DataTable.Rows)
            {
                if ((int)row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] == APIObjectList.ActiveDocumentId)
                {
                    //Get Values Represented by the Composite Key:
                    string sheetId = row[APIObjectList.ColumnRes("ColN_CST_Sheet")] as string;
                    string revisionId = row[APIObjectList.ColumnRes("ColN_CST_Revision")] as string;

                    //Create the unique key for our entry:
                    string indexValue = sheetId + "_" + revisionId;

                    //If we already worked the Element (Sheet Revision) in the filtered Element Collector;
                    //it is still in the model (within the context of the ActiveModelDocument) then we move on.
                    //If it is not there, as you can see below, we add it to our return results to be deleted.
                    if(_index.Contains(indexValue) == false )
                    {
                        results.Add(row);
                        continue;
                    }
                }
            }

            return results;
        }



    }
}
