/*
 * Reads one Map element of the mapping XML once, in the constructor: the source and parameter
 * names, an optional static value or dynamic template, an optional compiled XPath condition and a
 * chain of string operations. A caller checks ConditionMet against a metadata document and then
 * passes the value through TransformWithOperations; both only read state fixed at construction. A
 * bad XPath or an unknown operation type fails while the map is read, not when it is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

namespace Clarity.FileAccessor
{
    /// <summary>
    /// One map of an AttributeMappingConfig: the parameter From (found in Source) is written as To,
    /// when its Condition (an XPath on the metadata XML) holds, after its Operations.
    /// </summary>
    public class AttributeMapping
    {
        private readonly XPathExpression _condition;
        private readonly List<Func<string, string>> _operations = new List<Func<string, string>>();

        internal AttributeMapping(XmlElement map)
        {
            Source = map.GetAttribute("Source");
            From = map.GetAttribute("From");
            // With no To attribute the parameter keeps its own name, so From="Sheet Number" alone
            // writes Sheet Number.
            To = map.HasAttribute("To") ? map.GetAttribute("To") : From;
            // Unlike the other attributes, which read as "" when absent, StaticValue is null when
            // absent, so an empty StaticValue="" can still be told apart.
            StaticValue = map.HasAttribute("StaticValue") ? map.GetAttribute("StaticValue") : null;
            DynamicTemplate = map.GetAttribute("DynamicTemplate");

            string condition = map.GetAttribute("Condition");
            // An empty or missing Condition leaves _condition null, which ConditionMet treats as
            // always met.
            if (condition.Length > 0)
            {
                // Compiling here makes an invalid XPath throw while the config is parsed.
                _condition = XPathExpression.Compile(condition);
            }

            // Operations are kept in document order, and TransformWithOperations applies them in
            // that order.
            foreach (XmlElement op in map.SelectNodes("Operation"))
            {
                _operations.Add(readOperation(op));
            }
        }

        /// <summary>
        /// ProjectInfo, View, Static, Dynamic, BIM360, Office365, Aconex or ProjectWiseDocument/Folder/Project/Environment/Transaction
        /// </summary>
        public string Source { get; private set; }

        public string From { get; private set; }

        public string To { get; private set; }

        public string StaticValue { get; private set; }

        public bool IsDynamic => Source.Equals("Dynamic", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A template of [filename], [date]... and [Metadata:Name] placeholders
        /// </summary>
        public string DynamicTemplate { get; private set; }

        public bool HasOperations => _operations.Count > 0;

        public bool ConditionMet(XmlDocument xml)
        {
            if (_condition == null)
            {
                return true;
            }

            // The result type follows the XPath expression: boolean, number, string or node-set;
            // each case below turns it into a truth value.
            object result = xml.CreateNavigator().Evaluate(_condition);
            switch (result)
            {
                case bool b:
                    return b;
                case double d:
                    // A number counts as true unless it is zero or NaN; e.g. count(//Sheet) giving
                    // 0 is false and 2 is true.
                    return d != 0 && !double.IsNaN(d);
                case string s:
                    return s.Length > 0;
                case XPathNodeIterator nodes:
                    return nodes.Count > 0;
                default:
                    return false;
            }
        }

        public string TransformWithOperations(string value)
        {
            // Each operation gets the previous one's output; with no operations the value comes
            // back unchanged.
            return _operations.Aggregate(value, (current, op) => op(current));
        }

        private static Func<string, string> readOperation(XmlElement op)
        {
            string type = op.GetAttribute("Type");
            // The Type is matched without regard to case, so "Replace" and "REPLACE" are the same.
            switch (type.ToUpper())
            {
                case "REPLACE":
                    // Find is a regular expression, matched without regard to case and built once
                    // per map; ReplaceWith may use regex substitutions such as $1.
                    var find = new Regex(op.GetAttribute("Find"), RegexOptions.IgnoreCase);
                    string replaceWith = op.GetAttribute("ReplaceWith");
                    return v => find.Replace(v, replaceWith);
                case "UPPER":
                    return v => v.ToUpper();
                case "LOWER":
                    return v => v.ToLower();
                case "TRIM":
                    return v => v.Trim();
                default:
                    throw new FormatException($"Unknown attribute mapping operation '{type}'");
            }
        }
    }
}
