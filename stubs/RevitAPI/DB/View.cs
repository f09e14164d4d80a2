// Stand-in for the BIM modeller's API: views and view sets.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class View : Element
    {
        public bool CanBePrinted { get; internal set; }
    }

    public partial class ViewPlan : View
    {
    }

    // Enumerates its views as views, which the callers' foreach (var view in set) expects.
    public partial class ViewSet : IEnumerable<View>
    {
        private readonly List<View> _views = new List<View>();

        public int Size => _views.Count;

        public bool Insert(View view)
        {
            if (_views.Contains(view))
            {
                return false;
            }
            _views.Add(view);
            return true;
        }

        public IEnumerator<View> GetEnumerator() => _views.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
