// Stand-in for the BIM modeller's API: a family's types and the preview images of types.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Family
    {
        // The family's types: the family symbols whose "Family" parameter names this family.
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.Elements.Values.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public partial class ElementType
    {
        // The stand-in's preview of a type: an image of the requested size with the type's name on white.
        public Bitmap GetPreviewImage(Size size)
        {
            var image = new Bitmap(size.Width, size.Height);
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.Clear(System.Drawing.Color.White);
                graphics.DrawString(Name ?? "", SystemFonts.DefaultFont, Brushes.Black, 4, 4);
            }
            return image;
        }
    }
}
