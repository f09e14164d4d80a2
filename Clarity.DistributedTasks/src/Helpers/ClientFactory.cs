/*
 * Builds WCF SOAP clients for the central server's web services. Each Create method turns a server
 * host and a secure flag into an endpoint URL through buildUrl and pairs it with a fresh
 * BasicHttpBinding from getBasicHttpBinding set up with that same flag. Because both use one flag,
 * an https address always gets transport security and an http address gets none. Nothing is cached
 * or shared: every call returns a new client with its own binding, which the caller owns and must
 * close or abort. The enum value picks which .asmx path buildUrl appends.
 */
using Clarity.DistributedTasks.AdminService;
using Clarity.DistributedTasks.ChangeRequestService;
using Clarity.DistributedTasks.ContentService;
using Clarity.DistributedTasks.DataSheetService;
using Clarity.DistributedTasks.HealthServices;
using Clarity.DistributedTasks.OAuthService;
using Clarity.DistributedTasks.ProjectService;
using Clarity.DistributedTasks.SecurityService;
using Clarity.DistributedTasks.TaskService;
using System;
using System.ServiceModel;
using System.Text;
using System.Xml;

namespace Clarity.DistributedTasks.Helpers
{
    internal static class ClientFactory
    {
        #region Endpoint Types
        /// <summary>
        /// One value per web service. buildUrl maps each value to its .asmx path, so a new value
        /// needs a matching case there or buildUrl throws.
        /// </summary>
        internal enum EndpointTypeEnum
        {
            ClaritySecurity,
            ClarityTasks,
            ClarityDataSheet,
            ClarityAdmin,
            ClarityProjects,
            ClarityHealth,
            ClarityContent,
            ClarityOAuth,
            ClarityChangeRequest,
        }
        #endregion

        #region Web.Config Binding Factory Methods
        #region Security Client Factory Method
        internal static SecuritySoapClient CreateSecurity(string server, bool secure)
        {
            var endpointAddress = new EndpointAddress(buildUrl(EndpointTypeEnum.ClaritySecurity, server, secure));

            return new SecuritySoapClient(getBasicHttpBinding(secure), endpointAddress);
        }
        #endregion

        #region Client Factory Methods based on BasicBinding
        /// <summary>
        /// The factories below follow the same pattern and differ only in endpoint type and client
        /// class. A null server throws NullReferenceException inside buildUrl before any client is
        /// created.
        /// </summary>
        internal static TaskServiceSoapClient CreateTasks(string server, bool secure)
        {
            var endpointAddress = new EndpointAddress(buildUrl(EndpointTypeEnum.ClarityTasks, server, secure));

            return new TaskServiceSoapClient(getBasicHttpBinding(secure), endpointAddress);
        }

        internal static DatasheetServicesSoapClient CreateDataSheet(string server, bool secure)
        {
            var endpointAddress = new EndpointAddress(buildUrl(EndpointTypeEnum.ClarityDataSheet, server, secure));

            return new DatasheetServicesSoapClient(getBasicHttpBinding(secure), endpointAddress);
        }

        internal static ChangeRequestsSoapClient CreateChangeRequest(string server, bool secure)
        {
            var endpointAddress = new EndpointAddress(buildUrl(EndpointTypeEnum.ClarityChangeRequest, server, secure));

            return new ChangeRequestsSoapClient(getBasicHttpBinding(secure), endpointAddress);
        }

        internal static AdminServiceSoapClient CreateAdmin(string server, bool secure)
        {
            var endpointAddress = new EndpointAddress(buildUrl(EndpointTypeEnum.ClarityAdmin, server, secure));

            return new AdminServiceSoapClient(getBasicHttpBinding(secure), endpointAddress);
        }

        internal static ProjectServicesSoapClient CreateProject(string server, bool secure)
        {
            var endpointAddress = new EndpointAddress(buildUrl(EndpointTypeEnum.ClarityProjects, server, secure));

            return new ProjectServicesSoapClient(getBasicHttpBinding(secure), endpointAddress);
        }

        internal static HealthServicesSoapClient CreateHealth(string server, bool secure)
        {
            var endpointAddress = new EndpointAddress(buildUrl(EndpointTypeEnum.ClarityHealth, server, secure));

            return new HealthServicesSoapClient(getBasicHttpBinding(secure), endpointAddress);
        }

        internal static ContentServiceSoapClient CreateContent(string server, bool secure)
        {
            var endpointAddress = new EndpointAddress(buildUrl(EndpointTypeEnum.ClarityContent, server, secure));

            return new ContentServiceSoapClient(getBasicHttpBinding(secure), endpointAddress);
        }

        internal static OAuthSoapClient CreateOAuth(string server, bool secure)
        {
            var endpointAddress = new EndpointAddress(buildUrl(EndpointTypeEnum.ClarityOAuth, server, secure));

            return new OAuthSoapClient(getBasicHttpBinding(secure), endpointAddress);
        }
        #endregion  
        #endregion

