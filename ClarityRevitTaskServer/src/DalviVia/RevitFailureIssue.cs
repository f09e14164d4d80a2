/*
 * Plain settable record of one Revit failure: its document, definition id, description, severity,
 * whether resolutions exist and the current resolution type.
 */
namespace DalviVia
{
    public class RevitFailureIssue
    {
        public string DocumentName { get; set; }
        public string FailureDefinitionID { get; set; }
        public string Description { get; set; }
        public string Severity { get; set; }
        public bool HasResolutions { get; set; }
        public string CurrentResolutionType { get; set; }
    }
}
