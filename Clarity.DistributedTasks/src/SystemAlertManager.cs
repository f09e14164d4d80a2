/*
 * Posts alert records to a central server to raise or clear them. A manager is built either from a
 * stored HostConfig, which throws when the name is unknown, or straight from a host name and
 * secure flag. Both paths use the base class's lazily created REST client. AddSystemAlert and
 * ClearSystemAlert share one post helper. It sends the body as JSON with a fresh service token
 * header and accepts OK, Created or NoContent as the status.
 */
using System;
using System.Net;
using Clarity.Tasks.Helpers;
using RestSharp;

namespace Clarity.DistributedTasks
{
    public class SystemAlert
    {
        public SystemAlertConsts.AlertCategory CategoryId { get; set; }
        public SystemAlertConsts.AlertType TypeId { get; set; }
        public string Context { get; set; }
        public string CreatedBy { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Carries the same CategoryId, TypeId and Context as SystemAlert, with ClearedBy in place of
    /// CreatedBy and Message.
    /// </summary>
    public class SystemAlertCleared
    {
        public SystemAlertConsts.AlertCategory CategoryId { get; set; }
        public SystemAlertConsts.AlertType TypeId { get; set; }
        public string Context { get; set; }
        public string ClearedBy { get; set; }
    }

    /// <summary>
    /// Raises and clears the alerts that a central server shows its administrators
    /// (REST/SystemAlert).
    /// </summary>
    public class SystemAlertManager : OnPremRestClientBase
    {
        private SystemAlertManager(string server, bool secure)
            : base(server, secure)
        {
        }

        public static SystemAlertManager GetSystemAlertManager(string serverName)
        {
            var hc = HostConfig.GetHostConfig(serverName, null);
            if (hc == null)
                throw new SystemException($"Unable to find HostConfig using Server Name {serverName} to create SystemAlertManager.");
            return new SystemAlertManager(hc.HostName, hc.Secure);
        }

        /// <summary>
        /// Skips the HostConfig lookup: serverName is used as the host name itself, so it must be
        /// reachable exactly as given.
        /// </summary>
        public static SystemAlertManager GetSystemAlertManager(string serverName, bool secure)
        {
            return new SystemAlertManager(serverName, secure);
        }

        public void AddSystemAlert(SystemAlert alert)
        {
            post("/REST/SystemAlert", alert, nameof(AddSystemAlert));
        }

        public void ClearSystemAlert(SystemAlertCleared cleared)
        {
            post("/REST/SystemAlert/Clear", cleared, nameof(ClearSystemAlert));
        }

        private void post(string resource, object body, string name)
        {
            // Setting the request format and calling AddJsonBody makes RestSharp serialize the
            // body object as JSON. The token is generated again for every request.
            var request = new RestRequest(resource, Method.Post) { RequestFormat = DataFormat.Json };
            request.AddHeader("Token", SecurityHelper.GenerateServiceToken());
            request.AddJsonBody(body);
            var response = getRESTClient().Execute(request);
            checkResponse(name, request, response, HttpStatusCode.OK, HttpStatusCode.Created, HttpStatusCode.NoContent);
        }
    }
}
