// Stand-in for IMAGINiT.ViewAndData.ApiResponseBase: what every response of the service carries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RestSharp;

namespace IMAGINiT.ViewAndData
{
    public class ApiResponseBase
    {
        internal ApiResponseBase(RestResponse response)
        {
            StatusCode = response.StatusCode;
            StatusDescription = response.StatusDescription;
            Content = response.Content ?? "";
            RawBytes = response.RawBytes ?? new byte[0];
            ContentLength = response.ContentLength ?? RawBytes.Length;
            ErrorMessage = response.ErrorMessage;
            ErrorException = response.ErrorException;
            Headers = (response.Headers ?? Enumerable.Empty<HeaderParameter>()).Concat(response.ContentHeaders ?? Enumerable.Empty<HeaderParameter>())
                .Select(h => new ApiHeader { Name = h.Name, Value = h.Value }).ToList();
        }

        public HttpStatusCode StatusCode { get; }
        public string StatusDescription { get; }
        public string Content { get; }
        public byte[] RawBytes { get; }
        public long ContentLength { get; }
        public string ErrorMessage { get; }
        public Exception ErrorException { get; }
        public IList<ApiHeader> Headers { get; }
    }
}
