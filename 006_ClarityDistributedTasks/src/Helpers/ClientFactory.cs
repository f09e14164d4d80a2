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
                default:
                    throw new Exception("Unexpected Endpoint Type: " + endpoint.ToString());
            }
        }

        #region Private NetTCP-based Binding Factory Methods

        private static NetTcpBinding getNetTcpStreamedBinding()
        {
            var botTCP = new NetTcpBinding();
            botTCP.CloseTimeout = TimeSpan.FromHours(3);
            botTCP.MaxBufferPoolSize = int.MaxValue;
            botTCP.MaxBufferSize = int.MaxValue;
            botTCP.MaxReceivedMessageSize = int.MaxValue;
            botTCP.Name = "NetTCPStreaming";
            botTCP.OpenTimeout = TimeSpan.FromHours(3);
            botTCP.ReaderQuotas.MaxArrayLength = int.MaxValue;
            botTCP.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            botTCP.ReaderQuotas.MaxDepth = int.MaxValue;
            botTCP.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            botTCP.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            botTCP.ReceiveTimeout = TimeSpan.FromSeconds(60);
            botTCP.ReliableSession.InactivityTimeout = TimeSpan.FromHours(3);
            botTCP.Security.Mode = SecurityMode.None;
            botTCP.SendTimeout = TimeSpan.FromHours(3);
            botTCP.TransferMode = TransferMode.Streamed;
            return botTCP;
        }

        private static NetTcpBinding getNetTcpBufferedBinding()
        {
            var botTCP = new NetTcpBinding();
            botTCP.CloseTimeout = TimeSpan.FromHours(3);
            botTCP.MaxBufferPoolSize = int.MaxValue;
            botTCP.MaxBufferSize = int.MaxValue;
            botTCP.MaxReceivedMessageSize = int.MaxValue;
            botTCP.Name = "NetTCPBuffered";
            botTCP.OpenTimeout = TimeSpan.FromHours(3);
            botTCP.ReaderQuotas.MaxArrayLength = int.MaxValue;
            botTCP.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            botTCP.ReaderQuotas.MaxDepth = int.MaxValue;
            botTCP.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            botTCP.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            botTCP.ReceiveTimeout = TimeSpan.FromSeconds(60);
            botTCP.ReliableSession.InactivityTimeout = TimeSpan.FromHours(3);
            botTCP.Security.Mode = SecurityMode.None;
            botTCP.SendTimeout = TimeSpan.FromHours(3);
            botTCP.TransferMode = TransferMode.Buffered;
            return botTCP;
        }
        #endregion

        #region Private Basic-http-Binding Factory Methods
        private static BasicHttpBinding getBasicHttpBinding(bool secure)
        {
            var bab = new BasicHttpBinding();
            bab.CloseTimeout = TimeSpan.FromMinutes(3);
            bab.OpenTimeout = TimeSpan.FromMinutes(3);
            bab.ReceiveTimeout = TimeSpan.FromMinutes(10);
            bab.SendTimeout = TimeSpan.FromMinutes(6);
            bab.AllowCookies = false;
            bab.BypassProxyOnLocal = false;
            bab.MaxBufferSize = int.MaxValue;
            bab.MaxBufferPoolSize = 524288;
            bab.MaxReceivedMessageSize = int.MaxValue;
            bab.MessageEncoding = WSMessageEncoding.Text;
            bab.TextEncoding = Encoding.UTF8;
            bab.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            bab.UseDefaultWebProxy = true;

            if(secure)
            {
                bab.Security.Mode = BasicHttpSecurityMode.Transport;
                bab.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            }
            else
            {
                bab.Security.Mode = BasicHttpSecurityMode.None;
            }

            return bab;
        }
        #endregion
        #endregion
    }
}
