// Stand-in for the BIM modeller's API: whether a view set holds no view.
namespace Autodesk.Revit.DB
{
    public partial class ViewSet
    {
        public bool IsEmpty => Size == 0;
    }
}
