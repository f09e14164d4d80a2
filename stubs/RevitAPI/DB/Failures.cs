// Stand-in for the BIM modeller's API: failures (warnings and errors) posted while a model changes or
// opens, and their handling by failure processors.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public enum FailureResolutionType { Default, DeleteElements, DetachElements, UnlockConstraints }

    /// <summary>
    /// The modeller also has ProceedWithRollBack and WaitForUserInput, which this stub lacks.
    /// </summary>
    public enum FailureProcessingResult { Continue, ProceedWithCommit }

    public partial class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }

        public Guid Guid { get; }

        public bool Equals(FailureDefinitionId other) => other is object && other.Guid == Guid;

        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);

        public override int GetHashCode() => Guid.GetHashCode();

        public override string ToString() => Guid.ToString();
    }

    // The modeller's own failure definitions, grouped in nested classes; the stand-in defines none yet.
    public static partial class BuiltInFailures
    {
    }

    public partial class FailureHandlingOptions
    {
    }

    public partial class FailureMessageAccessor
    {
        private readonly FailureSeverity _severity;
        private readonly FailureDefinitionId _id;
        private readonly string _description;
        private readonly IList<FailureResolutionType> _resolutions;
        private readonly ICollection<ElementId> _failingElements;
        private FailureResolutionType _current = FailureResolutionType.Default;

        internal FailureMessageAccessor(FailureSeverity severity, FailureDefinitionId id, string description,
            IList<FailureResolutionType> resolutions, ICollection<ElementId> failingElements)
        {
            _severity = severity;
            _id = id;
            _description = description;
            _resolutions = resolutions;
            _failingElements = failingElements;
        }

        public FailureSeverity GetSeverity() => _severity;

        public string GetDescriptionText() => _description;

        public FailureDefinitionId GetFailureDefinitionId() => _id;

        public bool HasResolutions() => _resolutions.Count > 0;

        public bool HasResolutionOfType(FailureResolutionType type) => _resolutions.Contains(type);

        // The caption of the first resolution, e.g. "Delete Elements".
        public string GetDefaultResolutionCaption()
        {
            if (_resolutions.Count == 0)
            {
                return "";
            }
            // The modeller reads the caption from the failure definition, but this stub splits the
            // first resolution's type name at capitals.
            return string.Concat(_resolutions[0].ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
        }

        public FailureResolutionType GetCurrentResolutionType() => _current;

        public void SetCurrentResolutionType(FailureResolutionType type)
        {
            if (!HasResolutionOfType(type))
            {
                throw new ArgumentException("The failure has no resolution of type " + type);
            }
            _current = type;
        }

        public ICollection<ElementId> GetFailingElementIds() => _failingElements;
    }

    public partial class FailuresAccessor
    {
        private readonly Document _document;
        private readonly string _transactionName;
        private readonly List<FailureMessageAccessor> _messages;

        internal FailuresAccessor(Document document, string transactionName, IEnumerable<FailureMessageAccessor> messages)
        {
            _document = document;
            _transactionName = transactionName;
            _messages = messages.ToList();
        }

        // What remains unresolved once the failure processors are done.
        internal IList<FailureMessageAccessor> Remaining => _messages;

        public Document GetDocument() => _document;

        public string GetTransactionName() => _transactionName;

        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();

        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => _messages.Where(m => m.GetSeverity() == severity).ToList();

        /// <summary>
        /// Fixed true here, as is the next check, while the modeller's answer depends on the
        /// current failure-handling state.
        /// </summary>
        public bool IsElementsDeletionPermitted() => true;

        public bool IsFailureResolutionPermitted() => true;

        /// <summary>
        /// This stub returns a fresh object each call, not the options set on the transaction.
        /// </summary>
        public FailureHandlingOptions GetFailureHandlingOptions() => new FailureHandlingOptions();

        public void DeleteAllWarnings() => _messages.RemoveAll(m => m.GetSeverity() == FailureSeverity.Warning);

        public void DeleteElements(IList<ElementId> ids)
        {
            foreach (var id in ids)
            {
                _document.DeleteElement(id);
            }
            _messages.RemoveAll(m => m.GetFailingElementIds().Count > 0 && m.GetFailingElementIds().All(ids.Contains));
        }

        public void ResolveFailures(IList<FailureMessageAccessor> failures)
        {
            foreach (var failure in failures)
            {
                // Only DeleteElements changes the model here, and other types just drop the
                // message, while the modeller applies whichever resolution is current.
                if (failure.GetCurrentResolutionType() == FailureResolutionType.DeleteElements)
                {
                    foreach (var id in failure.GetFailingElementIds())
                    {
                        _document.DeleteElement(id);
                    }
                }
                _messages.Remove(failure);
            }
        }
    }
}
