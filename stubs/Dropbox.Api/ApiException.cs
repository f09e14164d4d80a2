// Stand-in for Dropbox.Api.ApiException<TError>: a route's error as the server gave it (only a folder creation's).
using System;

namespace Dropbox.Api
{
    public class ApiException<TError> : Exception
    {
        public ApiException(TError errorResponse, string message) : base(message)
        {
            ErrorResponse = errorResponse;
        }

        public TError ErrorResponse { get; }
    }
}
