/*
 * Authenticates a cloud task server with its API key and secret and caches the bearer token.
 * SignIn posts the host configuration's user name and password, as key and secret, to
 * /Authenticate. It keeps the token and tenant name from the response and reuses the token until
 * five minutes before it expires. GetSecurityManifest signs in with the configured cloud host and
 * fetches the manifest for a project and this machine. The server name is a constant, and FIPS
 * setup always reports false.
 */
using System;
using System.Linq;
using System.Net;
using Clarity.DistributedTasks.ClarityCloud.Models;
using Clarity.DistributedTasks.ClarityCloud.Models.Reponses;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Newtonsoft.Json;
using RestSharp;

namespace Clarity.DistributedTasks.ClarityCloud
{
    /// <summary>
    /// Signs a task server in to the cloud with its tenant's API key and secret and keeps the
    /// bearer token until shortly before it expires.
    /// </summary>
    internal class CloudSecurityManager : CloudRestClientBase, ISecurityManager
    {
        private readonly TaskManagerConsts.TaskServerProcessingTypes _serverType;
        private string _token;
        /// <summary>
        /// Starting at MinValue means the first SignIn call always authenticates.
        /// </summary>
        private DateTime _tokenExpires = DateTime.MinValue;

        public CloudSecurityManager(TaskManagerConsts.TaskServerProcessingTypes serverType)
        {
            _serverType = serverType;
        }

        public string TenantName { get; private set; } = "";

        public string SignIn(HostConfig hc, bool FIPSEncryption)
        {
            // A cached token is reused only while it is non-empty and the expiry has not passed;
            // for example, an ExpireDate of 12:00 keeps it in use until 11:55.
            if (!string.IsNullOrEmpty(_token) && DateTime.UtcNow < _tokenExpires)
                return _token;

            var request = new RestRequest("/Authenticate", Method.Post) { RequestFormat = DataFormat.Json };
            // The header carries the cloud's own server type, mapped from the type this manager
            // was created with.
            request.AddHeader("TaskServerType", CloudTaskManager.GetCloudServerType(_serverType).ToString());
            request.AddJsonBody(new HostCloudConfigKeys { ApiKey = hc.UserName, Secret = hc.Password });
            var response = getRESTClient().Execute(request);
            // The authorization check is used here, with 200 as the only accepted status.
            checkAuthorizationResponse("Authenticate", request, response, HttpStatusCode.OK);

            var auth = JsonConvert.DeserializeObject<CloudAuthenticationResponse>(response.Content);
            _token = auth?.AccessToken;
            // With no expiry in the response, the token is kept for 30 minus 5 minutes, so 25
            // minutes from now; with no response object, the token is null and the next call
            // authenticates again.
            _tokenExpires = (auth?.ExpireDate ?? DateTime.UtcNow.AddMinutes(30)).AddMinutes(-5);
            // TenantName is set on every successful authentication; it is "" when the response has
            // none.
            TenantName = auth?.TenantName ?? "";
            return _token;
        }

        public SecurityManifest GetSecurityManifest(string source, string clarityProjectId)
        {
            // An empty project id throws before any sign-in or request is made.
            if (string.IsNullOrEmpty(clarityProjectId))
                throw new ApplicationException("No valid Clarity project id found on the task!");

            var request = new RestRequest("/SecurityManifest", Method.Get);
            // Only one cloud connection is allowed, so the cloud host is the one to sign in with
            var cloudHost = TaskConfiguration.Read()?.HostConfigs.FirstOrDefault(h => h.IsClarityCloud)
                ?? throw new ApplicationException("No Clarity Cloud host is configured.");
            // SignIn returns the cached token when it is still valid, so this usually makes no
            // extra request.
            request.AddHeader("Authorization", $"Bearer {SignIn(cloudHost, true)}");
            request.AddQueryParameter("source", source);
            request.AddQueryParameter("machineName", Environment.MachineName);
            // The manifest is requested for the source, this machine's name and the project.
            request.AddQueryParameter("projectExternalId", clarityProjectId);
            var response = getRESTClient().Execute(request);
            checkResponse(nameof(GetSecurityManifest), request, response, HttpStatusCode.OK);
            return JsonConvert.DeserializeObject<SecurityManifest>(response.Content);
        }

        public string GetServerName(string userName, bool secure)
        {
            // The same fixed name is returned whatever the user name and secure flag are.
            return "ClarityCloud";
        }

        // The cloud has no FIPS licence manifest: its traffic is protected by TLS alone.
        public bool SetupFIPSFromServerManifest(string hostName, string password, bool secure)
        {
            return false;
        }
    }
}
