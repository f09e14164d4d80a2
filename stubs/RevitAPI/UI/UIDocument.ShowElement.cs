// Stand-in for the BIM modeller's API: showing one element.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public void ShowElements(Element element) => ShowElements(new List<ElementId> { element.Id });
    }
}