        #region Private Utility Methods that set client parameters
        private static string buildUrl(EndpointTypeEnum endpoint, string server, bool secure)
        {
            var actualServer = server;

            if (server.Contains(":"))
            {
                //IPv6 - add brackets if we see a : in the server string
                actualServer = "[" + server + "]";
            }

            string protocol = "http" + (secure ? "s" : "" );
            switch (endpoint)
            {
                case EndpointTypeEnum.ClaritySecurity:
                    return $"{protocol}://{actualServer}/CentralServerWebServices/Security.asmx";
                case EndpointTypeEnum.ClarityTasks:
                    return $"{protocol}://{actualServer}/CentralServerWebServices/TaskService.asmx";
                case EndpointTypeEnum.ClarityDataSheet:
                    return $"{protocol}://{actualServer}/CentralServerWebServices/DataSheetServices.asmx";
                case EndpointTypeEnum.ClarityChangeRequest:
                    return $"{protocol}://{actualServer}/CentralServerWebServices/ChangeRequests.asmx";
                case EndpointTypeEnum.ClarityAdmin:
                    return $"{protocol}://{actualServer}/CentralServerWebServices/AdminService.asmx";
                case EndpointTypeEnum.ClarityProjects:
                    return $"{protocol}://{actualServer}/CentralServerWebServices/ProjectServices.asmx";
                case EndpointTypeEnum.ClarityHealth:
                    return $"{protocol}://{actualServer}/CentralServerWebServices/HealthServices.asmx";
                case EndpointTypeEnum.ClarityContent:
                    return $"{protocol}://{actualServer}/CentralServerWebServices/ContentService.asmx";
                case EndpointTypeEnum.ClarityOAuth:
                    return $"{protocol}://{actualServer}/CentralServerWebServices/OAuthService.asmx";
                // Reached only by values outside the declared enum members, such as an integer
                // cast to the enum.
                default:
                    throw new Exception("Unexpected Endpoint Type: " + endpoint.ToString());
            }
        }

        #region Private NetTCP-based Binding Factory Methods

        private static NetTcpBinding getNetTcpStreamedBinding()
        {
            var binding = new NetTcpBinding();
            binding.CloseTimeout = TimeSpan.FromHours(3);
            binding.MaxBufferPoolSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.Name = "NetTCPStreaming";
            binding.OpenTimeout = TimeSpan.FromHours(3);
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            binding.ReaderQuotas.MaxDepth = int.MaxValue;
            binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReceiveTimeout = TimeSpan.FromSeconds(60);
            binding.ReliableSession.InactivityTimeout = TimeSpan.FromHours(3);
            binding.Security.Mode = SecurityMode.None;
            binding.SendTimeout = TimeSpan.FromHours(3);
            binding.TransferMode = TransferMode.Streamed;
            return binding;
        }

        private static NetTcpBinding getNetTcpBufferedBinding()
        {
            var binding = new NetTcpBinding();
            binding.CloseTimeout = TimeSpan.FromHours(3);
            binding.MaxBufferPoolSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.Name = "NetTCPBuffered";
            binding.OpenTimeout = TimeSpan.FromHours(3);
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            binding.ReaderQuotas.MaxDepth = int.MaxValue;
            binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReceiveTimeout = TimeSpan.FromSeconds(60);
            binding.ReliableSession.InactivityTimeout = TimeSpan.FromHours(3);
            binding.Security.Mode = SecurityMode.None;
            binding.SendTimeout = TimeSpan.FromHours(3);
            binding.TransferMode = TransferMode.Buffered;
            return binding;
        }
        #endregion

        #region Private Basic-http-Binding Factory Methods
        /// <summary>
        /// Each call builds a new binding, so changing one client's binding does not affect any
        /// other client.
        /// </summary>
        private static BasicHttpBinding getBasicHttpBinding(bool secure)
        {
            var binding = new BasicHttpBinding();
            // Connection open and close may take up to 3 minutes, sending a request up to 6, and
            // waiting on an idle channel up to 10.
            binding.CloseTimeout = TimeSpan.FromMinutes(3);
            binding.OpenTimeout = TimeSpan.FromMinutes(3);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(10);
            binding.SendTimeout = TimeSpan.FromMinutes(6);
            // With no cookie container, cookies the server sets are not sent back on later calls
            // through the same client.
            binding.AllowCookies = false;
            binding.BypassProxyOnLocal = false;
            // WCF requires MaxBufferSize to equal MaxReceivedMessageSize in buffered transfer
            // mode, so both are int.MaxValue, which allows responses of about 2 GB.
            binding.MaxBufferSize = int.MaxValue;
            // 524288 bytes (512 KB) is the binding's default buffer pool size.
            binding.MaxBufferPoolSize = 524288;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MessageEncoding = WSMessageEncoding.Text;
            binding.TextEncoding = Encoding.UTF8;
            // Max lifts every XML reader limit, such as depth, string length and array length, so
            // large SOAP payloads can deserialize.
            binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            // Requests use the system's default proxy, and because BypassProxyOnLocal is false,
            // local addresses go through that proxy as well.
            binding.UseDefaultWebProxy = true;

            if(secure)
            {
                // Transport mode means HTTPS. WCF rejects an http address in this mode, which is
                // why buildUrl and this method share the same secure flag.
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
                // No client certificate or HTTP authentication is sent; TLS authenticates only the
                // server.
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            }
            else
            {
                // Plain HTTP. With security None, WCF expects an http address and rejects https.
                binding.Security.Mode = BasicHttpSecurityMode.None;
            }

            return binding;
        }
        #endregion
        #endregion
    }
}
