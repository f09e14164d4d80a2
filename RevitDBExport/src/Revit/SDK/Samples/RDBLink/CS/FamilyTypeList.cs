using Autodesk.Revit.DB;
using Clarity.SysUtils;
using Data = System.Data;

namespace Revit.SDK.Samples.RDBLink.CS
{
    public class FamilyTypeList
        : ElementList
    {

        protected override bool CanAppend( Element element )
        {
            return( element is FamilySymbol );
        }

        private int getFThash(FamilySymbol fs)
        {
						//some symbols have no family: https://forums.autodesk.com/t5/revit-api-forum/help-revit-api-and-note-on-general-elements/td-p/13279486
          if(fs == null)
          {
          	return -1;
          }
          if(fs.Family == null){
          	return fs.Name.GetLegacyHashCode();
          }
            return (fs.Family.Name + ":" + fs.Name).GetLegacyHashCode();
        }

        protected override void PopulateDbRow(
                                    Element element,
                                    Data.DataRow row )
        {
          FamilySymbol fs = element as FamilySymbol;
	        //These are the work columns using the common casbah structure:
	        row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
	        row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
	        row[APIObjectList.ColumnRes("ColN_CST_ElementId")] = GetElementId(element);
	        row[APIObjectList.ColumnRes("ColN_CST_ElementGuid")] = element.UniqueId;
	        row[APIObjectList.ColumnRes("ColN_CST_FamilyId")] = GetUniqueIdValue(fs.Family);

		      //This one is specific to export symbol, and uses the name overriding logic of Export in the parent classes
		      //that handles how to handle null type instances where the family type is sometimes displayed as a string
		      //in place of the instance for the drop selector in the appropriate property dialog
		      row[APIObjectList.ColumnRes("ColN_CST_ElementName")] = GetNameDbValue(element);



	        //These are the specific columns that extend casbah:
	        row[APIObjectList.ColumnRes("ColN_CST_FamilyTypeHash")] = getFThash(fs);


	        //These are the parameter lookup columns in casbah.
	        //these are a direct transliteration that do not have a column created by building includes:

	        // 1) note how the column value is lowered and remapped using underscore syntax
	        // 2) note how the type, object row column name, and getValue method correspond
	        row[APIObjectList.ColumnRes("ColN_CST_AssemblyCode")] = GetParameterValueString(element,
	                BuiltInParameter.UNIFORMAT_CODE);
	        row[APIObjectList.ColumnRes("ColN_CST_AssemblyDescription")] = GetParameterValueString(element,
	                BuiltInParameter.UNIFORMAT_DESCRIPTION);
	        row[APIObjectList.ColumnRes("ColN_CST_Keynote")] = GetParameterValueString(element,
	                BuiltInParameter.KEYNOTE_PARAM);
	        row[APIObjectList.ColumnRes("ColN_CST_Model")] = GetParameterValueString(element,
	                BuiltInParameter.ALL_MODEL_MODEL);
	        row[APIObjectList.ColumnRes("ColN_CST_Manufacturer")] = GetParameterValueString(element,
	                BuiltInParameter.ALL_MODEL_MANUFACTURER);
	        row[APIObjectList.ColumnRes("ColN_CST_TypeComments")] = GetParameterValueString(element,
	                BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);
	        row[APIObjectList.ColumnRes("ColN_CST_TypeMark")] = GetParameterValueString(element,
	                BuiltInParameter.ALL_MODEL_TYPE_MARK);
	        row[APIObjectList.ColumnRes("ColN_CST_Cost")] = GetParameterValueDouble(element,
	                BuiltInParameter.ALL_MODEL_COST);

	        row[APIObjectList.ColumnRes("ColN_CST_URL")] = GetParameterValueString(element,
	                BuiltInParameter.ALL_MODEL_URL);
        }
    }
}
