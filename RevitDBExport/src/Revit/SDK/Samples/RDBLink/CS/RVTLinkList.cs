/*
 * Exports Revit link instances as table rows. Each row holds ids, design option, instance name,
 * the linked model found by type name in the shared RevitModelsList, a shared-location flag, the
 * location name, and the placement origin and rotation.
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
    /// A wrapper that can export a collection of all of the Revit link instances in the document
    /// </summary>
    public class RVTLinkList : NonCreatableElementList
    {
        /// <summary>
        /// Model registry supplied by the caller and used to resolve each link's type name to a
        /// model entry.
        /// </summary>
        private RevitModelsList _models;
        public RVTLinkList(RevitModelsList models)
        {
            _models = models;
        }
        protected override bool CanAppend(Element element)
        {
            return element is RevitLinkInstance;
        }
                
        protected override void PopulateDbRow(Element element, DataRow row)
        {
            var rl = element as RevitLinkInstance;

            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(rl);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);
            row[APIObjectList.ColumnRes("ColN_BP_SYMBOL_ID_PARAM")] = GetUniqueIdValueByParameter(element, BuiltInParameter.SYMBOL_ID_PARAM);
            row[APIObjectList.ColumnRes("ColN_BP_DESIGN_OPTION_ID")] = GetUniqueIdValue(rl.DesignOption);
            row[APIObjectList.ColumnRes("ColN_BP_RVT_LINK_INSTANCE_NAME")] = GetParameterValueString(element, BuiltInParameter.RVT_LINK_INSTANCE_NAME);
            // The type name comes from the instance's link type element; without that parameter
            // the model lookup is given null.
            var typeNameParam = element.Document.GetElement(element.GetTypeId()).get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME);
            string typeName = null;
            if (typeNameParam != null)
            {
                typeName = typeNameParam.AsString();
            }
            row[APIObjectList.ColumnRes("ColN_CST_ExtRefModel")] = _models.LookupModelByName(typeName);
            // The flag starts at 1. It drops to 0 when the instance name contains "<not shared>"
            // in any letter case, or when the linked document is available but has no active
            // project location.
            row[APIObjectList.ColumnRes("ColN_CST_SharedProjectLocation")] = 1; // assume true/SharedPointLocation = "checked" checkbox
            row[APIObjectList.ColumnRes("ColN_CST_ProjectLocationName")] = rl == null ? null : rl.Name;
            if (rl != null)
            {
                if (rl.Name.ToLower().Contains("<not shared>"))
                {
                    row[APIObjectList.ColumnRes("ColN_CST_SharedProjectLocation")] = 0; // SharedPointLocation = "unchecked"
                }
                else
                {
                    var ld = rl.GetLinkDocument();
                    if(ld != null && ld.ActiveProjectLocation == null)
                    {
                        row[APIObjectList.ColumnRes("ColN_CST_SharedProjectLocation")] = 0; // SharedPointLocation = "unchecked"
                    }
                }
            }
            // The total transform gives the link's placement in this document; its origin becomes
            // the X, Y and Z columns.
            var transform = rl.GetTotalTransform();
            row[APIObjectList.ColumnRes("ColN_CST_Xcoord")] = transform.Origin.X;
            row[APIObjectList.ColumnRes("ColN_CST_Ycoord")] = transform.Origin.Y;
            row[APIObjectList.ColumnRes("ColN_CST_Zcoord")] = transform.Origin.Z;
            // AngleTo returns an unsigned angle in radians between 0 and π, so links turned by
            // +90° and −90° both store about 1.5708.
            row[APIObjectList.ColumnRes("ColN_CST_Angle")] = (transform.BasisX).AngleTo(XYZ.BasisX);
        }
    }
}
