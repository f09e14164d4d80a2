using System;
using System.Collections.Generic;

namespace Clarity.ScriptExtPlugins
{
    /// <summary>
    /// Reads where a script task takes its input or puts its output from the task parameter's value
    /// ("Network", "ProjectWise", "BIM 360/ACC"; the IOTypes names are taken too), case and spaces ignored.
    /// </summary>
    internal static class IOMapper
    {
        private static readonly Dictionary<string, IOTypes> Targets = new Dictionary<string, IOTypes>(StringComparer.OrdinalIgnoreCase)
        {
            { "Network", IOTypes.Network },
            { "ProjectWise", IOTypes.Projectwise },
            { "BIM360/ACC", IOTypes.AdskAcc },
            { "AdskAcc", IOTypes.AdskAcc }
        };

        /// <returns>false, with a target that is none of the IOTypes (the callers' "unknown" case), when the value names no target</returns>
        public static bool TryGetTarget(string parameterValue, out IOTypes target)
        {
            if (Targets.TryGetValue((parameterValue ?? "").Replace(" ", ""), out target))
                return true;
            target = (IOTypes)(-1);
            return false;
        }
    }
}
