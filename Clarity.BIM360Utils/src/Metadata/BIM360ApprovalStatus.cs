/*
 * Data holders for document metadata on its way to the XML export: an approval status label and
 * value, custom attributes, and the task metadata that combines them.
 */
using System.Collections.Generic;

namespace Clarity.BIM360Utils.Metadata
{
   public class BIM360ApprovalStatus
    {
        public string label { get; set; }
        public string value { get; set; }
    }
    
    public class BIM360CustomAttribute
    {
        public int id { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Filled by the Copy extension, which stores empty strings instead of nulls everywhere except
    /// description.
    /// </summary>
    public class BIM360DocumentTaskMetadata
    {
        public string name { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string nameWithoutExtension { get; set; }
        public string extension { get; set; }
        public string number { get; set; }
        public string entityType { get; set; }
        public int revisionNumber { get; set; }
        public string processState { get; set; }
        public BIM360ApprovalStatus approvalStatus { get; set; }
        public List<BIM360CustomAttribute> customAttributes { get; set; }
    }

}
