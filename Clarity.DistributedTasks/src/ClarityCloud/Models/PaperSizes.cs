/*
 * Supplies the fixed list of paper sizes a cloud task server offers: ISO A sizes in millimetres,
 * and US and ARCH sizes in inches, each with its shorter side first.
 */
using System.Collections.Generic;
using Clarity.DistributedTasks.Proxies;

namespace Clarity.DistributedTasks.ClarityCloud.Models
{
    /// <summary>
    /// The standard paper sizes a cloud task server offers (the cloud keeps no list of its own).
    /// </summary>
    internal static class PaperSizes
    {
        /// <summary>
        /// Builds a new list of 13 entries on each call, so a caller may change its copy without
        /// affecting anyone else's.
        /// </summary>
        internal static IList<PaperSize> GetAll()
        {
            return new List<PaperSize>
            {
                new PaperSize("A0", 841, 1189, "mm"),
                new PaperSize("A1", 594, 841, "mm"),
                new PaperSize("A2", 420, 594, "mm"),
                new PaperSize("A3", 297, 420, "mm"),
                new PaperSize("A4", 210, 297, "mm"),
                new PaperSize("Letter", 8.5, 11, "in"),
                new PaperSize("Legal", 8.5, 14, "in"),
                new PaperSize("Tabloid", 11, 17, "in"),
                new PaperSize("ARCH A", 9, 12, "in"),
                new PaperSize("ARCH B", 12, 18, "in"),
                new PaperSize("ARCH C", 18, 24, "in"),
                new PaperSize("ARCH D", 24, 36, "in"),
                new PaperSize("ARCH E", 36, 48, "in"),
            };
        }
    }
}
