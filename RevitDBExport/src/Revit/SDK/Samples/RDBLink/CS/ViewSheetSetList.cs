using System;
using Autodesk.Revit.DB;
using RevitDBExport;
using Data = System.Data;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// This class does all the real work for collecting and
    /// exporting element values.
    ///
    /// NOTE: this class should be sub-classed for each element
    /// type that requires special handling.
    /// </summary>
    public class ViewSheetSetList
        : NonCreatableElementList
    {

        protected override bool CanAppend( Element element )
        {
            return( element is ViewSheetSet );
        }

        protected override void PopulateDbRow(
                                    Element element,
                                    Data.DataRow row )
        {
          //see APIObjectList.BuildSchemaForTable and the enumeration
          //ElementListId.ELEM_TB_CST_ViewSheetSets for Logic used to map MyDocsAdvanced
          //to DocumentServices tables and columns.

          //these are common columns:
          row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
          row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;

          row[APIObjectList.ColumnRes("ColN_CST_ElementId")] = GetElementId(element);
          row[APIObjectList.ColumnRes("ColN_CST_ElementName")] = element.Name;


          //Other View Sheet Specific Column Values
          int numViews = -1; //assume failure
          ViewSheetSet viewSheetSet  = element as ViewSheetSet;
          if (viewSheetSet != null)
					{
						try{
							if(viewSheetSet.Views != null)
                numViews = viewSheetSet.Views.Size;
						}catch(Exception e)
						{
					    Logger.WriteLine("NOTE: error when trying to get views of view/sheet set: " +
					                     element.Name + " " + e.GetType().Name + ": " + e.Message);
					    //provide this indication for the report
					    numViews = -1;
						}
					}

          row[APIObjectList.ColumnRes("ColN_CST_NumViews")] = numViews;

        }
    }

    /// <summary>
    /// This class does a minor variant on the logic including the more complex callback to get the Number
    /// of Views, it must call a filtered element collector and re-check the built-in-Parameter for each
    /// element.
    /// </summary>
    public class SheetCollectionList
    : NonCreatableElementList
    {

        protected override bool CanAppend( Element element )
        {
            return( element is SheetCollection );
        }

        protected override void PopulateDbRow(
                                    Element element,
                                    Data.DataRow row )
        {
          //see APIObjectList.BuildSchemaForTable and the enumeration
          //ElementListId.ELEM_TB_CST_ViewSheetSets for Logic used to map MyDocsAdvanced
          //to DocumentServices tables and columns.

          //these are common columns:
          row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
          row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;

          row[APIObjectList.ColumnRes("ColN_CST_ElementId")] = GetElementId(element);
          row[APIObjectList.ColumnRes("ColN_CST_ElementName")] = element.Name;


          //Other View Sheet Specific Column Values
          int numViews = 0;

          //Count the number of views, see AutoDesk Forum post for C++ approach:
          //https://forums.autodesk.com/t5/revit-api-forum/retrieve-sheet-assignment-to-view-sheet-set/td-p/9871072
					FilteredElementCollector viewCollector =
									new FilteredElementCollector(APIObjectList.ActiveDocument);

					viewCollector.OfClass(typeof(ViewSheet));
					var elems = viewCollector.ToElements();
					foreach (Element sheet in elems)
					{
					  Parameter parameter = sheet.get_Parameter(BuiltInParameter.SHEET_SHEET_SET);
						if(parameter != null)
						{
						  ElementId eid = parameter.AsElementId();
						  if(eid == element.Id )
						  {
						    numViews++;
						  }
						}
					}

          row[APIObjectList.ColumnRes("ColN_CST_NumViews")] = numViews;

        }
    }
}
