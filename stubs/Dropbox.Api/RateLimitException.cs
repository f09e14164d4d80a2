// Stand-in for Dropbox.Api.RateLimitException: too many requests; RetryAfter is the wait asked for.
using System;

namespace Dropbox.Api
{
    public class RateLimitException : Exception
    {
        public RateLimitException(int retryAfter) : base("Too many requests.")
        {
            RetryAfter = retryAfter;
        }

        public int RetryAfter { get; }
    }
}
