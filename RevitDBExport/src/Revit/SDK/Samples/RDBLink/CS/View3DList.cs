/*
 * Exports non-template 3D views as rows with their name, perspective flag, eye position and a
 * direction vector taken from the view orientation.
 */
namespace Revit.SDK.Samples.RDBLink.CS
{
    using System.Data;
    using Autodesk.Revit.DB;
    using Document = Autodesk.Revit.DB.Document;
    using Autodesk.Revit.DB.Architecture;
    using Element = Autodesk.Revit.DB.Element;
    using ElementType = Autodesk.Revit.DB.ElementType;
    using Application = Autodesk.Revit.ApplicationServices.Application;
    using RevitProduct = Autodesk.Revit.ApplicationServices.Application;
    using View = Autodesk.Revit.DB.View;
    using View3D = Autodesk.Revit.DB.View3D;
    using Clarity.RevitTaskUtils;

    /// <summary>
    /// A wrapper that can export a collection of all of the 3D Views in the document
    /// </summary>
    public class View3DList : NonCreatableElementList
    {
        protected override bool CanAppend(Element element)
        {
            var v = element as View3D;
            // View templates are excluded even though they are View3D instances.
            return v != null && !v.IsTemplate;
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            View3D view = element as View3D;

            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(view);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);

            row[APIObjectList.ColumnRes("ColN_CST_Name")] = view.ViewName(APIObjectList.ActiveDocument);

            row[APIObjectList.ColumnRes("ColN_CST_IsPerspective")] = view.IsPerspective;

            // Eye position and direction both come from this single orientation read.
            var vo = view.GetOrientation();
            row[APIObjectList.ColumnRes("ColN_CST_LocationX")] = vo.EyePosition.X;
            row[APIObjectList.ColumnRes("ColN_CST_LocationY")] = vo.EyePosition.Y;
            row[APIObjectList.ColumnRes("ColN_CST_LocationZ")] = vo.EyePosition.Z;
            // The direction is the negated forward direction, pointing from what the view looks at
            // back toward the eye. A view looking straight down, with forward (0,0,-1), stores
            // (0,0,1).
            row[APIObjectList.ColumnRes("ColN_CST_DirectionX")] = -vo.ForwardDirection.X;
            row[APIObjectList.ColumnRes("ColN_CST_DirectionY")] = -vo.ForwardDirection.Y;
            row[APIObjectList.ColumnRes("ColN_CST_DirectionZ")] = -vo.ForwardDirection.Z;
        }
    }
}
