// Stand-in for the BIM modeller's API: the custom export, which walks a 3D view and hands what it shows to
// an export context (an add-in's writer of its own format).
using System;

namespace Autodesk.Revit.DB
{
    public interface IExportContext
    {
        bool Start();

        void Finish();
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
                _context.Finish();
            }
        }

        public void Dispose()
        {
        }
    }
}
