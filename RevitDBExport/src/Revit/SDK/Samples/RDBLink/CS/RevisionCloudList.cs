using Autodesk.Revit.DB;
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
    public class RevisionCloudList
        : NonCreatableElementList
    {
        protected override bool CanAppend( Element element )
        {
            return( element.Category != null && element.Category.Id.Value == (long)BuiltInCategory.OST_RevisionClouds );
        }

        protected override void PopulateDbRow(
                                    Element element,
                                    Data.DataRow row )
        {
          //see APIObjectList.BuildSchemaForTable and the enumeration
          //ElementListId.ELEM_TB_CST_RevisionClouds for Logic used to map MyDocsAdvanced
          //to DocumentServices tables and columns.

          //these are common columns:
          row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
          row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;

          //These are RevCloud specific:
          // Parent Revision via Built-in Parameter
          // Done here instead of in MyDocsAdvanced as we require the UniqueId for Revision and View ID,
          // there isn't a way to get the UniqueId from the Revit API from the ElementId so it needs to happen
          // when we have the Element.

          row[APIObjectList.ColumnRes("ColN_CST_Revision")] = GetUniqueIdValueByParameter(element,
            BuiltInParameter.REVISION_CLOUD_REVISION );

          //Revision Cloud is Contained on an OwnerView not a Sheet, so keep that UniqueId also.
          row[APIObjectList.ColumnRes("ColN_CST_View")]  = GetUniqueIdValue(element.OwnerViewId);

          //Other RevCloud Param Values
          row[APIObjectList.ColumnRes("ColN_CST_Mark")]  = GetParameterValueString(element,
            BuiltInParameter.ALL_MODEL_MARK);
          row[APIObjectList.ColumnRes("ColN_CST_Comments")]  = GetParameterValueString(element,
            BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);


        }
    }
}
