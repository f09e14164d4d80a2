// Stand-in for the BIM modeller's API: the performance adviser, whose rules look for what slows a model
// down and report each finding as a failure message. The stand-in's rules: unused element types, in-place
// families, imported CAD drawings, and the warnings the model holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public static partial class BuiltInFailures
    {
        public static partial class PerformanceFailures
        {
            public static FailureDefinitionId UnusedFamiliesAndTypes { get; } = new FailureDefinitionId(new Guid("3b3a1b6e-1f0e-4c39-9a3e-5a0c1f7a0001"));
            public static FailureDefinitionId InPlaceFamilies { get; } = new FailureDefinitionId(new Guid("3b3a1b6e-1f0e-4c39-9a3e-5a0c1f7a0002"));
            public static FailureDefinitionId ImportedCadInstances { get; } = new FailureDefinitionId(new Guid("3b3a1b6e-1f0e-4c39-9a3e-5a0c1f7a0003"));
            public static FailureDefinitionId ModelWarnings { get; } = new FailureDefinitionId(new Guid("3b3a1b6e-1f0e-4c39-9a3e-5a0c1f7a0004"));
        }
    }

    public partial class PerformanceAdviserRuleId : IEquatable<PerformanceAdviserRuleId>
    {
        /// <summary>
        /// Internal in this stub, so add-in code cannot make a rule id; Revit's
        /// PerformanceAdviserRuleId has a public constructor that takes a Guid.
        /// </summary>
        internal PerformanceAdviserRuleId(Guid guid) { Guid = guid; }

        public Guid Guid { get; }

        public bool Equals(PerformanceAdviserRuleId other) => other is object && other.Guid == Guid;

        public override bool Equals(object obj) => Equals(obj as PerformanceAdviserRuleId);

        public override int GetHashCode() => Guid.GetHashCode();
    }

    public partial class PerformanceAdviser
    {
        private sealed class Rule
        {
            internal PerformanceAdviserRuleId Id;
            internal string Name;
            internal FailureDefinitionId Failure;
            internal Func<Document, IEnumerable<ICollection<ElementId>>> Findings;
        }

        private static readonly PerformanceAdviser _adviser = new PerformanceAdviser();

        private readonly List<Rule> _rules;

        private PerformanceAdviser()
        {
            // This stub has only these four rules, far fewer than Revit's built-in set of adviser
            // rules.
            _rules = new List<Rule>
            {
                new Rule
                {
                    Name = "Project contains unused families and types", Failure = BuiltInFailures.PerformanceFailures.UnusedFamiliesAndTypes,
                    Findings = d => one(d.GetUnusedElements(new HashSet<ElementId>())),
                },
                new Rule
                {
                    Name = "In-place families", Failure = BuiltInFailures.PerformanceFailures.InPlaceFamilies,
                    Findings = d => d.Elements.Values.OfType<Family>().Where(f => f.IsInPlace).Select(f => (ICollection<ElementId>)new List<ElementId> { f.Id }),
                },
                new Rule
                {
                    Name = "Imported CAD drawings", Failure = BuiltInFailures.PerformanceFailures.ImportedCadInstances,
                    Findings = d => d.Elements.Values.OfType<ImportInstance>().Select(i => (ICollection<ElementId>)new List<ElementId> { i.Id }),
                },
                new Rule
                {
                    Name = "Warnings in the project", Failure = BuiltInFailures.PerformanceFailures.ModelWarnings,
                    Findings = d => d.GetWarnings().Select(w => w.GetFailingElements()),
                },
            };
            for (var i = 0; i < _rules.Count; i++)
            {
                _rules[i].Id = new PerformanceAdviserRuleId(_rules[i].Failure.Guid);
            }
        }

        public static PerformanceAdviser GetPerformanceAdviser() => _adviser;

        public IList<PerformanceAdviserRuleId> GetAllRuleIds() => _rules.Select(r => r.Id).ToList();

        public string GetRuleName(PerformanceAdviserRuleId id) => rule(id).Name;

        public IList<FailureMessage> ExecuteAllRules(Document document) => ExecuteRules(document, GetAllRuleIds());

        // One failure message per finding, described as "<rule name> - <n> element(s)".
        public IList<FailureMessage> ExecuteRules(Document document, IList<PerformanceAdviserRuleId> rules)
        {
            var messages = new List<FailureMessage>();
            foreach (var r in rules.Select(rule))
            {
                foreach (var elements in r.Findings(document).Where(e => e.Count > 0))
                {
                    messages.Add(new FailureMessage(new XElement("Failure",
                        new XAttribute("severity", "Warning"),
                        new XAttribute("guid", r.Failure.Guid),
                        new XAttribute("description", r.Name + " - " + elements.Count + " element(s)"),
                        new XAttribute("elements", string.Join(",", elements.Select(e => e.Value))))));
                }
            }
            return messages;
        }

        private Rule rule(PerformanceAdviserRuleId id) => _rules.FirstOrDefault(r => r.Id.Equals(id)) ?? throw new ArgumentException("No such rule: " + id?.Guid);

        private static IEnumerable<ICollection<ElementId>> one(ICollection<ElementId> elements) => new[] { elements };
    }

    public partial class FailureMessage
    {
        // The adviser's findings offer no resolution.
        public bool HasResolutions() => false;

        public string GetDefaultResolutionCaption() => "";
    }
}
