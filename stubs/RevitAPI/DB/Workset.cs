// Stand-in for the BIM modeller's API: worksets of a workshared model.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum WorksetKind { UserWorkset, FamilyWorkset, StandardWorkset, ViewWorkset, OtherWorkset }

    public partial class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }

        public bool Equals(WorksetId other) => other is object && other.IntegerValue == IntegerValue;

        public override bool Equals(object obj) => Equals(obj as WorksetId);

        public override int GetHashCode() => IntegerValue;

        public override string ToString() => IntegerValue.ToString();
    }

    public partial class WorksetPreview
    {
        internal WorksetPreview(WorksetId id, string name)
        {
            Id = id;
            Name = name;
        }

        public WorksetId Id { get; }

        public string Name { get; }
    }

    public partial class Workset : WorksetPreview
    {
        internal Workset(WorksetId id, string name, WorksetKind kind, bool isOpen) : base(id, name)
        {
            Kind = kind;
            IsOpen = isOpen;
        }

        public WorksetKind Kind { get; }

        public bool IsOpen { get; internal set; }
    }

    public partial class WorksetTable
    {
        private readonly Document _document;

        internal WorksetTable(Document document) { _document = document; }

        public Workset GetWorkset(WorksetId id) => _document.Model.Worksets.FirstOrDefault(w => w.Id.Equals(id));
    }

    public partial class FilteredWorksetCollector
    {
        private IEnumerable<Workset> _worksets;

        public FilteredWorksetCollector(Document document) { _worksets = document.Model.Worksets; }

        public FilteredWorksetCollector OfKind(WorksetKind kind)
        {
            _worksets = _worksets.Where(w => w.Kind == kind);
            return this;
        }

        public IList<Workset> ToWorksets() => _worksets.ToList();
    }

    /// <summary>
    /// Revit's WorksetConfigurationOption also has OpenLastViewed. With only these two here, the
    /// default branch of Opens, which keeps worksets marked open, is reached only by a cast value.
    /// </summary>
    public enum WorksetConfigurationOption { OpenAllWorksets, CloseAllWorksets }

    // Which worksets to open with a model.
    public partial class WorksetConfiguration
    {
        private readonly HashSet<WorksetId> _open = new HashSet<WorksetId>();

        public WorksetConfiguration(WorksetConfigurationOption option) { Option = option; }

        public WorksetConfigurationOption Option { get; }

        public void Open(IList<WorksetId> worksetIds)
        {
            foreach (var id in worksetIds)
            {
                _open.Add(id);
            }
        }

        internal bool Opens(Workset workset)
        {
            switch (Option)
            {
                case WorksetConfigurationOption.OpenAllWorksets:
                    return true;
                case WorksetConfigurationOption.CloseAllWorksets:
                    return _open.Contains(workset.Id);
                default:
                    return workset.IsOpen || _open.Contains(workset.Id);
            }
        }
    }
}
