// Stand-in for IMAGINiT.ViewAndData.ApiRawResponse: a response read as it came.
using RestSharp;

namespace IMAGINiT.ViewAndData
{
    public class ApiRawResponse : ApiResponseBase
    {
        internal ApiRawResponse(RestResponse response) : base(response)
        {
        }
    }
}
