/*
 * Defines the wrapped SOAP messages for two content-service operations and a client that sends
 * them through the SoapClient base, which clears the caller's synchronization context for each
 * call. Each request carries only a service token, and each reply is unwrapped to its single
 * result member.
 */
namespace Clarity.DistributedTasks.ContentService
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    /// <summary>
    /// IsWrapped puts serviceToken inside an element named by WrapperName; these names and the
    /// namespace must match the service's operation.
    /// </summary>
    [MessageContract(WrapperName = "GetAllCorpContent", WrapperNamespace = "http://www.taskplatform.example/ContentService", IsWrapped = true)]
    public class GetAllCorpContentRequest
    {
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/ContentService", Order = 0)]
        public string serviceToken;
    }

    [MessageContract(WrapperName = "GetAllCorpContentResponse", WrapperNamespace = "http://www.taskplatform.example/ContentService", IsWrapped = true)]
    public class GetAllCorpContentResponse
    {
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/ContentService", Order = 0)]
        public Content[] GetAllCorpContentResult;
    }

    [MessageContract(WrapperName = "ReIndexContent", WrapperNamespace = "http://www.taskplatform.example/ContentService", IsWrapped = true)]
    public class ReIndexContentRequest
    {
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/ContentService", Order = 0)]
        public string serviceToken;
    }

    [MessageContract(WrapperName = "ReIndexContentResponse", WrapperNamespace = "http://www.taskplatform.example/ContentService", IsWrapped = true)]
    public class ReIndexContentResponse
    {
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/ContentService", Order = 0)]
        public bool ReIndexContentResult;
    }

    internal class ContentServiceSoapClient : Helpers.SoapClient<ContentServiceSoap>
    {
        public ContentServiceSoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Returns the result array from the reply; the caller supplies the token, and nothing here
        /// signs in.
        /// </summary>
        public Content[] GetAllCorpContent(string serviceToken)
        {
            return Channel.GetAllCorpContent(new GetAllCorpContentRequest { serviceToken = serviceToken }).GetAllCorpContentResult;
        }

        /// <summary>
        /// Returns the service's boolean reply unchanged.
        /// </summary>
        public bool ReIndexContent(string serviceToken)
        {
            return Channel.ReIndexContent(new ReIndexContentRequest { serviceToken = serviceToken }).ReIndexContentResult;
        }
    }
}
