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
    public class DesignOptionList
        : ElementList
    {

        protected override bool CanAppend( Element element )
        {
            return( element is DesignOption );
        }

        protected override void PopulateDbRow(
                                    Element element,
                                    Data.DataRow row )
        {
          DesignOption designOption = element as DesignOption;
          //these are common columns:
          row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
          row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
          row[APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);
          row[APIObjectList.ColumnRes("ColN_CST_DesignOptionSet")] = GetUniqueIdValueByParameter(element,
            BuiltInParameter.OPTION_SET_ID);
          row[APIObjectList.ColumnRes("ColN_BP_OPTION_NAME")] = GetParameterValueString(element,
            BuiltInParameter.OPTION_NAME);
          row[APIObjectList.ColumnRes("ColN_CST_DesignOptionIsPrimary")] = designOption.IsPrimary? "Yes" : "No";
        }
    }
}
