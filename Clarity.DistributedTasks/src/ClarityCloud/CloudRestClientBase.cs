/*
 * Base class shared by the cloud REST managers. It resolves the cloud API address from
 * configuration, builds one RestClient per instance when it is first needed, and gets bearer
 * tokens by signing in through the security manager for a host configuration. It also sends the
 * base class's log calls to log4net. Derived managers call signIn and getRESTClient for each
 * request and pass the response to the inherited checkResponse.
 */
using System;
using Clarity.DistributedTasks.TaskConfigHelpers;
using log4net;
using RestSharp;

namespace Clarity.DistributedTasks.ClarityCloud
{
    /// <summary>
    /// REST client of the cloud service, whose address is the ClarityCloudApiUrl setting of the
    /// program's (or add-in's) configuration.
    /// </summary>
    public abstract class CloudRestClientBase : RestClientBase
    {
        /// <summary>
        /// This name is looked up in the program's configuration through TaskConfigHelper.
        /// </summary>
        public const string CloudApiUrlSetting = "ClarityCloudApiUrl";
        private static readonly ILog _log = LogManager.GetLogger(typeof(CloudRestClientBase));

        public static string CloudApiUrl
        {
            get
            {
                // The setting is read on every access; a missing or empty value throws instead of
                // returning an address.
                var url = new TaskConfigHelper().Get(CloudApiUrlSetting);
                if (string.IsNullOrEmpty(url))
                    throw new ApplicationException($"No Clarity Cloud address is configured: set the '{CloudApiUrlSetting}' application setting.");
                return url;
            }
        }

        /// <summary>The bearer token of the cloud host named server (signs in when needed).</summary>
        protected static string signIn(string server, TaskManagerConsts.TaskServerProcessingTypes serverType)
        {
            var hostConfig = HostConfig.GetHostConfig(server, m => _log.Info(m));
            if (hostConfig == null)
                throw new ApplicationException($"No Clarity Cloud host configuration found for '{server}'.");
            // The security manager comes from the factory for this server, secure flag and server
            // type, and FIPS is always passed as true.
            var token = DistributedTasksFactory.GetSecurityManager(server, hostConfig.Secure, serverType).SignIn(hostConfig, true);
            if (string.IsNullOrEmpty(token))
                throw new ApplicationException("Failed to authorize username with Clarity Cloud!");
            return token;
        }

        protected override RestClient getRESTClient()
        {
            if (_restClient == null)
                _restClient = new RestClient(new RestClientOptions(CloudApiUrl) { MaxTimeout = RequestTimeout });
            return _restClient;
        }

        /// <summary>
        /// Plain messages are logged at Info level; messages with an exception are logged at Error
        /// level.
        /// </summary>
        protected override void log(string msg)
        {
            _log.Info(msg);
        }

        protected override void log(string msg, Exception ex)
        {
            _log.Error(msg, ex);
        }
    }
}
