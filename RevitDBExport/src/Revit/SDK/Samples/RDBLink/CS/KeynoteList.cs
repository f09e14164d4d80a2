using Autodesk.Revit.DB;
using Data = System.Data;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// This class collects Model Keynote independent tag instances
    /// and populates the casbah xml table:
    /// ELEM_TB_CST_Keynotes.
    ///
    /// The heavy lifting for discovery is done in the generic ExportHandler.cs
    ///
    /// </summary>
    public class KeynoteList
        : NonCreatableElementList
    {

        protected override bool CanAppend( Element element )
        {
            return( (element is IndependentTag)
                    && element.Category != null
                    && element.Category.Id.Value == (long)BuiltInCategory.OST_KeynoteTags);
        }

        protected override void PopulateDbRow(
                                    Element element,
                                    Data.DataRow row )
        {
          //This object type does not own any of the columns of the table
          //and not independent parameters, and should largely rely on FamilyType
          //for a FK to the Keynote (owned by KeyNoteElement)

          //Columns represented in ELEM_TB_CST_Keynotes;
          row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element); //unique across all elements
          row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId; //is active the model we are looking at right now?

          row[APIObjectList.ColumnRes("ColN_CST_ElementId")] = GetElementId(element);
          row[APIObjectList.ColumnRes("ColN_CST_FamilyTypeId")] = GetUniqueIdValue(element.GetTypeId());
          row[APIObjectList.ColumnRes("ColN_CST_OnView")] = GetUniqueIdValue(element.OwnerViewId);

          row[APIObjectList.ColumnRes("ColN_CST_KeySource")] = GetParameterValueString(element,
                    BuiltInParameter.KEYNOTE_SOURCE);
          row[APIObjectList.ColumnRes("ColN_CST_KeyValue")] = GetParameterValueString(element,
                    BuiltInParameter.KEYNOTE_KEY);
          row[APIObjectList.ColumnRes("ColN_CST_KeynoteText")] = GetParameterValueString(element,
                    BuiltInParameter.KEYNOTE_ENTRY);
        }

    }
}
