/*
 * The SendDiagnostics request message. Because IsWrapped is false, its single member Body is the
 * whole SOAP body, written as a SendDiagnostics element.
 */
namespace ClarityTaskService.CERService
{
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    public class SendDiagnosticsRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "SendDiagnostics", Namespace = "http://www.sytatra.net/webservices/20090601", Order = 0)]
        public Clarity.TaskServerWinService.CERService.SendDiagnosticsRequestBody Body;

        /// <summary>
        /// The serializer uses this constructor and fills Body afterwards.
        /// </summary>
        public SendDiagnosticsRequest()
        {
        }

        public SendDiagnosticsRequest(Clarity.TaskServerWinService.CERService.SendDiagnosticsRequestBody Body)
        {
            this.Body = Body;
        }
    }
}
