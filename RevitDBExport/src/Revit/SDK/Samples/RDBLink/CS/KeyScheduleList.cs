using Autodesk.Revit.DB;
using RevitDBExport;
using Data = System.Data;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// This class collects Key Schedule instances
    /// and populates the casbah xml table:
    /// ELEM_TB_CST_KeySchedules.
    ///
    /// The heavy lifting for discovery is done in the generic ExportHandler.cs
    ///
    /// </summary>
    public class KeyScheduleList
        : NonCreatableElementList
    {

        protected override bool CanAppend( Element element )
        {
          if(!(element is ViewSchedule))
          {
            return false;
          }

          ViewSchedule schedule = element as ViewSchedule;
          if(!schedule.Definition.IsKeySchedule)
          {
            return false;
          }

          //Category should probably be negative id and in the settinsg document:
          if(schedule.Definition.CategoryId != null
          	&& schedule.Definition.CategoryId.IsNegative())
          {
          	BuiltInCategory bic = (BuiltInCategory)schedule.Definition.CategoryId.Value;
          	Category c = schedule.Document.Settings.Categories.get_Item(bic);
          	//If we found one in the settings document return true
          	if(c != null)
          	{
          		return true;
          	}
          }


          //Add logging because this would be unexpected..?
          Logger.WriteLine("Key Schedule "+ element.Name +
            		" is not a valid category for exporting? " + schedule.Definition.CategoryId);

          return false;

        }

        protected override void PopulateDbRow(
                                    Element element,
                                    Data.DataRow row )
        {
          ViewSchedule schedule = element as ViewSchedule;

          row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element); //unique across all elements
          row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId; //is active the model we are looking at right now?

          row[APIObjectList.ColumnRes("ColN_CST_ElementId")] = GetElementId(element);
          row[APIObjectList.ColumnRes("ColN_CST_ElementName")] = element.Name;


          //Other Column Values owned by table
          BuiltInCategory bic = (BuiltInCategory)schedule.Definition.CategoryId.Value;
          row[APIObjectList.ColumnRes("ColN_CST_Category")] =
            element.Document.Settings.Categories.get_Item(bic).Name;

          row[APIObjectList.ColumnRes("ColN_CST_ParameterName")] = schedule.KeyScheduleParameterName;


        }

    }
}
