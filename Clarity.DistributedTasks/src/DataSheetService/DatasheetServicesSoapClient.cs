/*
 * Passes four data-sheet queries straight through to the service channel, each taking a service
 * token, a category and a project ID, so every call goes through the SoapClient base that clears
 * the caller's synchronization context. Unlike the other clients here, these operations take plain
 * parameters and have no message contract classes.
 */
namespace Clarity.DistributedTasks.DataSheetService
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    internal class DatasheetServicesSoapClient : Helpers.SoapClient<DatasheetServicesSoap>
    {
        public DatasheetServicesSoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public string[] GetDataSheetItems(string serviceToken, string category, string template, string projectId)
        {
            return Channel.GetDataSheetItems(serviceToken, category, template, projectId);
        }

        /// <summary>
        /// The tables come back as a DataSet deserialized from the reply.
        /// </summary>
        public System.Data.DataSet GetDataSheetTables(string serviceToken, string category, string template, string projectId)
        {
            return Channel.GetDataSheetTables(serviceToken, category, template, projectId);
        }

        public string GetDataSheetPrintable(string serviceToken, string category, string template, string projectId, string uniqueId)
        {
            return Channel.GetDataSheetPrintable(serviceToken, category, template, projectId, uniqueId);
        }

        public string[] GetDataSheetTemplates(string serviceToken, string category, string projectId)
        {
            return Channel.GetDataSheetTemplates(serviceToken, category, projectId);
        }
    }
}
