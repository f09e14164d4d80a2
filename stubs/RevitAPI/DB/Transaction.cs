// Stand-in for the BIM modeller's API: transactions; a document changes only inside one.
using System;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Error }

    public partial class Transaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            _document = document;
            Name = name;
        }

        public string Name { get; }

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction != null)
            {
                throw new InvalidOperationException("A transaction is already open in " + _document.Title);
            }
            _document.OpenTransaction = this;
            _status = TransactionStatus.Started;
            return _status;
        }

        public bool HasStarted() => _status == TransactionStatus.Started;

        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        /// <summary>
        /// Always commits; the modeller's Commit may end rolled back when failures arise.
        /// </summary>
        public TransactionStatus Commit()
        {
            if (!HasStarted())
            {
                throw new InvalidOperationException("The transaction has not been started.");
            }
            _document.OpenTransaction = null;
            _status = TransactionStatus.Committed;
            _document.IsModified = true;
            _document.Application.RaiseDocumentChanged(new DocumentChangedEventArgs(_document, Name));
            return _status;
        }

        /// <summary>
        /// Keeps all changes and never throws, unlike the modeller, which undoes them and throws
        /// unless started.
        /// </summary>
        public TransactionStatus RollBack()
        {
            if (HasStarted())
            {
                _document.OpenTransaction = null;
            }
            _status = TransactionStatus.RolledBack;
            return _status;
        }

        public void Dispose()
        {
            if (HasStarted())
            {
                RollBack();
            }
        }
    }
}
