using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Clarity.SysUtils
{
    /// <summary>
    ///     File name wildcards (* and ?) as they match in a folder listing, ignoring case.
    /// </summary>
    public static class FindFilesByRegex
    {
        /// <summary>
        ///     True when the name matches one of the wildcards.
        /// </summary>
        public static bool MatchesName(string name, IList<string> patterns)
        {
            return patterns.Any(p => FindFilesPatternToRegex.Convert(p.Trim()).IsMatch(name));
        }

        public static class FindFilesPatternToRegex
        {
            /// <summary>
            ///     The expression that matches a whole name against the wildcard: "*.rvt" matches "A.rvt" but not "A.rvt.bak".
            /// </summary>
            public static Regex Convert(string pattern)
            {
                var expression = Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".");
                return new Regex("^" + expression + "$", RegexOptions.IgnoreCase);
            }
        }
    }
}
