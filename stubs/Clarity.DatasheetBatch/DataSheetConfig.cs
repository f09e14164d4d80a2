// Stand-in for Clarity.DatasheetBatch's DataSheetConfig: what to print for a category and how.
using System.Collections.Generic;

namespace Clarity.DatasheetBatch
{
    public class DataSheetConfig
    {
        public DataSheetConfig(string category)
        {
            Category = category;
        }

        public string Category { get; }

        /// <summary>The bookmark of an item, its fields in brackets: "[Number]:[Name]".</summary>
        public string ItemNameFields { get; set; }

        public string ReportHeaderFile { get; set; }

        /// <summary>"Field=Value" pairs, comma-separated, that an item must match.</summary>
        public string Filter { get; set; }

        /// <summary>The field the items are printed in the order of.</summary>
        public string Sort { get; set; }

        public string Template { get; set; }

        public bool IncludeTOC { get; set; }

        public string TOCTitle { get; set; }

        public string TOCContinuedText { get; set; }

        public string Footer { get; set; }

        /// <summary>Values the keywords of titles and footers take: [Project], [Category], [Date]...</summary>
        public Dictionary<string, string> Data { get; } = new Dictionary<string, string>();
    }
}
