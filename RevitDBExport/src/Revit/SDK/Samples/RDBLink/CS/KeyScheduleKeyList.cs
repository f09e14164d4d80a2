using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Data = System.Data;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// This class collects Key Keys - instances of families used as the source for a key schedule
    /// and populates the casbah xml table:
    /// ELEM_TB_CST_KeyScheduleKeys.
    ///
    ///
    /// </summary>
    public class KeyScheduleKeyList
        : NonCreatableElementList
    {

        protected override bool CanAppend( Element element )
        {
          if(!(element is ViewSchedule))
          {
            return false;
          }

          ViewSchedule schedule = element as ViewSchedule;

          return schedule.Definition.IsKeySchedule;
        }



        protected override void PopulateDbRow(
                                    Element element,
                                    Data.DataRow row )
        {
          //Class inherits from nonCreatable element
          //so we need to override this API which would use the row given:
          //We are not using the row given to us because this is a transliteration table
          //between objects like many:many and writes in that domain

          //we also can't use the element given to us because were expanding the view
          //schedule into subordinate (key) parameters...
          throw new System.NotImplementedException("NOTE: basic populateDBRow should NOT be called for key schedule keys!");
        }

				//the index row to check against collectGarbage method
				private Dictionary<string, bool> _index = new Dictionary<string, bool>();

        /// <summary>
        /// Key Schedule Keys are the source for determining related columns between the
        /// schedule and all instances of the key value parameters that would fall into that category.
        ///
        /// Because the Key Schedule Keys don't actually have an Element Id, and are stored in a different
        /// domain, the keys need to be queried via the document relative to the given schedule.
        ///
        /// Export is the logic for mapping the export of the array of key schedules to the single DataCollection Table
        /// for the relationship mapping between data stored in those domains.
        ///
        /// Not really any different from the KeyScheduleList (all one to one), but looking right now
        /// for places to look to be like "Oh this is all parent/child", "oh... better export 1:M way"
        /// or "hey, need m:m exporter"
        /// </summary>
        /// <param name="dataTable"></param>
        public override void Export(Data.DataTable dataTable)
        {
            DataTable = dataTable;

            //Initialize the cache index key-hashed dictionary with all the unique uids
            string uidCol = APIObjectList.ColumnRes("ColN_CST_UniqueId");
            foreach (Data.DataRow workRow in DataTable.Rows)
            {
                _index.Add(workRow[uidCol].ToString(), false);
            }

            //Order of operations; bottom schedule header up to keys per schedule
            //so we can invalidate a clean cache filled with all the uids and shave the Linq/puling in the create new rows.
            foreach (Element elem in m_elements)
            {
                this.InsertDbRow(elem, false);
            }

        }

        protected override Data.DataRow InsertDbRow(Element element, bool isElementCreated)
        {
          //Create a collector that can grab the rows for this schedule
            FilteredElementCollector keyCollector = new FilteredElementCollector(element.Document,
                                                                             element.Id);
            keyCollector.WhereElementIsNotElementType();
            //using Linq to convert because I don't know what the strongly typed casting is on an enumeration method
            List<Element> keys = keyCollector.ToList<Element>();

            //At the end of the loop we need to know if the last row got populated so we can act accordingly
            //if there are two rows intersection with range of existing rows we should take row[0]
            Data.DataRow tableRow = null;
            foreach (Element key in keys)
            {
              //try find an existing row
              string selectExpr = APIObjectList.ColumnRes("ColN_CST_UniqueId") + "='" +
              GetUniqueIdValue(key) + "'";
              Data.DataRow[] dataRowArray = DataTable.Select(selectExpr);

              tableRow = null;
              if (dataRowArray == null || dataRowArray.Length == 0)
              {
                  tableRow = null;
              }
              else
              {
                  tableRow = dataRowArray[0];
              }

              if (tableRow == null)
              {
                  tableRow = DataTable.NewRow();
                  if (!isElementCreated)
                  {
                      DataTable.Rows.Add(tableRow);
                  }
              }

              //Call into the helper to populate the rows
              PopulateDbRow(element, key, tableRow);
            }

            return tableRow;
        }


        public override List<Data.DataRow> CollectGarbageRows()
        {
            //if this table didn't get initialized for some reason, don't error out.
            if (DataTable == null)
            {
                return new List<Data.DataRow>();
            }

            string uniqueIdCol = APIObjectList.ColumnRes("ColN_CST_UniqueId");
            string modelIdCol = APIObjectList.ColumnRes("ColN_CST_ModelReferenceId");
            //Create Return List
            List<Data.DataRow> results = new List<Data.DataRow>();
            foreach (Data.DataRow row in DataTable.Rows)
            {
                if ((int)row[modelIdCol] == APIObjectList.ActiveDocumentId)
                {
                    //Get Unique Id Against Checked hashed index:
                    string uid = row[uniqueIdCol].ToString();

                    //If it's already been checked we get to bail
                    //this lookup is fast
                    if(_index.ContainsKey(uid))
                    {
                      //if key is false, then it was checked and not found
                      if (!_index[uid])
                      {
                        results.Add(row);
                      }
                      continue; //we've visited this row for certain.
                    }

                    results.Add(row); //if we made it here we haven't checked the row.
                }
            }

            //Invalidate the cache so we don't gethcha if the table is checked again
            //(I don't know if this would ever happen).
            _index = null;

            return results;

        }

        private void PopulateDbRow(
                                    Element element,
                                    Element key,
                                    Data.DataRow row )
        {

          ViewSchedule schedule = element as ViewSchedule;
          string uniqueId = GetUniqueIdValue(key).ToString();

          //These columns are just the base fields created for all tables
          row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = uniqueId;
          row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;

          row[APIObjectList.ColumnRes("ColN_CST_ElementId")] = GetElementId(key); //not data, just there to use equivalence in tabs
          row[APIObjectList.ColumnRes("ColN_CST_KeyName")] = GetParameterValueString(key,
          BuiltInParameter.KEY_NAME);


          //These columns are specific to KeyScheduleKeyList
          //Note: A key can be on multiple schedules; and we need to know what schedules and what keys
          row[APIObjectList.ColumnRes("ColN_CST_ScheduleId")] = GetUniqueIdValue(element);
          row[APIObjectList.ColumnRes("ColN_CST_KeyValues")] = buildParameterValues(schedule, key);


		      //Update the Index Cache Boolean to Found

		      //if we got to this routine we found one
		      if(_index.ContainsKey(uniqueId))
		      {
            _index[uniqueId] = true;
		        return;
		      }
		      //if we didn't find the cache entry then add and mark as found
		      _index.Add(uniqueId,true);

        }

    /// <summary>
    /// Helper to encode the parameter set datatype/serialization to a JSON blob per row
    ///
    /// </summary>
    /// <param name="schedule"></param>
    /// <param name="keyElement"></param>
    /// <returns></returns>
    private string buildParameterValues(ViewSchedule schedule, Element keyElement)
    {
      System.Text.StringBuilder value = new System.Text.StringBuilder();

      value.AppendLine("{"); //header for the JSON blob

      bool firstTime = false; //is this the first time entering the loop? drop a comma if so
      for (int i = 0; i < schedule.Definition.GetFieldCount(); i++)
      {
        //definition names map to key/value sets
        string paramName = schedule.Definition.GetField(i).GetName();
        Parameter param = this.GetParameterByDefinitionName(keyElement, paramName);
        if (param != null)
        {

          if (firstTime) { value.AppendLine(","); } else { firstTime = true; }

          value.Append("    \""+ paramName +"\": \"" + this.EscapeJSON(this.GetParameterValueString(param).ToString()) + "\"" );
        }
      }

      value.AppendLine("}");

      return value.ToString();
    }



    }
}
