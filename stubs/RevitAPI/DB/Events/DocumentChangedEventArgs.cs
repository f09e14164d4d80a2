// Stand-in for the BIM modeller's API: raised after a transaction has changed a document.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _document;
        private readonly string _transactionName;

        internal DocumentChangedEventArgs(Document document, string transactionName)
        {
            _document = document;
            _transactionName = transactionName;
        }

        public Document GetDocument() => _document;

        public IList<string> GetTransactionNames() => new List<string> { _transactionName };

        // The stand-in's transactions record no element changes yet.
        public ICollection<ElementId> GetAddedElementIds() => new List<ElementId>();

        public ICollection<ElementId> GetModifiedElementIds() => new List<ElementId>();

        public ICollection<ElementId> GetDeletedElementIds() => new List<ElementId>();
    }
}
