// Stand-in for Dropbox.Api.RateLimitException: too many requests; RetryAfter is the wait asked for. The local
// folder never limits, so the stand-in never throws it.
using System;

namespace Dropbox.Api
{
    public class RateLimitException : Exception
    {
        public int RetryAfter { get; }
    }
}
