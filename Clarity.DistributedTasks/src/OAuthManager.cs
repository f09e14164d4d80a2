/*
 * Fetches and refreshes OAuth tokens kept by a central server. A static factory finds the host
 * configuration. Every public call then creates a new SOAP client, signs in afresh, passes the
 * resulting service token as the first argument, and converts the token from the wire into an
 * OAuthToken.
 */
using System;
using Clarity.DistributedTasks.Helpers;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.OAuthService;
using Clarity.DistributedTasks.Proxies;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// OAuth tokens that a central server keeps for its services (OAuthService.asmx).
    /// </summary>
    public class OAuthManager : IOAuthManager
    {
        /// <summary>
        /// Host, credentials and security flag, used both for the client and for the sign-in.
        /// </summary>
        private readonly HostConfig _hostConfig;
        /// <summary>
        /// Passed to the security manager factory on each sign-in.
        /// </summary>
        private readonly TaskManagerConsts.TaskServerProcessingTypes _serverType;

        private OAuthManager(HostConfig hostConfig, TaskManagerConsts.TaskServerProcessingTypes serverType)
        {
            _hostConfig = hostConfig;
            _serverType = serverType;
        }

        /// <summary>
        /// Throws SystemException when no host configuration matches server, whether by its short
        /// or its full name.
        /// </summary>
        public static IOAuthManager GetOAuthManager(string server, TaskManagerConsts.TaskServerProcessingTypes serverType)
        {
            var hc = HostConfig.GetHostConfig(server, null);
            if (hc == null)
                throw new SystemException($"Unable to find HostConfig using Server Name {server} to create OAuthManager.");
            return new OAuthManager(hc, serverType);
        }

        public OAuthToken GetOAuthToken(string oAuthType)
        {
            return toToken(client().GetOAuthToken(signIn(), oAuthType));
        }

        public OAuthToken GetOAuthTokenForProject(string projectId, string oAuthType)
        {
            return toToken(client().GetOAuthTokenForProject(signIn(), projectId, oAuthType));
        }

        public bool RefreshOAuthToken(string oAuthType)
        {
            return client().RefreshOAuthToken(signIn(), oAuthType);
        }

        public bool RefreshOAuthTokenForProject(string projectId, string oAuthType)
        {
            return client().RefreshOAuthTokenForProject(signIn(), projectId, oAuthType);
        }

        private OAuthSoapClient client()
        {
            return ClientFactory.CreateOAuth(_hostConfig.HostName, _hostConfig.Secure);
        }

        /// <summary>
        /// Sets up FIPS from the server manifest first, because SignIn takes its result; returns
        /// the service token.
        /// </summary>
        private string signIn()
        {
            var security = DistributedTasksFactory.GetSecurityManager(_hostConfig.HostName, _hostConfig.Secure, _serverType);
            var fips = security.SetupFIPSFromServerManifest(_hostConfig.HostName, _hostConfig.UserName, _hostConfig.Secure);
            return security.SignIn(_hostConfig, fips);
        }

        /// <summary>
        /// A null reply gives null; otherwise all five fields are copied, with the access token and
        /// expiry going through the constructor.
        /// </summary>
        private static OAuthToken toToken(WebOAuthToken t)
        {
            return t == null ? null : new OAuthToken(t.AccessToken, t.ExpireDate)
            {
                RefreshToken = t.RefreshToken,
                Additional = t.Additional,
                AuthenticatedBy = t.AuthenticatedBy
            };
        }
    }
}
