/*
 * Every request goes through one HttpClient, and its default Authorization header carries the
 * token. GetClient is the only way to build a client, and RefreshToken swaps the token for later
 * calls. Reads go through get<T>, which blocks for the response and deserializes the XML body.
 * Downloads hand back the body stream as it arrives. Plain uploads and supersedes return the raw
 * response to the caller. Chunked ones post to a jobs endpoint and return a job id to poll with
 * GetUploadJobStatus. All of them build the same multipart body in upload.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using ClarityAconexApi.Models;

namespace ClarityAconexApi
{
    /// <summary>
    /// REST client of a project's document register in Aconex: XML bodies, OAuth bearer token. The base address
    /// comes from the appSettings key "AconexApiBaseUrl", else it is the region's host.
    /// </summary>
    public class AconexClient
    {
        private readonly HttpClient _http;

        private AconexClient(string baseUrl, string accessToken)
        {
            _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromHours(2) };
            RefreshToken(accessToken);
        }

        public static AconexClient GetClient(string region, string accessToken)
        {
            return new AconexClient(ConfigurationManager.AppSettings["AconexApiBaseUrl"] ?? "https://" + region + ".aconex.com", accessToken);
        }

        public void RefreshToken(string accessToken)
        {
            // This is a default header, so it applies to every request sent after this call.
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        public AconexRegisterSearch GetDocuments(int projectId, string searchQuery, int pageNumber, int pageSize)
        {
            // A null query is sent as an empty one. The query is escaped so that characters such
            // as "&" or "=" stay inside search_query instead of splitting the query string.
            return get<AconexRegisterSearch>($"api/projects/{projectId}/register?search_query={Uri.EscapeDataString(searchQuery ?? "")}&page_number={pageNumber}&page_size={pageSize}");
        }

        /// <summary>The document's metadata; null when the register has no such document.</summary>
        public RegisterDocument GetDocumentMetadata(int projectId, long documentId)
        {
            return get<RegisterDocument>($"api/projects/{projectId}/register/{documentId}/metadata");
        }

        public AconexDocumentSchema GetDocumentSchema(int projectId)
        {
            return get<AconexDocumentSchema>($"api/projects/{projectId}/register/schema");
        }

        public AconexBackgroundJobStatus GetUploadJobStatus(int projectId, long jobId)
        {
            return get<AconexBackgroundJobStatus>($"api/projects/{projectId}/jobs/{jobId}");
        }

        public Stream DownloadDocument(int projectId, long documentId)
        {
            return download($"api/projects/{projectId}/register/{documentId}/file");
        }

        /// <summary>The document's file packed in a zip archive, for files too large to send as they are.</summary>
        public Stream DownloadDocumentAsZip(int projectId, long documentId)
        {
            return download($"api/projects/{projectId}/register/{documentId}/file?zip=true");
        }

        public Task<HttpResponseMessage> UploadDocument(int projectId, string fileName, AconexDocumentSchema schema, AconexUploadDocumentModel document)
        {
            // The uploaded name is the path's last segment, so "C:\tmp\plan.pdf" is sent as
            // "plan.pdf".
            return UploadDocumentWithFilenameOverride(projectId, fileName, Path.GetFileName(fileName), schema, document);
        }

        public Task<HttpResponseMessage> UploadDocumentWithFilenameOverride(int projectId, string fileName, string overrideFileName, AconexDocumentSchema schema, AconexUploadDocumentModel document)
        {
            return _http.PostAsync($"api/projects/{projectId}/register", upload(fileName, overrideFileName, schema, document));
        }

        /// <summary>Uploads a new version of a document (a supersede); the answer is as for an upload.</summary>
        public Task<HttpResponseMessage> SupersedeDocument(int projectId, long documentId, string fileName, AconexDocumentSchema schema, AconexUploadDocumentModel document)
        {
            return _http.PostAsync($"api/projects/{projectId}/register/{documentId}/supersede", upload(fileName, Path.GetFileName(fileName), schema, document));
        }

        public Task<AconexChunkUploadResult> UploadDocumentInChunks(int projectId, string fileName, AconexDocumentSchema schema, AconexUploadDocumentModel document)
        {
            return UploadDocumentInChunksWithFilenameOverride(projectId, fileName, Path.GetFileName(fileName), schema, document);
        }

        /// <summary>Streams a large file to the register; a background job registers it (see GetUploadJobStatus).</summary>
        public Task<AconexChunkUploadResult> UploadDocumentInChunksWithFilenameOverride(int projectId, string fileName, string overrideFileName, AconexDocumentSchema schema, AconexUploadDocumentModel document)
        {
            return job($"api/projects/{projectId}/register/jobs", upload(fileName, overrideFileName, schema, document));
        }

        public Task<AconexChunkUploadResult> SupersedeDocumentInChunks(int projectId, long documentId, string fileName, AconexDocumentSchema schema, AconexUploadDocumentModel document)
        {
            return job($"api/projects/{projectId}/register/{documentId}/supersede/jobs", upload(fileName, Path.GetFileName(fileName), schema, document));
        }

        // The metadata holds the fields the register's schema accepts and the upload's own flags; the file is streamed.
        private static MultipartFormDataContent upload(string fileName, string uploadName, AconexDocumentSchema schema, AconexUploadDocumentModel document)
        {
            // Bool properties (AutoNumber, HasFile) are always sent. Other properties are sent
            // only when the schema lists their name, compared case-insensitively, or when the
            // schema is null or empty, in which case every property is sent. DateTime values
            // become UTC round-trip strings, and a null string becomes an empty element.
            var fields = typeof(AconexUploadDocumentModel).GetProperties()
                .Where(p => p.PropertyType == typeof(bool) || schema == null || schema.Fields.Count == 0 || schema.Fields.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                .Select(p => new XElement(p.Name, p.GetValue(document) is DateTime d ? d.ToUniversalTime().ToString("o") : p.GetValue(document)));
            // The server sees two parts, "metadata" and "file". The file part carries uploadName,
            // which may differ from the local path that is opened and streamed here.
            var content = new MultipartFormDataContent
            {
                { new StringContent(new XElement("Document", fields).ToString(), Encoding.UTF8, "application/xml"), "metadata" },
                { new StreamContent(File.OpenRead(fileName)), "file", uploadName }
            };
            return content;
        }

        private async Task<AconexChunkUploadResult> job(string url, HttpContent content)
        {
            using (var response = await _http.PostAsync(url, content))
            {
                // A failed status returns Success = false with JobId left at 0 instead of
                // throwing.
                if (!response.IsSuccessStatusCode)
                    return new AconexChunkUploadResult { Success = false };
                return deserialize<AconexChunkUploadResult>(await response.Content.ReadAsStreamAsync());
            }
        }

        private T get<T>(string url) where T : class
        {
            using (var response = _http.GetAsync(url).Result)
            {
                // A 404 returns null, which callers such as GetDocumentMetadata rely on. Any other
                // failure status throws from EnsureSuccessStatusCode.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                response.EnsureSuccessStatusCode();
                return deserialize<T>(response.Content.ReadAsStreamAsync().Result);
            }
        }

        private Stream download(string url)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is not buffered and
            // the stream reads from the connection as the caller consumes it.
            var response = _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStreamAsync().Result;
        }

        private static T deserialize<T>(Stream xml)
        {
            // The XML root element must match the type name unless an XmlRoot attribute renames
            // it, as AconexRegisterSearch does with "RegisterSearch".
            return (T)new XmlSerializer(typeof(T)).Deserialize(xml);
        }
    }
}
