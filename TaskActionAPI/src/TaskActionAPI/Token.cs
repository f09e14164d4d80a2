using System;

namespace TaskActionAPI
{
    /// <summary>
    /// An OAuth token that the central server keeps for a service (and project), as a post-task action uses it.
    /// </summary>
    public class Token
    {
        public string AuthToken { get; set; }
        public string AuthenticatedBy { get; set; }
        public DateTime Expires { get; set; }

        /// <summary>True when the server holds the token but no longer a usable access token in it.</summary>
        public bool IsInvalid => string.IsNullOrEmpty(AuthToken);
    }
}
