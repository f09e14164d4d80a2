using IMAGINiT.ViewAndData;
using Newtonsoft.Json;

namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// The answer of the former viewing service to registering a file.
    /// </summary>
    internal class RegisterResponse : ErrorResponse
    {
        public string Result { get; set; }
    }
}
