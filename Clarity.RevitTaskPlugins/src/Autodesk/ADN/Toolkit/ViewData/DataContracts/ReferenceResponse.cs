using IMAGINiT.ViewAndData;
using Newtonsoft.Json;

namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// The answer to setting a file's references.
    /// </summary>
    internal class ReferenceResponse : ErrorResponse
    {
        public string Result { get; set; }
    }
}
