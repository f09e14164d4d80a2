// Stand-in for a layout of a drawing (Autodesk.AutoCAD.DatabaseServices.Layout): the model layout (tab 0) or a
// paper-space one.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Layout : DBObject
    {
        public string LayoutName { get; internal set; }
        public int TabOrder { get; internal set; }
        public bool ModelType => TabOrder == 0;
        public ObjectId BlockTableRecordId { get; internal set; }
    }
}
