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
    public class FamilyList
        : ElementList
    {

        protected override bool CanAppend( Element element )
        {
            return( element is Family );
        }

        protected override void PopulateDbRow(
                                    Element element,
                                    Data.DataRow row )
        {
          Family family = element as Family;
          row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
          row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
          row[APIObjectList.ColumnRes("ColN_CST_ElementId")] = GetElementId(element);
          row[APIObjectList.ColumnRes("ColN_CST_ElementName")] = GetNameDbValue(element);

          try
          {
            row[APIObjectList.ColumnRes("ColN_CST_CategoryName")] = family.FamilyCategory.Name;
          }
          catch(Exception)
          {
            //NOTE: that there is a bug where the given Category is invalid that a Family might have come along with some load of Mep Family or something
            Logger.WriteLine("WARNING: Family Element Id: "+element.Id+" Name: "+
              element.Name + " has a problem extracting it's category???");
            row[APIObjectList.ColumnRes("ColN_CST_CategoryName")] = "UNKNOWN";
          }
          row[APIObjectList.ColumnRes("ColN_CST_CategoryId")] = GetCategoryId(element);
          row[APIObjectList.ColumnRes("ColN_CST_OmniClassNumber")] = family.get_Parameter(BuiltInParameter.OMNICLASS_CODE).AsString();
          row[APIObjectList.ColumnRes("ColN_CST_OmniClassTitle")] = family.get_Parameter(BuiltInParameter.OMNICLASS_DESCRIPTION).AsString();
          row[APIObjectList.ColumnRes("ColN_CST_Shared")] = family.get_Parameter(BuiltInParameter.FAMILY_SHARED).AsInteger();
          row[APIObjectList.ColumnRes("ColN_CST_Host")] = family.get_Parameter(BuiltInParameter.FAMILY_HOSTING_BEHAVIOR).AsInteger();
          row[APIObjectList.ColumnRes("ColN_CST_IsInPlace")] = family.IsInPlace? "Yes": "No";

        }
    }
}
