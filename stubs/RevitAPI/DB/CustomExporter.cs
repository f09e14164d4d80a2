// Stand-in for the BIM modeller's API: the custom export, which walks a 3D view and hands what it shows to
// an export context (an add-in's writer of its own format): the view, then each element of the model it shows.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public interface IExportContext
    {
        bool Start();

        void Finish();

        RenderNodeAction OnViewBegin(ViewNode node);

        void OnViewEnd(ElementId elementId);

        RenderNodeAction OnElementBegin(ElementId elementId);

        void OnElementEnd(ElementId elementId);
    }

    public enum RenderNodeAction { Proceed, Skip }

    public partial class ViewNode
    {
        internal ViewNode(ElementId viewId) { ViewId = viewId; }

        public ElementId ViewId { get; }
    }

    public partial class CustomExporter : IDisposable
    {
        private readonly Document _document;
        private readonly IExportContext _context;

        public CustomExporter(Document document, IExportContext context)
        {
            _document = document;
            _context = context;
        }

        public bool IncludeGeometricObjects { get; set; }

        public bool ShouldStopOnError { get; set; }

        public void Export(View view)
        {
            if (!(view is View3D) || _document.GetElement(view.Id) != view)
            {
                throw new ArgumentException("Not a 3D view of the exported document: " + view?.Name);
            }
            if (_context.Start())
            {
                if (_context.OnViewBegin(new ViewNode(view.Id)) == RenderNodeAction.Proceed)
                {
                    foreach (var element in _document.Elements.Values.Where(e => !(e is View) && e.Category != null).ToList())
                    {
                        if (_context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
                            _context.OnElementEnd(element.Id);
                    }
                }
                _context.OnViewEnd(view.Id);
                _context.Finish();
            }
        }

        public void Dispose()
        {
        }
    }
}
