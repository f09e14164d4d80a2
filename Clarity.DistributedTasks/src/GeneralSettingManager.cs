/*
 * Checks an on-prem server's REST manifest to see whether an optional module is installed. One
 * factory resolves a stored host config to its host name and secure flag and throws
 * SystemException when none exists. The other factory uses the given name and flag directly.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using Clarity.DistributedTasks.Proxies;
using Clarity.Tasks.Helpers;
using log4net;
using Newtonsoft.Json;
using RestSharp;

namespace Clarity.DistributedTasks
{
    public class GeneralSettingManager : OnPremRestClientBase
    {
        private GeneralSettingManager(string server, bool secure)
            : base(server, secure)
        {
        }

        public static GeneralSettingManager GetGeneralSettingManager(string serverName)
        {
            var hc = HostConfig.GetHostConfig(serverName, m => _log.Info(m));

            if (hc != null)
            {
                return new GeneralSettingManager(hc.HostName, hc.Secure);
            }

            throw new SystemException($@"Unable to find HostConfig using Server Name {serverName} to create GeneralSettingManager.");
        }

        public static GeneralSettingManager GetGeneralSettingManager(string serverName, bool secure)
        {
            return new GeneralSettingManager(serverName, secure);
        }

        public bool ManifestSupportsFunctionality(string manifestFunctionality)
        {
            // The literal name "claritycloud", in any letter case, returns true without sending a
            // request.
            if (_server.ToUpper() == "CLARITYCLOUD")
            {
                _log.Info("NOTE: We are not yet doing System Alerts on ClarityCloud...");
                return true;
            }

            var client = getRESTClient();
            var request = new RestRequest($@"/REST/Manifest", Method.Get);

            // Each check sends a newly generated service token in the Token header.
            request.AddHeader("Token", SecurityHelper.GenerateServiceToken());

            var authResponse = client.Execute<ManifestModel>(request);
            // OK is the only status passed to checkResponse as accepted.
            checkResponse("ManifestSupportsFunctionality", request, authResponse, new[] { HttpStatusCode.OK });

            var authModel = JsonConvert.DeserializeObject<ManifestModel>(authResponse.Content);
            // Module names are compared ignoring case, so "reporting" matches a module listed as
            // "Reporting"; any match returns true.
            if (authModel.AdditionalModules.FirstOrDefault(m => m.Name.ToUpper() == manifestFunctionality.ToString().ToUpper()) == null)
            {
                _log.Info($"{manifestFunctionality} not installed...");
                return false;
            }
            else
            {
                _log.Info($"{manifestFunctionality} is installed...");
                return true;
            }
        }

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
