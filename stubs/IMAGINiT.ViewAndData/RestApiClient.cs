// Stand-in for IMAGINiT.ViewAndData.RestApiClient: sends requests to the service at its address through RestSharp.
using RestSharp;

namespace IMAGINiT.ViewAndData
{
    public class RestApiClient
    {
        private readonly RestClient _client;

        public RestApiClient(string serviceUrl)
        {
            _client = new RestClient(serviceUrl);
        }

        public ApiResponse<T> Execute<T>(ApiRequest request) where T : class => new ApiResponse<T>(_client.Execute(request.Request));

        public ApiRawResponse Execute(ApiRequest request) => new ApiRawResponse(_client.Execute(request.Request));
    }
}
