// Stand-in for the BIM modeller's API: an element of a model, with its category and parameters.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        // Parameter values as the model file holds them, by parameter name.
        internal readonly Dictionary<string, string> ParameterValues = new Dictionary<string, string>();

        public ElementId Id { get; internal set; }

        public string Name { get; set; }

        public Category Category { get; internal set; }

        public Document Document { get; internal set; }

        public WorksetId WorksetId { get; internal set; }

        // The class name the model file gives, e.g. "ViewPlan" or "Wall".
        internal string ClassName { get; set; }
    }

    public partial class Category
    {
        public string Name { get; internal set; }
    }
}
