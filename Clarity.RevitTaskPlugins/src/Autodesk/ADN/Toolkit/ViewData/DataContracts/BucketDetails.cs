using IMAGINiT.ViewAndData;
using Newtonsoft.Json;

namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// A storage bucket of the service.
    /// </summary>
    internal class BucketDetails : ErrorResponse
    {
        public string bucketKey { get; set; }
        public string bucketOwner { get; set; }
        public string policyKey { get; set; }
    }
}
