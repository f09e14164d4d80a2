using IMAGINiT.ViewAndData;
using Newtonsoft.Json;

namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// Signed addresses to PUT the parts of an upload to, and the key that ties the parts together.
    /// </summary>
    internal class SignedUploadUrls : ErrorResponse
    {
        public string uploadKey { get; set; }
        public System.Collections.Generic.List<string> urls { get; set; } = new System.Collections.Generic.List<string>();
        [JsonIgnore] public string UploadKey => uploadKey;
        [JsonIgnore] public System.Collections.Generic.List<string> Urls => urls;
    }
}
