// Stand-in for the central server's cloud service: marks a static method (CloudRequest) as the answer to one route.
using System;

namespace ClarityCloudServer
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CloudRouteAttribute : Attribute
    {
        /// <param name="method">GET, POST, PUT...</param>
        /// <param name="pattern">the path without leading '/', with {name} for a segment given to CloudRequest.Arg(name)</param>
        public CloudRouteAttribute(string method, string pattern)
        {
            Method = method;
            Pattern = pattern;
        }

        public string Method { get; }
        public string Pattern { get; }
    }
}
