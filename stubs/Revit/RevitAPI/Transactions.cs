// Stand-in for Autodesk Revit's API (RevitAPI.dll): Transaction, TransactionGroup.
// A rollback really undoes: the document is restored from the snapshot taken at Start. See stubs/Revit/README.md.
using System;

namespace Autodesk.Revit.DB
{
    public partial class Transaction : IDisposable
    {
        private readonly Document _doc;
        private readonly string _name;
        private Document.Snapshot _snap;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name) { _doc = document; _name = name; }

        public bool HasStarted() => _status == TransactionStatus.Started;

        public TransactionStatus Start()
        {
            if (string.IsNullOrEmpty(_name))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has no name.");
            if (_doc.CurrentTransaction != null || _status == TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(
                    "Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed.");
            _snap = _doc.TakeSnapshot();
            _doc.CurrentTransaction = this;
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// Commit runs no failure processing or regeneration and always reports Committed; in Revit
        /// it can return RolledBack when failures are not resolved.
        /// </summary>
        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _doc.CurrentTransaction = null;
            _snap = null;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _doc.Restore(_snap);
            _doc.CurrentTransaction = null;
            _snap = null;
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private Document.Snapshot _snap;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document, string name) { _doc = document; }

        public TransactionStatus Start()
        {
            if (_doc.CurrentTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot be started while a transaction is open.");
            if (_status == TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has already been started.");
            _snap = _doc.TakeSnapshot();
            _doc.OpenGroups++;
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// Assimilate is the same as Commit here; in Revit it merges the group's transactions into
        /// one undo entry.
        /// </summary>
        public TransactionStatus Assimilate() => Commit();

        public TransactionStatus Commit()
        {
            CheckEnd();
            _doc.OpenGroups--;
            _snap = null;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            CheckEnd();
            _doc.Restore(_snap);
            _doc.OpenGroups--;
            _snap = null;
            return _status = TransactionStatus.RolledBack;
        }

        private void CheckEnd()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started.");
            if (_doc.CurrentTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction inside the group is still open.");
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _doc.CurrentTransaction == null) RollBack();
        }
    }
}
