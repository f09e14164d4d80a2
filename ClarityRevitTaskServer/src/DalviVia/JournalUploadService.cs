/*
 * Posts a file's bytes as the raw request body to the Journal route under the REST base address
 * given at construction, and throws if the response is not a success.
 */
using System;
using RestSharp;

namespace DalviVia
{
    /// <summary>
    /// Sends the modeller's journal of a session to the central server's REST service.
    /// </summary>
    internal class JournalUploadService
    {
        private readonly string _restUrl;

        public JournalUploadService(string restUrl)
        {
            _restUrl = restUrl;
        }

        public void UploadJournal(string fileName, byte[] contents)
        {
            var client = new RestClient(new RestClientOptions(_restUrl));
            // Escaping the name stops characters such as spaces or slashes from changing the
            // route.
            var request = new RestRequest("Journal/" + Uri.EscapeDataString(fileName), Method.Post);
            request.AddParameter("application/octet-stream", contents, ParameterType.RequestBody);
            var response = client.Execute(request);
            // The exception message includes the numeric status and the client error, or the
            // status description when there is no client error.
            if (!response.IsSuccessful)
            {
                throw new ApplicationException($"Journal upload of {fileName} to {_restUrl} failed: {(int)response.StatusCode} {response.ErrorMessage ?? response.StatusDescription}");
            }
        }
    }
}
