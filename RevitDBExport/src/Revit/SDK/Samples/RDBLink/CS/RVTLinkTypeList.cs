/*
 * Exports Revit link types as table rows. Each row holds ids, type name, reference type and
 * room-bounding settings, the matching model from RevitModelsList looked up by type name, whether
 * the link is loaded, and its file path and last load status.
 */
namespace Revit.SDK.Samples.RDBLink.CS
{
    using System;
    using System.Data;
    using Autodesk.Revit;
    using Autodesk.Revit.DB;
    using Document = Autodesk.Revit.DB.Document;
    using Element = Autodesk.Revit.DB.Element;
    using ElementType = Autodesk.Revit.DB.ElementType;
    using Application = Autodesk.Revit.ApplicationServices.Application;
    using RevitProduct = Autodesk.Revit.ApplicationServices.Application;

    /// <summary>
    /// A wrapper that can export a collection of all of the Revit link types in the document
    /// </summary>
    public class RVTLinkTypeList : NonCreatableElementList
    {
        private RevitModelsList _models;
        public RVTLinkTypeList(RevitModelsList models)
        {
            _models = models;
        }
        protected override bool CanAppend(Element element)
        {
            var rlt = element as RevitLinkType;
            return rlt != null;
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            var rlt = element as RevitLinkType;

            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(rlt);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);
            // The type name is both stored and used as the model lookup key, the same key link
            // instances look up through their type.
            var tname = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_TYPE_NAME).ToString();
            row[APIObjectList.ColumnRes("ColN_BP_ALL_MODEL_TYPE_NAME")] = tname;
            
            row[APIObjectList.ColumnRes("ColN_BP_RVT_LINK_REFERENCE_TYPE")] = GetParameterValueInt(element, BuiltInParameter.RVT_LINK_REFERENCE_TYPE);
            row[APIObjectList.ColumnRes("ColN_BP_RVT_WALL_ATTR_ROOM_BOUNDING")] = GetParameterValueInt(element, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);

            row[APIObjectList.ColumnRes("ColN_CST_ExtRefModel")] = _models.LookupModelByName(tname);
            // Loaded state is checked against the active document by element id.
            row[APIObjectList.ColumnRes("ColN_CST_IsLoaded")] = RevitLinkType.IsLoaded(APIObjectList.ActiveDocument, element.Id);
            // the external file reference may throw; its message is then recorded as the load status
            var externalPath = "";
            var externalStatusString = "";
            ExternalFileReference externalRef = null;
            // When reading the file reference throws, the path still comes from the
            // resource-reference branch below, while the status keeps the error text.
            try
            {
                externalRef = rlt.GetExternalFileReference();
            }
            catch (Exception ex)
            {
                externalStatusString = "Error:" + ex.Message;
            }
            if (externalRef != null)
            {
                // The path is converted to its user-visible form, and the status is the name of
                // the linked file status value.
                externalPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(externalRef.GetPath());
                externalStatusString = externalRef.GetLinkedFileStatus().ToString();
            }
            else
            {
                // fall back to the in-session path of the external resource reference
                var externalResourceRef = rlt.GetExternalResourceReference(ExternalResourceTypes.BuiltInExternalResourceTypes.RevitLink);
                // If no resource reference exists either, the path stays empty, and the status is
                // empty unless an error was caught.
                if (externalResourceRef != null)
                {
                    externalPath = externalResourceRef.InSessionPath;
                }
            }
            row[APIObjectList.ColumnRes("ColN_CST_ExtRefPath")] = externalPath;
            row[APIObjectList.ColumnRes("ColN_CST_LastLoadStatus")] = externalStatusString;
        }
    }
}
