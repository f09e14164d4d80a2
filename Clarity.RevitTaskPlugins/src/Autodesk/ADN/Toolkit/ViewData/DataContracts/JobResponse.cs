using IMAGINiT.ViewAndData;
using Newtonsoft.Json;

namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// The answer to a translation job request: "success" or "created" when the job was taken.
    /// </summary>
    internal class JobResponse : ErrorResponse
    {
        public string result { get; set; }
        public string urn { get; set; }
    }
}
