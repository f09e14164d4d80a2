/*
 * Sends a diagnostics report, including an optional uploaded file, as one blocking JSON POST to
 * the URL given at construction.
 */
using Newtonsoft.Json;
using System.Net;

namespace ClarityTaskService
{
    /// <summary>
    /// Client of the customer report REST service: posts a diagnostics report, with its zipped files, as JSON.
    /// </summary>
    internal class CERApiServiceClient
    {
        private readonly string _url;

        internal CERApiServiceClient(string url)
        {
            _url = url;
        }

        internal void SendDiagnostics(string appName, string appVersion, string senderEmail, string deliverTo, string existingCase, string problemDescription,
            string[] otherKeywords, string[] otherValues, string diagnosticInfo, byte[] uploadedFile, string uploadFileName, string firstName, string lastName)
        {
            // The anonymous object's property names become the JSON keys; Json.NET writes the byte
            // array as a base64 string and null arrays as null.
            var report = JsonConvert.SerializeObject(new
            {
                AppName = appName, AppVersion = appVersion, SenderEmail = senderEmail, DeliverTo = deliverTo, ExistingCase = existingCase,
                ProblemDescription = problemDescription, OtherKeywords = otherKeywords, OtherValues = otherValues, DiagnosticInfo = diagnosticInfo,
                UploadedFile = uploadedFile, UploadFileName = uploadFileName, FirstName = firstName, LastName = lastName
            });
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // Blocks until the server answers. Network errors and non-success statuses surface
                // as WebException, which is not caught here and reaches the caller.
                client.UploadString(_url, "POST", report);
            }
        }
    }
}
