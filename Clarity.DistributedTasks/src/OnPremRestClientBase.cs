/*
 * Builds and caches the RestSharp client that subclasses use to reach a central server's
 * CentralServerWebServices root, and sends the base class's log calls to log4net. The client is
 * made on the first getRESTClient call from the server and secure flag given to the constructor.
 * Later calls reuse it, so changing _server or _secure after that has no effect.
 */
using System;
using log4net;
using RestSharp;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// REST client of a central server: http(s)://host/CentralServerWebServices.
    /// </summary>
    public abstract class OnPremRestClientBase : RestClientBase
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(OnPremRestClientBase));
        protected string _server;
        protected bool _secure;

        protected OnPremRestClientBase(string server, bool secure)
        {
            _server = server;
            _secure = secure;
        }

        public static string RestUrl(string server, bool secure, string path)
        {
            return $"http{(secure ? "s" : "")}://{server}/CentralServerWebServices{path}";
        }

        protected override RestClient getRESTClient()
        {
            if (_restClient == null)
                _restClient = new RestClient(new RestClientOptions(RestUrl(_server, _secure, "")) { MaxTimeout = RequestTimeout });
            return _restClient;
        }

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
