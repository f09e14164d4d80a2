// Stand-in for the BIM modeller's API: a set of elements, as commands receive one.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ElementSet : IEnumerable
    {
        private readonly List<Element> _elements = new List<Element>();

        public int Size => _elements.Count;

        public IEnumerator GetEnumerator() => _elements.GetEnumerator();
    }
}
