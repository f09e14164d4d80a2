using System;
using System.Collections.Generic;
using System.Linq;

namespace ClarityTaskService
{
    /// <summary>
    /// The dialogs that dialog suppression leaves open: titles holding one of the names of the
    /// "IgnoreDialogNames" setting (comma separated, case ignored).
    /// </summary>
    internal class ListOfIgnoredNames
    {
        private static readonly Lazy<ListOfIgnoredNames> _instance = new Lazy<ListOfIgnoredNames>(() => new ListOfIgnoredNames());
        private readonly List<string> _names;

        private ListOfIgnoredNames()
        {
            _names = (ConfigUtility.GetStringList("IgnoreDialogNames") ?? new List<string>())
                .Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
        }

        public static ListOfIgnoredNames Instance => _instance.Value;

        public bool IgnoreName(string windowName)
        {
            return !string.IsNullOrEmpty(windowName) && _names.Any(n => windowName.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
