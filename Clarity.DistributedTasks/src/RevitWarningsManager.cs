/*
 * Reads the list of Revit warnings from a central server's health SOAP service and reports a
 * warning as encountered. GetRevitWarningsManager resolves a stored HostConfig, sets up FIPS from
 * the server manifest, signs in for a session token, and builds a manager holding the health
 * client, user and token. Each operation then builds a ClarityServiceHeader from the machine name,
 * user and token. It passes the client method as a typed delegate, with its arguments as an object
 * array, to WebServiceManager's attemptCallWithRetry with 3 and 100.
 */
using Clarity.DistributedTasks.HealthServices;
using Clarity.DistributedTasks.Helpers;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using RevitWarning = Clarity.DistributedTasks.Proxies.RevitWarning;

namespace Clarity.DistributedTasks
{
    public class RevitWarningsManager : WebServiceManager 
    {
        private static ILog _Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private string _server;
        private string _user;
        private HealthServicesSoapClient _client;
        
        /// <summary>
        /// These delegate shapes match the health client's methods, so a method group can be handed
        /// to attemptCallWithRetry, which takes a delegate and its arguments separately.
        /// </summary>
        private delegate T[] OneCallWithHeaderGivesArray<T>(ClarityServiceHeader header);
        private delegate void OneCallWithHeaderObjAndInt<T>(ClarityServiceHeader header, T obj, int i1);

        public RevitWarningsManager(string server, bool secure, string user, string token)
        {
            _server = server;
            _client = ClientFactory.CreateHealth(server, secure);
            // _token is inherited from WebServiceManager. It goes into every header this class
            // builds.
            _token = token;
            _user = user;
        }

        public static RevitWarningsManager GetRevitWarningsManager(string serverName, Action<string> log = null)
        {
            // Find the server's credentials
            HostConfig hc = HostConfig.GetHostConfig(serverName, (m) => { _Log.Info(m); });
            if (hc != null)
            {
                ISecurityManager sm = DistributedTasksFactory.GetSecurityManager(hc.HostName, hc.Secure, TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer);
                // check to see if it needs to use FIPS in communication
                bool useFIPS = sm.SetupFIPSFromServerManifest(hc.HostName, hc.UserName, hc.Secure);
                // SignIn returns the session token. A null or empty result means the stored
                // credentials were refused, so no manager is built and the host name goes into the
                // exception.
                string st = sm.SignIn(hc, useFIPS);
                if (string.IsNullOrEmpty(st))
                {
                    throw new System.SystemException("The Stored HostConfig appears to have incorrect credentials for " + hc.HostName);
                }
                return new RevitWarningsManager(hc.HostName, hc.Secure, hc.UserName, st);
            }
            throw new System.SystemException(string.Format("Unable to find HostConfig using Server Name {0} to create Revit Warnings Manager.", serverName));
        }

        public IList<RevitWarning> GetAllRevitWarnings()
        {
            ClarityServiceHeader header = new ClarityServiceHeader() { MachineName = System.Environment.MachineName, UserName = _user, Token = _token };
            OneCallWithHeaderGivesArray<Clarity.DistributedTasks.HealthServices.RevitWarning> call = new OneCallWithHeaderGivesArray<Clarity.DistributedTasks.HealthServices.RevitWarning>(_client.GetRevitWarnings);
            // The retry helper returns object. The as-cast gives null when the result is not a
            // warnings array, and that case, like a null result, throws.
            HealthServices.RevitWarning[] warnings = attemptCallWithRetry(3, 100, call, new object[] { header }) as Clarity.DistributedTasks.HealthServices.RevitWarning[];
            if (warnings == null)
            {
                throw new ApplicationException("No warnings returned!");
            }
            // Each service warning is wrapped in a Proxies.RevitWarning in the same order, so
            // callers never handle the health-service type.
            List<RevitWarning> revitWarnings = new List<RevitWarning>();
            foreach (HealthServices.RevitWarning w in warnings)
            {
                revitWarnings.Add(new Proxies.RevitWarning(w));
            }
            return revitWarnings;
        }

        public bool SetWarningEncountered(RevitWarning w, int addEncountered)
        {
            // The proxy hands back the service object it wraps. That object is sent together with
            // addEncountered as the call's int argument.
            HealthServices.RevitWarning internalWarning = w.GetInternalWarning();
            ClarityServiceHeader header = new ClarityServiceHeader() { MachineName = System.Environment.MachineName, UserName = _user, Token = _token };
            OneCallWithHeaderObjAndInt<Clarity.DistributedTasks.HealthServices.RevitWarning> call = new OneCallWithHeaderObjAndInt<Clarity.DistributedTasks.HealthServices.RevitWarning>(_client.RevitWarningEncountered);
            attemptCallWithRetry(3, 100, call, new object[] { header, internalWarning, addEncountered });
            // Returns true whenever the retry helper returns. This method never reports failure as
            // false.
            return true;
        }
    }
}
