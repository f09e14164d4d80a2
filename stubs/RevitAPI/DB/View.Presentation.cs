// Stand-in for the BIM modeller's API: how a view shows the model (scale, style, crop region, hidden
// elements, section box, orientation), copying views, and the extents of elements in a view. A view's scale
// and style are its "View Scale" and "Visual Style" parameters; its crop region, hidden elements, section box
// and orientation live with the open document only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering }

    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }

    public partial class View
    {
        private readonly HashSet<ElementId> _hiddenElements = new HashSet<ElementId>();
        private BoundingBoxXYZ _cropBox;

        public int Scale
        {
            get => int.TryParse(Value("View Scale"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var scale) ? scale : 100;
            set => ParameterValues["View Scale"] = value.ToString(CultureInfo.InvariantCulture);
        }

        public DisplayStyle DisplayStyle
        {
            get => Enum.TryParse(Value("Visual Style") ?? "", true, out DisplayStyle style) ? style : DisplayStyle.HLR;
            set => ParameterValues["Visual Style"] = value.ToString();
        }

        public bool CropBoxActive { get; set; }

        public bool CropBoxVisible { get; set; }

        // The crop region: by default the extents of the elements the view shows.
        public BoundingBoxXYZ CropBox
        {
            get => _cropBox ?? Extents(new FilteredElementCollector(Document, Id).Select(e => e.get_BoundingBox(this))) ?? new BoundingBoxXYZ();
            set => _cropBox = value;
        }

        internal ViewCropRegionShapeManager CropShape { get; private set; }

        public ViewCropRegionShapeManager GetCropRegionShapeManager() => CropShape ?? (CropShape = new ViewCropRegionShapeManager(this));

        // Sheets and templates cannot be duplicated.
        public bool CanViewBeDuplicated(ViewDuplicateOption option) => !(this is ViewSheet) && !IsTemplate;

        // A copy of the view, with its parameters, named as the modeller names copies.
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            if (!CanViewBeDuplicated(option))
            {
                throw new InvalidOperationException("The view cannot be duplicated: " + Name);
            }
            var copy = (View)Activator.CreateInstance(GetType(), true);
            foreach (var p in ParameterValues)
            {
                copy.ParameterValues[p.Key] = p.Value;
            }
            copy.CanBePrinted = CanBePrinted;
            Document.AddElement(copy, Name + " Copy 1", Category?.Name);
            copy.ClassName = ClassName;
            return copy.Id;
        }

        public void HideElements(ICollection<ElementId> elementIds)
        {
            foreach (var id in elementIds)
            {
                var element = Document.GetElement(id);
                if (element == null || !element.CanBeHidden(this))
                {
                    throw new ArgumentException("The element cannot be hidden in view " + Name + ": " + id);
                }
                _hiddenElements.Add(id);
            }
        }

        internal bool Hides(ElementId id) => _hiddenElements.Contains(id);

        // The template's settings (its parameters) become the view's; the view keeps its name.
        public void ApplyViewTemplateParameters(View viewTemplate)
        {
            foreach (var p in viewTemplate.ParameterValues)
            {
                ParameterValues[p.Key] = p.Value;
            }
        }

        internal static BoundingBoxXYZ Extents(IEnumerable<BoundingBoxXYZ> boxes)
        {
            var all = boxes.Where(b => b != null).ToList();
            if (all.Count == 0)
            {
                return null;
            }
            return new BoundingBoxXYZ
            {
                Min = new XYZ(all.Min(b => b.Min.X), all.Min(b => b.Min.Y), all.Min(b => b.Min.Z)),
                Max = new XYZ(all.Max(b => b.Max.X), all.Max(b => b.Max.Y), all.Max(b => b.Max.Z)),
            };
        }
    }

    // The shape of a plan's crop region: a closed, horizontal loop of at least three curves.
    public partial class ViewCropRegionShapeManager
    {
        private readonly View _view;

        internal ViewCropRegionShapeManager(View view) { _view = view; }

        internal CurveLoop Shape { get; private set; }

        public bool IsCropRegionShapeValid(CurveLoop boundary)
        {
            var curves = boundary.ToList();
            return curves.Count >= 3 && boundary.IsClosed
                && curves.All(c => Math.Abs(c.GetEndPoint(0).Z - curves[0].GetEndPoint(0).Z) < 1e-6 && Math.Abs(c.GetEndPoint(1).Z - curves[0].GetEndPoint(0).Z) < 1e-6);
        }

        // The view's crop box becomes the shape's extents.
        public void SetCropShape(CurveLoop boundary)
        {
            if (!IsCropRegionShapeValid(boundary))
            {
                throw new ArgumentException("The crop shape is not a closed horizontal loop.");
            }
            Shape = boundary;
            var points = boundary.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            var box = _view.CropBox;
            _view.CropBox = new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), box.Min.Z),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), box.Max.Z),
            };
        }
    }

    public partial class View3D
    {
        private ViewOrientation3D _orientation;
        private BoundingBoxXYZ _sectionBox;

        public void SetOrientation(ViewOrientation3D newViewOrientation3D) { _orientation = newViewOrientation3D; }

        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ)
        {
            _sectionBox = boundingBoxXYZ ?? throw new ArgumentNullException(nameof(boundingBoxXYZ));
        }
    }

    public partial class ViewDrafting : View
    {
        public override ViewType ViewType => ViewType.DraftingView;

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.Drafting)
            {
                throw new ArgumentException("Not a drafting view family type: " + viewFamilyTypeId);
            }
            var count = document.Elements.Values.OfType<ViewDrafting>().Count() + 1;
            return document.AddElement(new ViewDrafting { CanBePrinted = true }, "Drafting " + count, "Views");
        }
    }

    public partial class Element
    {
        // The element's extents: a room's or space's outline up to its height ("Height", else 10 feet), a point
        // element's place (a foot around it), a line element's ends; null for elements without a place, and
        // in a view that hides the element.
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (view != null && view.Hides(Id))
            {
                return null;
            }
            IList<XYZ> points;
            var height = 0d;
            if (this is SpatialElement spatial && spatial.Outline.Count > 0)
            {
                points = spatial.Outline;
                height = double.TryParse(Value("Height"), NumberStyles.Float, CultureInfo.InvariantCulture, out var h) ? h : 10;
            }
            else if (Location is LocationPoint point)
            {
                points = new[] { point.Point.Subtract(new XYZ(0.5, 0.5, 0.5)), point.Point.Add(new XYZ(0.5, 0.5, 0.5)) };
            }
            else if (Location is LocationCurve curve && curve.Curve != null)
            {
                points = new[] { curve.Curve.GetEndPoint(0), curve.Curve.GetEndPoint(1) };
            }
            else
            {
                return null;
            }
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z) + height),
            };
        }

        // Only what the view shows can be hidden in it: no views, nothing it hides already.
        public bool CanBeHidden(View view) => !(this is View) && Document == view.Document && !view.Hides(Id);
    }

    public partial class SubTransaction
    {
        public TransactionStatus Commit() => TransactionStatus.Committed;
    }

    // A group of transactions; the stand-in keeps no undo record, so rolling back only ends the group.
    public partial class TransactionGroup
    {
        private readonly Document _document;

        public TransactionGroup(Document document, string name)
        {
            _document = document;
            Name = name;
        }

        public string Name { get; }

        public TransactionStatus Start()
        {
            if (_document.IsModifiable)
            {
                throw new InvalidOperationException("A transaction group cannot start inside a transaction in " + _document.Title);
            }
            return TransactionStatus.Started;
        }

        public TransactionStatus RollBack() => TransactionStatus.RolledBack;

        public void Dispose() { }
    }
}
