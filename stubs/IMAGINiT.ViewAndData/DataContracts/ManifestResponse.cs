// Stand-in for IMAGINiT.ViewAndData.DataContracts.ManifestResponse: the derivatives of a translated file, as the
// model derivative service lists them.
namespace IMAGINiT.ViewAndData.DataContracts
{
    public class ManifestResponse : ErrorResponse
    {
        public string urn { get; set; }
        public string status { get; set; }
        public string progress { get; set; }
    }
}
