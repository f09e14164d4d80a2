// Stand-in for IMAGINiT.ViewAndData.ApiError: why a call failed: the service's error body, the HTTP status, or
// the exception that stopped it (of which the callers keep nothing).
using System;
using System.Net;

namespace IMAGINiT.ViewAndData
{
    public class ApiError
    {
        public ApiError()
        {
        }

        public ApiError(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
        }

        public ApiError(Exception exception)
        {
        }

        public HttpStatusCode StatusCode { get; set; }
    }
}
