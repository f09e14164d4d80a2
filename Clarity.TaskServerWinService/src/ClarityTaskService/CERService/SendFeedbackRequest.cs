/*
 * The SendFeedback request message. Because IsWrapped is false, its single member Body is the
 * whole SOAP body, written as a SendFeedback element.
 */
namespace ClarityTaskService.CERService
{
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    public class SendFeedbackRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "SendFeedback", Namespace = "http://www.sytatra.net/webservices/20090601", Order = 0)]
        public Clarity.TaskServerWinService.CERService.SendFeedbackRequestBody Body;

        /// <summary>
        /// The serializer uses this constructor and fills Body afterwards.
        /// </summary>
        public SendFeedbackRequest()
        {
        }

        public SendFeedbackRequest(Clarity.TaskServerWinService.CERService.SendFeedbackRequestBody Body)
        {
            this.Body = Body;
        }
    }
}
