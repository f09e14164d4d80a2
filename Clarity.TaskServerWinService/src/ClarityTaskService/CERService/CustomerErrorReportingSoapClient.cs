/*
 * A WCF client for the error reporting SOAP contract. Each operation is forwarded to the channel
 * that ClientBase opens for the binding and endpoint passed in, in both synchronous and
 * Task-returning forms. The last overload packs loose diagnostics fields into a request and sends
 * it synchronously.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using Clarity.TaskServerWinService.CERService;

namespace ClarityTaskService.CERService
{
    /// <summary>
    /// Client of the customer error reporting web service (CustomerErrorReportingSoap).
    /// </summary>
    public class CustomerErrorReportingSoapClient : ClientBase<CustomerErrorReportingSoap>, CustomerErrorReportingSoap
    {
        public CustomerErrorReportingSoapClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public ReportErrorResponse ReportError(ReportErrorRequest request) => Channel.ReportError(request);
        public Task<ReportErrorResponse> ReportErrorAsync(ReportErrorRequest request) => Channel.ReportErrorAsync(request);
        public SendFeedbackResponse SendFeedback(SendFeedbackRequest request) => Channel.SendFeedback(request);
        public Task<SendFeedbackResponse> SendFeedbackAsync(SendFeedbackRequest request) => Channel.SendFeedbackAsync(request);
        public SendDiagnosticsResponse SendDiagnostics(SendDiagnosticsRequest request) => Channel.SendDiagnostics(request);
        public Task<SendDiagnosticsResponse> SendDiagnosticsAsync(SendDiagnosticsRequest request) => Channel.SendDiagnosticsAsync(request);

        /// <summary>
        /// Wraps the eleven fields, in the order given, into a request body and calls the
        /// synchronous operation. The response is discarded, so only an exception signals that the
        /// call failed.
        /// </summary>
        public void SendDiagnostics(string AppName, string AppVersion, string SenderEmail, string DeliverTo, string ExistingCase, string ProblemDescription, ArrayOfString OtherKeywords, ArrayOfString OtherValues, string DiagnosticInfo, byte[] UploadedFile, string UploadFileName)
        {
            SendDiagnostics(new SendDiagnosticsRequest(new SendDiagnosticsRequestBody(AppName, AppVersion, SenderEmail, DeliverTo, ExistingCase, ProblemDescription, OtherKeywords, OtherValues, DiagnosticInfo, UploadedFile, UploadFileName)));
        }
    }
}
