using System.Xml.Serialization;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// A family file of the corporate content library, as the central server's content index holds it: its
    /// file, its category and the document version it was indexed at.
    /// </summary>
    [XmlType(Namespace = "http://www.taskplatform.example/ContentService")]
    public class Content
    {
        public string Filename { get; set; }
        public long CategoryId { get; set; }
        public string DocumentVersion { get; set; }
    }
}
