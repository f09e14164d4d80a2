// Stand-in for the BIM modeller's API: the session's print and export events.
using System;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public event EventHandler<ViewPrintingEventArgs> ViewPrinting;

        public event EventHandler<ViewPrintedEventArgs> ViewPrinted;

        public event EventHandler<FileExportedEventArgs> FileExported;

        internal void RaiseViewPrinting(ViewPrintingEventArgs args) => RaiseToEachHandler(ViewPrinting, args);

        internal void RaiseViewPrinted(ViewPrintedEventArgs args) => RaiseToEachHandler(ViewPrinted, args);

        /// <summary>
        /// Invoked directly: a handler that throws skips the rest and reaches the caller, unlike
        /// the print events.
        /// </summary>
        internal void RaiseFileExported(FileExportedEventArgs args) => FileExported?.Invoke(this, args);
    }
}
