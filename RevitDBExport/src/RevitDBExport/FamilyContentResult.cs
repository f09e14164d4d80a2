/*
 * Holds one family's comparison outcome: its id, name and category, whether it matched project
 * content, corporate content or nothing, how its version compares, and a message that the indexer
 * builds up.
 */
using Autodesk.Revit.DB;
using Clarity.RevitTaskUtils;

namespace RevitDBExport
{
    internal class FamilyContentResult
    {
        internal enum MatchEnum
        {
            Unmatched=0,
            ProjectContent=1,
            CorporateContent=2
        }
        /// <summary>
        /// These numeric values set the order of the report's detail rows.
        /// </summary>
        internal enum StatusEnum
        {
            NotApplicable=0,
            Unknown=1,
            UpToDate=2,
            Changed=3,
            OutOfDate=4
        }

        internal long Id { get; set; }
        internal string Name { get; set; }
        internal string Category { get; set; }
        internal MatchEnum Match { get; set; }
        internal StatusEnum Status { get; set; }
        internal string Message { get; set; }

        internal FamilyContentResult()
        {

        }
        /// <summary>
        /// Copies the id, name and category name from the family. Match and Status keep their zero
        /// values, Unmatched and NotApplicable, until the indexer sets them.
        /// </summary>
        internal FamilyContentResult(Family f)
        {
            this.Id = f.Id.AsLong();
            this.Name = f.Name;
            this.Category = f.FamilyCategory.Name;
        }
    }
}
