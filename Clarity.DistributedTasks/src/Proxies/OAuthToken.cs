using System;

namespace Clarity.DistributedTasks.Proxies
{
    /// <summary>
    /// An OAuth access token that the central server or the cloud holds for a service.
    /// </summary>
    public class OAuthToken
    {
        public OAuthToken()
        {
        }

        public OAuthToken(string accessToken, DateTime? expireDate)
        {
            AccessToken = accessToken;
            ExpireDate = expireDate ?? DateTime.MinValue;
        }

        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Additional { get; set; }
        public DateTime ExpireDate { get; set; }
        public string AuthenticatedBy { get; set; }
    }
}
