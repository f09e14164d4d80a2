using System.Windows.Automation;

namespace ClarityTaskService.DialogResolution
{
    static class AutomationElementExtensions
    {
        /// <summary>The text a control holds: its value, or else its name.</summary>
        public static string GetText(this AutomationElement element)
        {
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var value))
            {
                return ((ValuePattern)value).Current.Value;
            }
            return element.Current.Name;
        }
    }
}
