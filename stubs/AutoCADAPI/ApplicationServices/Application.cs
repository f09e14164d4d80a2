// Stand-in for the CAD drawing program's application object (Autodesk.AutoCAD.ApplicationServices.Core.Application).
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        internal static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        // The release the stand-in plays: 24.3 is the 2024 release.
        public static Version Version { get; } = new Version(24, 3);

        public static object GetSystemVariable(string name)
        {
            object value;
            if (!SystemVariables.TryGetValue(name, out value))
                throw new ArgumentException("Unknown system variable: " + name);
            return value;
        }
    }
}
