using IMAGINiT.ViewAndData;
using Newtonsoft.Json;

namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// A stored object (an uploaded file): its id (the file id the viewer and the translation jobs take), key and size.
    /// </summary>
    internal class ObjectDetails : ErrorResponse
    {
        public string bucketKey { get; set; }
        public string objectId { get; set; }
        public string objectKey { get; set; }
        public long size { get; set; }
        public string location { get; set; }
    }
}
