/*
 * Fetches data-sheet tables, item lists, printable content and template names for one project from
 * a SOAP data-sheet service. The static factory resolves a stored host configuration, sets up FIPS
 * and signs in, then builds a manager bound to the configured host name. Each query generates a
 * new service token and wraps the matching client method in a private delegate. It passes that
 * delegate and an argument array to the inherited attemptCallWithRetry, then casts the untyped
 * result back with as.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.ServiceModel;
using System.Web;
using Clarity.DistributedTasks.DataSheetService;
using Clarity.Tasks.Helpers;
using log4net;

namespace Clarity.DistributedTasks
{
    public class DataSheetManager : WebServiceManager
    {
        private string _server;
        private string _projectId;
        private DatasheetServicesSoapClient _client;

        /// <summary>
        /// Sets the inherited _token once, though every query method overwrites it before calling
        /// the service.
        /// </summary>
        public DataSheetManager(string server, string projectId, bool secure)
        {
            _server = server;
            _projectId = projectId;
            _token = SecurityHelper.GenerateServiceToken();
            _client = Helpers.ClientFactory.CreateDataSheet(server, secure);
        }

        /// <summary>
        /// Sign-in here only proves the stored credentials work; its token is discarded and the
        /// manager makes its own service tokens later. Throws SystemException when no host config
        /// matches or sign-in returns null or empty.
        /// </summary>
        public static DataSheetManager GetDataSheetManager(string serverName, string projectid)
        {
            var hostConfig = HostConfig.GetHostConfig(serverName, m => log.Info(m));
            if (hostConfig != null)
            {
                var mgr = DistributedTasksFactory.GetSecurityManager(hostConfig.HostName, hostConfig.Secure, TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer);
                var fipsUsed = mgr.SetupFIPSFromServerManifest(hostConfig.HostName, hostConfig.UserName, hostConfig.Secure);

                var token = mgr.SignIn(hostConfig, fipsUsed);
                if (string.IsNullOrEmpty(token))
                {
                    throw new SystemException($@"The Stored HostConfig appears to have incorrect credentials for {hostConfig.HostName}");
                }

                return new DataSheetManager(hostConfig.HostName, projectid, hostConfig.Secure);
            }

            throw new SystemException($@"Unable to find HostConfig using Server Name {serverName} to create Revit Warnings Manager.");
        }

        public DataSet GetDataSheetInfo(string category, string template)
        {
            _token = SecurityHelper.GenerateServiceToken();
            // The array order must match the delegate parameters: token, category, template, then
            // project id. Because the cast uses as, a result of any other type comes back as null
            // rather than throwing.
            var call = new FourStringsGivesDataSet(_client.GetDataSheetTables);
            return attemptCallWithRetry(3, 100, call, new object[] { _token, category, template, _projectId }) as DataSet;
        }

        public IList<string> GetDataSheetItems(string category, string template)
        {
            _token = SecurityHelper.GenerateServiceToken();
            var call = new FourStringsGivesAnArray(_client.GetDataSheetItems);
            // The service returns string[], which is exposed as IList<string>; a null or
            // differently typed result yields null.
            return attemptCallWithRetry(3, 100, call, new object[] { _token, category, template, _projectId }) as string[];
        }

        public string GetDataSheetContent(string category, string template, string itemId)
        {
            _token = SecurityHelper.GenerateServiceToken();
            var call = new FiveStringsGivesAString(_client.GetDataSheetPrintable);
            return attemptCallWithRetry(3, 100, call, new object[] { _token, category, template, _projectId, itemId }) as string;
        }

        public IList<string> GetDataSheetTemplates(string category)
        {
            _token = SecurityHelper.GenerateServiceToken();
            var call = new ThreeStringsGivesAnArray(_client.GetDataSheetTemplates);
            return attemptCallWithRetry(3, 100, call, new object[] { _token, category, _projectId }) as string[];
        }

        /// <summary>
        /// These delegates give each client method a typed signature so the retry helper can invoke
        /// it with an object array; the token is always the first argument.
        /// </summary>
        private delegate DataSet FourStringsGivesDataSet(string token, string s1, string s2, string s3);

        private delegate string[] FourStringsGivesAnArray(string token, string s1, string s2, string s3);

        private delegate string FourStringsGivesAString(string token, string s1, string s2, string s3);

        private delegate string FiveStringsGivesAString(string token, string s1, string s2, string s3, string s4);

        private delegate string[] ThreeStringsGivesAnArray(string token, string s1, string s2);

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
