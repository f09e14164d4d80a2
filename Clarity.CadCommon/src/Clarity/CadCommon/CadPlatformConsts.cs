/*
 * Maps each supported CAD release through two lookups: the enum member gives its year string in
 * CadVToRegistryDesc, and that year gives the release number in CadVToVersion, so the 2020 member
 * leads to "2020" and then to "23.1". A key missing from either dictionary makes the indexer throw
 * KeyNotFoundException, so a new release needs an enum member and an entry in both dictionaries.
 */
using System.Collections.Generic;

namespace Clarity.CadCommon
{
    /// <summary>
    /// The CAD program's releases that the task server supports: the year and the release number of each
    /// (the release number names its registry key, R24.3 for 2024), oldest first.
    /// </summary>
    public static class CadPlatformConsts
    {
        /// <summary>
        /// Members take the values 0 to 8 in declaration order, so comparing two members compares
        /// their release years.
        /// </summary>
        public enum SupportedCADVersionsDesc
        {
            AutoCAD2017,
            AutoCAD2018,
            AutoCAD2019,
            AutoCAD2020,
            AutoCAD2021,
            AutoCAD2022,
            AutoCAD2023,
            AutoCAD2024,
            AutoCAD2025
        }

        public static readonly Dictionary<SupportedCADVersionsDesc, string> CadVToRegistryDesc = new Dictionary<SupportedCADVersionsDesc, string>
        {
            { SupportedCADVersionsDesc.AutoCAD2017, "2017" },
            { SupportedCADVersionsDesc.AutoCAD2018, "2018" },
            { SupportedCADVersionsDesc.AutoCAD2019, "2019" },
            { SupportedCADVersionsDesc.AutoCAD2020, "2020" },
            { SupportedCADVersionsDesc.AutoCAD2021, "2021" },
            { SupportedCADVersionsDesc.AutoCAD2022, "2022" },
            { SupportedCADVersionsDesc.AutoCAD2023, "2023" },
            { SupportedCADVersionsDesc.AutoCAD2024, "2024" },
            { SupportedCADVersionsDesc.AutoCAD2025, "2025" }
        };

        public static readonly Dictionary<string, string> CadVToVersion = new Dictionary<string, string>
        {
            { "2017", "21.0" }, { "2018", "22.0" }, { "2019", "23.0" }, { "2020", "23.1" }, { "2021", "24.0" },
            { "2022", "24.1" }, { "2023", "24.2" }, { "2024", "24.3" }, { "2025", "25.0" }
        };
    }
}
