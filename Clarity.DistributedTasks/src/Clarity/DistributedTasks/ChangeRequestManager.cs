/*
 * Reads and updates a project's change requests through the central server's SOAP ChangeRequests
 * client. GetChangeRequestManager looks up the host configuration by server name and builds the
 * manager with that host's name, the project id and the host's secure flag. Each call then
 * regenerates the service token into the inherited _token field and passes the SOAP method,
 * wrapped in a delegate, to attemptCallWithRetry with the arguments 3 and 100. The untyped result
 * is cast back: an absent request array becomes an empty list, and the update result is unboxed to
 * bool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Clarity.DistributedTasks.ChangeRequestService;
using Clarity.Tasks.Helpers;
using log4net;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// The change requests that users made on a project's models, kept by the central server (SOAP ChangeRequests service).
    /// </summary>
    public class ChangeRequestManager : WebServiceManager
    {
        /// <summary>
        /// The logger is named after the declaring type, found by reflection from the running
        /// static initializer.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string _projectId;
        private readonly ChangeRequestsSoapClient _client;

        private ChangeRequestManager(string server, string projectId, bool secure)
        {
            Server = server;
            _projectId = projectId;
            // The token hashes the current UTC hour, so one made here can go stale; each call
            // makes a fresh one before using it.
            _token = SecurityHelper.GenerateServiceToken();
            _client = Helpers.ClientFactory.CreateChangeRequest(server, secure);
        }

        public string Server { get; }

        public static ChangeRequestManager GetChangeRequestManager(string serverName, string projectId)
        {
            var hostConfig = HostConfig.GetHostConfig(serverName, m => log.Info(m));
            if (hostConfig == null)
                throw new SystemException($"Unable to find HostConfig using Server Name {serverName} to create Change Request Manager.");
            return new ChangeRequestManager(hostConfig.HostName, projectId, hostConfig.Secure);
        }

        /// <summary>The active change requests on the model.</summary>
        public IList<ChangeRequestAdapter> GetChangeRequests(string modelId)
        {
            _token = SecurityHelper.GenerateServiceToken();
            // The delegate's parameter order is token, project id, model id, and the arguments
            // passed to attemptCallWithRetry follow that order.
            var call = new Func<string, string, string, ChangeRequest[]>(_client.GetActiveChangeRequests);
            var requests = attemptCallWithRetry(3, 100, call, _token, _projectId, modelId) as ChangeRequest[];
            // A null result gives an empty list; each adapter starts with the request's own
            // status, which a task may later overwrite.
            return (requests ?? new ChangeRequest[0]).Select(r => new ChangeRequestAdapter(r)).ToList();
        }

        /// <summary>Sets the status of the change requests; false when the server did not take it.</summary>
        public bool UpdateRequests(IList<string> ids, string status, string comment)
        {
            // An empty id list counts as success without any server call or token generation.
            if (ids.Count == 0)
                return true;
            _token = SecurityHelper.GenerateServiceToken();
            var call = new Func<string, string[], string, string, bool>(_client.UpdateChangeRequest);
            // The ids are copied to an array because the SOAP method takes string[], not a list.
            return (bool)attemptCallWithRetry(3, 100, call, _token, ids.ToArray(), status, comment);
        }
    }
}
