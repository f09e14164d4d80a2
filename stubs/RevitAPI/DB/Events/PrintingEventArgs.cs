// Stand-in for the BIM modeller's API: raised around each view a print handles, and after a file export.
using System;

namespace Autodesk.Revit.DB.Events
{
    public partial class ViewPrintingEventArgs : EventArgs
    {
        /// <summary>
        /// Unlike the modeller's own event arguments for this event, this stub offers no way to
        /// cancel the print.
        /// </summary>
        internal ViewPrintingEventArgs(Document document, View view, int index, int totalViews)
        {
            Document = document;
            View = view;
            Index = index;
            TotalViews = totalViews;
        }

        public Document Document { get; }
        public View View { get; }
        public int Index { get; }
        public int TotalViews { get; }
    }

    public partial class ViewPrintedEventArgs : EventArgs
    {
        internal ViewPrintedEventArgs(Document document, View view, int index, int totalViews)
        {
            Document = document;
            View = view;
            Index = index;
            TotalViews = totalViews;
        }

        public Document Document { get; }
        public View View { get; }
        public int Index { get; }
        public int TotalViews { get; }
    }

    public partial class FileExportedEventArgs : EventArgs
    {
        internal FileExportedEventArgs(Document document, string path)
        {
            Document = document;
            Path = path;
        }

        public Document Document { get; }
        public string Path { get; }
    }
}
