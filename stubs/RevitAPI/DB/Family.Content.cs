// Stand-in for the BIM modeller's API: what the family content index reads of families and family documents. A
// family file (.rfa) is a model file whose Family element is the family itself.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Family
    {
        public ElementId FamilyCategoryId => FamilyCategory?.Id ?? ElementId.InvalidElementId;
    }

    public partial class Document
    {
        // The family a family document defines; null in a project.
        public Family OwnerFamily => IsFamilyDocument ? Elements.Values.OfType<Family>().FirstOrDefault() : null;
    }

    // Passes the instances of one family type.
    public partial class FamilyInstanceFilter : ElementFilter
    {
        private readonly ElementId _symbolId;

        public FamilyInstanceFilter(Document document, ElementId familySymbolId) { _symbolId = familySymbolId; }

        internal override bool Passes(Element element) => element is FamilyInstance && element.GetTypeId() == _symbolId;
    }
}
