// Stand-in for IMAGINiT.ViewAndData.ApiResponse<T>: a response with its JSON body read as T (null when the body
// is no T).
using Newtonsoft.Json;
using RestSharp;

namespace IMAGINiT.ViewAndData
{
    public class ApiResponse<T> : ApiResponseBase where T : class
    {
        internal ApiResponse(RestResponse response) : base(response)
        {
            try
            {
                Data = string.IsNullOrEmpty(Content) ? null : JsonConvert.DeserializeObject<T>(Content);
            }
            catch (JsonException)
            {
                Data = null;
            }
        }

        public T Data { get; }
    }
}
