using IMAGINiT.ViewAndData;
using Newtonsoft.Json;

namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// The file extensions the former viewing service translates.
    /// </summary>
    internal class SupportedFormats : ErrorResponse
    {
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> Extensions { get; set; }
    }
}
