// Stand-in for the BIM modeller's API: worksharing (workset previews, giving back borrowed elements and worksets).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public interface ICentralLockedCallback
    {
        bool ShouldWaitForLockAvailability();
    }

    public partial class TransactWithCentralOptions
    {
        public ICentralLockedCallback LockCallback { get; private set; }

        public void SetLockCallback(ICentralLockedCallback callback) { LockCallback = callback; }
    }

    public partial class RelinquishOptions
    {
        public RelinquishOptions(bool relinquishEverything)
        {
            RelinquishEverything = relinquishEverything;
        }

        public bool RelinquishEverything { get; }
    }

    public partial class RelinquishedItems
    {
        private readonly ICollection<ElementId> _elements;
        private readonly ICollection<WorksetId> _worksets;

        internal RelinquishedItems(ICollection<ElementId> elements, ICollection<WorksetId> worksets)
        {
            _elements = elements;
            _worksets = worksets;
        }

        public ICollection<ElementId> GetRelinquishedElements() => _elements;

        public ICollection<WorksetId> GetRelinquishedWorksets() => _worksets;
    }

    public static partial class WorksharingUtils
    {
        // The worksets of a model on disk, read without opening it.
        public static IList<WorksetPreview> GetUserWorksetInfo(ModelPath path)
        {
            var model = ModelFile.Read(Document.LocalPath(path));
            if (!model.IsWorkshared)
            {
                throw new InvalidOperationException("The model is not workshared: " + ModelPathUtils.ConvertModelPathToUserVisiblePath(path));
            }
            return model.Worksets.Where(w => w.Kind == WorksetKind.UserWorkset)
                .Select(w => new WorksetPreview(w.Id, w.Name)).ToList();
        }

        // Gives back what the session borrowed: the elements changed in it and the worksets it made editable.
        public static RelinquishedItems RelinquishOwnership(Document document, RelinquishOptions options, TransactWithCentralOptions transactOptions)
        {
            if (!document.IsWorkshared)
            {
                throw new InvalidOperationException("The document is not workshared: " + document.Title);
            }
            // Unlike Revit, both option arguments are ignored. Even with RelinquishEverything
            // false, every borrowed element and workset is given back, no central model is reached
            // and the lock callback is never called.
            var items = new RelinquishedItems(document.BorrowedElements.ToList(), document.BorrowedWorksets.ToList());
            document.BorrowedElements.Clear();
            document.BorrowedWorksets.Clear();
            return items;
        }
    }
}
