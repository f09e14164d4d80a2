using System;

namespace Clarity.OAuth
{
    public interface IToken
    {
        string AccessToken { get; }
        string RefreshToken { get; }
        string Additional { get; }
        DateTime ExpireDate { get; }
        bool IsValid { get; }
        /// <summary>True once the expiry date has passed.</summary>
        bool IsExpired { get; }
        string Alias { get; }
    }

    public class Token : IToken
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Additional { get; set; }
        public DateTime ExpireDate { get; set; }
        // The user the token was issued to, where the service tells it.
        public string Alias { get; set; }

        public bool IsValid => !string.IsNullOrEmpty(AccessToken) && DateTime.UtcNow < ExpireDate;

        public bool IsExpired => DateTime.UtcNow >= ExpireDate;
    }
}
