// Stand-in for IMAGINiT.ViewAndData.DataContracts.ManifestResponse: the derivatives of a translated file, as the
// model derivative service lists them; no caller reads more than whether it is an error.
namespace IMAGINiT.ViewAndData.DataContracts
{
    public class ManifestResponse : ErrorResponse
    {
    }
}
