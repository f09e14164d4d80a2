/*
 * Reads the corporate content list and starts re-indexing through the central server's
 * ContentService SOAP client. GetContentManager first finds the host configuration for the server
 * name, has the security manager set up FIPS from the server manifest, and signs in with the
 * stored credentials; only when all of that succeeds does it build the manager. Each call
 * regenerates the hour-based service token and runs the SOAP method through the inherited
 * attemptCallWithRetry, using a private delegate that matches the method's signature.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Clarity.Tasks.Helpers;
using log4net;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// The central server's content index (its ContentService): the corporate content library's families and
    /// the re-indexing of their use.
    /// </summary>
    public class ContentManager : WebServiceManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ContentService.ContentServiceSoapClient _client;

        public ContentManager(string server, bool secure)
        {
            _token = SecurityHelper.GenerateServiceToken();
            _client = Helpers.ClientFactory.CreateContent(server, secure);
        }

        /// <summary>
        /// The content manager of the central server that the task server's configuration has an entry for,
        /// signed in with that entry's credentials.
        /// </summary>
        public static ContentManager GetContentManager(string serverName)
        {
            var hostConfig = HostConfig.GetHostConfig(serverName, m => log.Info(m));
            if (hostConfig == null)
            {
                throw new SystemException($@"Unable to find HostConfig using Server Name {serverName} to create the Content Manager.");
            }
            // The security manager is requested for the host's name and secure flag as a Clarity
            // Revit task server.
            var mgr = DistributedTasksFactory.GetSecurityManager(hostConfig.HostName, hostConfig.Secure, TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer);
            // The FIPS result is passed on to SignIn so that sign-in uses the same mode the
            // manifest set up.
            var fipsUsed = mgr.SetupFIPSFromServerManifest(hostConfig.HostName, hostConfig.UserName, hostConfig.Secure);
            // Only an empty sign-in result is checked here; the returned token is not kept,
            // because the manager's calls use the service token.
            if (string.IsNullOrEmpty(mgr.SignIn(hostConfig, fipsUsed)))
            {
                throw new SystemException($@"The Stored HostConfig appears to have incorrect credentials for {hostConfig.HostName}");
            }
            return new ContentManager(hostConfig.HostName, hostConfig.Secure);
        }

        public IList<Content> GetAllCorporateContent()
        {
            _token = SecurityHelper.GenerateServiceToken();
            var call = new StringGivesContents(_client.GetAllCorpContent);
            // A null result, or one that is not a Content array, gives an empty list; otherwise
            // the array is copied into a new list.
            return new List<Content>(attemptCallWithRetry(3, 100, call, new object[] { _token }) as Content[] ?? new Content[0]);
        }

        public bool ReIndexContent()
        {
            _token = SecurityHelper.GenerateServiceToken();
            var call = new StringGivesABool(_client.ReIndexContent);
            // The boxed result is unboxed to bool.
            return (bool)attemptCallWithRetry(3, 100, call, new object[] { _token });
        }

        /// <summary>
        /// These typed delegates let attemptCallWithRetry invoke the SOAP methods with an object
        /// array holding just the token.
        /// </summary>
        private delegate Content[] StringGivesContents(string token);

        private delegate bool StringGivesABool(string token);
    }
}
