/*
 * Looks up one control below a parent automation element by its control type, and by how its name
 * or automation id compares with a search text. Details describes that search for log messages.
 * Find walks every descendant of the given type in the order UI Automation returns them and stops
 * at the first match. The matches helper applies the chosen comparison and ignores case.
 */
using System;
using System.Windows.Automation;

namespace ClarityTaskService.DialogResolution
{
    /// <summary>
    /// Finds, below a dialog, the first control of a control type whose name (or, failing that, automation id)
    /// matches a text.
    /// </summary>
    class DialogFindControlRule : IDialogFindRule
    {
        private readonly string _text;
        private readonly int _controlTypeId;
        private readonly AutomationElement _parent;
        private readonly DialogFindConsts.ComparisonTypeEnum _comparison;

        public DialogFindControlRule(string text, int controlTypeId, AutomationElement parent, DialogFindConsts.ComparisonTypeEnum comparison)
        {
            _text = text;
            _controlTypeId = controlTypeId;
            _parent = parent;
            _comparison = comparison;
        }

        public AutomationElement Find()
        {
            // Descendants searches the whole subtree below the parent, not just its direct
            // children.
            var controls = _parent.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.LookupById(_controlTypeId)));
            foreach (AutomationElement control in controls)
            {
                // The name is tried first and the automation id second, so a control matches if
                // either one fits the comparison.
                if (matches(control.Current.Name) || matches(control.Current.AutomationId))
                {
                    return control;
                }
            }
            return null;
        }

        public string Details()
        {
            return $"{ControlType.LookupById(_controlTypeId)?.ProgrammaticName} named '{_text}' ({_comparison})";
        }

        private bool matches(string name)
        {
            // A null or empty value never matches, so a control with no name can still match by
            // its automation id.
            if (string.IsNullOrEmpty(name)) return false;
            switch (_comparison)
            {
                case DialogFindConsts.ComparisonTypeEnum.StartsWith:
                    return name.StartsWith(_text, StringComparison.OrdinalIgnoreCase);
                case DialogFindConsts.ComparisonTypeEnum.Contains:
                    return name.IndexOf(_text, StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    return string.Equals(name, _text, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
