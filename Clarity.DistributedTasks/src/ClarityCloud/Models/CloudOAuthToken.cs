/*
 * Holds a cloud access token with an optional expiry and converts it into the shared OAuthToken
 * type.
 */
using System;
using Clarity.DistributedTasks.Proxies;

namespace Clarity.DistributedTasks.ClarityCloud.Models;

internal class CloudOAuthToken
{
    public string AccessToken { get; set; } = string.Empty;

    public DateTime? ExpireDate { get; set; }

    internal OAuthToken convertToOAuthToken()
    {
        return new OAuthToken(this.AccessToken, this.ExpireDate);
    }
}
