using System;
using System.Linq;
using System.Reflection;

namespace Clarity.SysUtils
{
    public static class AssemblyHelper
    {
        /// <summary>
        ///     The assembly of that simple name already loaded in this process (any case), or null.
        /// </summary>
        public static Assembly GetLoadedAssemblyByName(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
