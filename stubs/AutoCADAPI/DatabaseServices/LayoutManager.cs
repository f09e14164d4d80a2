// Stand-in for the CAD drawing program's layout manager (Autodesk.AutoCAD.DatabaseServices.LayoutManager): the
// current layout of the open drawing, which plots and exports take.
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        public string CurrentLayout
        {
            get { return Application.DocumentManager.MdiActiveDocument.Database.CurrentLayout; }
            set
            {
                Database db = Application.DocumentManager.MdiActiveDocument.Database;
                Layout layout = db.Objects.OfType<Layout>().FirstOrDefault(l => string.Equals(l.LayoutName, value, StringComparison.OrdinalIgnoreCase));
                if (layout == null)
                    throw new ArgumentException("eInvalidInput: no layout " + value);
                db.CurrentLayout = layout.LayoutName;
            }
        }
    }
}
