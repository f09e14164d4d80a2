namespace Clarity.DistributedTasks.ContentService
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    // Operations of the contract that no caller uses: their messages carry nothing yet.
    [MessageContract(WrapperName = "GetAllCorpContent", WrapperNamespace = "http://www.taskplatform.example/ContentService", IsWrapped = true)]
    public class GetAllCorpContentRequest { }

    [MessageContract(WrapperName = "GetAllCorpContentResponse", WrapperNamespace = "http://www.taskplatform.example/ContentService", IsWrapped = true)]
    public class GetAllCorpContentResponse { }

    [MessageContract(WrapperName = "ReIndexContent", WrapperNamespace = "http://www.taskplatform.example/ContentService", IsWrapped = true)]
    public class ReIndexContentRequest { }

    [MessageContract(WrapperName = "ReIndexContentResponse", WrapperNamespace = "http://www.taskplatform.example/ContentService", IsWrapped = true)]
    public class ReIndexContentResponse { }

    internal class ContentServiceSoapClient : ClientBase<ContentServiceSoap>
    {
        public ContentServiceSoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }
    }
}
