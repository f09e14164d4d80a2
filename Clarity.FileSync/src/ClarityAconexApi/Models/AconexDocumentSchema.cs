using System.Collections.Generic;
using System.Xml.Serialization;

namespace ClarityAconexApi.Models
{
    /// <summary>The metadata fields that a project's register accepts on upload.</summary>
    public class AconexDocumentSchema
    {
        [XmlArray("Fields"), XmlArrayItem("Field")]
        public List<string> Fields { get; set; } = new List<string>();
    }
}
