using System.Collections.Generic;

namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// A translation job: the file (its base64 URN, whether it is a zip and its root file) and the formats to make.
    /// </summary>
    internal class JobRequest
    {
        public JobInput input { get; } = new JobInput();
        public JobOutput output { get; } = new JobOutput();

        public class JobInput
        {
            public string urn { get; set; }
            public bool compressedUrn { get; set; }
            public string rootFilename { get; set; }
        }

        public class JobOutput
        {
            public List<JobFormat> formats { get; } = new List<JobFormat>();
        }
    }
}
