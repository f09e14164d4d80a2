/*
 * Defines the XML types and wrapped SOAP messages for reading and reporting warnings on the
 * server-health service, and a client that sends them through the SoapClient base.
 * ClarityServiceHeader travels as a SOAP header on both calls, while the warning data goes in the
 * body. The XmlType attributes place these types in the service's namespace for XmlSerializer.
 */
namespace Clarity.DistributedTasks.HealthServices
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Xml.Serialization;

    /// <summary>
    /// The user, machine and token that the service receives in the header of each call, kept apart
    /// from the operation's arguments.
    /// </summary>
    [XmlType(Namespace = "http://www.taskplatform.example/ServerHealth")]
    public class ClarityServiceHeader
    {
        public string UserName { get; set; }
        public string MachineName { get; set; }
        public string Token { get; set; }
    }

    /// <summary>
    /// One warning as exchanged with the service: Encountered is a count, and the other fields are
    /// text, including both severities.
    /// </summary>
    [XmlType(Namespace = "http://www.taskplatform.example/ServerHealth")]
    public class RevitWarning
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string RevitSeverity { get; set; }
        public string ClaritySeverity { get; set; }
        public int Encountered { get; set; }
    }

    // Parameter types of operations that no caller uses.
    [XmlType(Namespace = "http://www.taskplatform.example/ServerHealth")]
    public class Diagnostic { }

    [XmlType(Namespace = "http://www.taskplatform.example/ServerHealth")]
    public class WebMetric { }

    /// <summary>
    /// Has a header and no body member, so the wrapper element is sent empty.
    /// </summary>
    [MessageContract(WrapperName = "GetRevitWarnings", WrapperNamespace = "http://www.taskplatform.example/ServerHealth", IsWrapped = true)]
    public class GetRevitWarningsRequest
    {
        [MessageHeader(Namespace = "http://www.taskplatform.example/ServerHealth")]
        public ClarityServiceHeader ClarityServiceHeader;
    }

    [MessageContract(WrapperName = "GetRevitWarningsResponse", WrapperNamespace = "http://www.taskplatform.example/ServerHealth", IsWrapped = true)]
    public class GetRevitWarningsResponse
    {
        [MessageBodyMember(Namespace = "http://www.taskplatform.example/ServerHealth", Order = 0)]
        public RevitWarning[] GetRevitWarningsResult;
    }

    /// <summary>
    /// Order puts warning before addEncountered in the body, so changing either Order changes the
    /// element order on the wire.
    /// </summary>
    [MessageContract(WrapperName = "RevitWarningEncountered", WrapperNamespace = "http://www.taskplatform.example/ServerHealth", IsWrapped = true)]
    public class RevitWarningEncounteredRequest
    {
        [MessageHeader(Namespace = "http://www.taskplatform.example/ServerHealth")]
        public ClarityServiceHeader ClarityServiceHeader;

        [MessageBodyMember(Namespace = "http://www.taskplatform.example/ServerHealth", Order = 0)]
        public RevitWarning warning;

        [MessageBodyMember(Namespace = "http://www.taskplatform.example/ServerHealth", Order = 1)]
        public int addEncountered;
    }

    /// <summary>
    /// Has no members: the reply only confirms the call, so the client method returns nothing.
    /// </summary>
    [MessageContract(WrapperName = "RevitWarningEncounteredResponse", WrapperNamespace = "http://www.taskplatform.example/ServerHealth", IsWrapped = true)]
    public class RevitWarningEncounteredResponse { }

    // Operations of the contract that no caller uses: their messages carry nothing yet.
    [MessageContract(WrapperName = "RefreshModelMeticsSummary", WrapperNamespace = "http://www.taskplatform.example/ServerHealth", IsWrapped = true)]
    public class RefreshModelMeticsSummaryRequest { }

    [MessageContract(WrapperName = "RefreshModelMeticsSummaryResponse", WrapperNamespace = "http://www.taskplatform.example/ServerHealth", IsWrapped = true)]
    public class RefreshModelMeticsSummaryResponse { }

    internal class HealthServicesSoapClient : Helpers.SoapClient<HealthServicesSoap>
    {
        public HealthServicesSoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Returns the warnings array from the reply, which is requested with the given header
        /// alone.
        /// </summary>
        public RevitWarning[] GetRevitWarnings(ClarityServiceHeader ClarityServiceHeader)
        {
            return Channel.GetRevitWarnings(new GetRevitWarningsRequest { ClarityServiceHeader = ClarityServiceHeader }).GetRevitWarningsResult;
        }

        /// <summary>
        /// Sends the header, the warning and the count together; nothing from the reply is
        /// returned.
        /// </summary>
        public void RevitWarningEncountered(ClarityServiceHeader ClarityServiceHeader, RevitWarning warning, int addEncountered)
        {
            Channel.RevitWarningEncountered(new RevitWarningEncounteredRequest { ClarityServiceHeader = ClarityServiceHeader, warning = warning, addEncountered = addEncountered });
        }
    }
}
