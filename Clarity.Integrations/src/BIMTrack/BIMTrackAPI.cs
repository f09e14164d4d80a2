/*
 * Wraps a REST API for hubs, projects, models, sheets, revisions, users and issues around one
 * RestSharp client, whose base address and bearer token are fixed at construction. Each public
 * method builds a GET request from a path template and fills its placeholders with AddUrlSegment.
 * It then executes the request synchronously on the shared client and applies the same two checks:
 * a transport exception is rethrown as ApplicationException with the original as its inner
 * exception, and any status other than 200 OK also throws. The typed methods return RestSharp's
 * deserialized Data, the Json methods return the raw body text, and the issues method follows
 * paged responses and merges them into one JArray. No method depends on another having been called
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RestSharp;
using System.Net;
using Newtonsoft.Json.Linq;

namespace BIMTrack
{
    public class BIMTrackAPI
    {
        /// <summary>
        /// Shared by every method, so its default headers apply to each call, including the
        /// pagination requests built from links the server supplies.
        /// </summary>
        private RestClient _client;
        private readonly string _apiKey;

        public BIMTrackAPI(string apiKey, string baseUrl = "https://api.bimtrackapp.co")
        {
            _apiKey = apiKey;

            // All request paths below are relative, so passing a different baseUrl sends every
            // call to that host instead.
            _client = new RestClient(baseUrl);
            // Added once as a default header so every request carries the token without per-call
            // setup; it is not re-read later, so using a different token means constructing a new
            // instance.
            _client.AddDefaultHeader("Authorization", "Bearer " + apiKey);
        }

        #region Public Methods

        /// <summary>
        /// This method returns a list of all the hubs available from a user
        /// 
        /// GET /v3/hubs/
        /// </summary>
        /// <returns></returns>
        public IList<BIMTrackHub> GetHubs()
        {
            RestRequest request = new RestRequest("/v3/hubs", Method.Get);

            // Execute<T> blocks until the response arrives and deserializes the body into a list;
            // the result is only inspected after it returns.
            RestResponse<List<BIMTrackHub>> response = _client.Execute<List<BIMTrackHub>>(request);

            // Checked before the status code so that failures with no usable status, such as a
            // refused connection or timeout, surface with their original exception attached.
            if (response.ErrorException != null)
            {
                throw new ApplicationException("Exception calling BIMTrack: " + response.ErrorMessage, response.ErrorException);
            }

            // Only exactly 200 passes; any other status, including other 2xx codes, throws with
            // the server's status text, so a 401 becomes an ApplicationException carrying that
            // description.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException("Error connecting to BIMTrack: " + response.StatusDescription);
            }

            // Returns the concrete List that RestSharp deserialized, exposed through IList.
            return response.Data;
        }

        /// <summary>
        /// This method returns a list with all the projects available for a user selected hub.
        /// 
        /// GET /v3/hubs/{hubid}/projects
        /// </summary>
        /// <param name="hubId"></param>
        /// <returns></returns>
        public IList<BIMTrackProject> GetProjects(string hubId)
        {
            RestRequest request = new RestRequest("/v3/hubs/{hubid}/projects", Method.Get);
            // The placeholder name must match the template text exactly; the value is substituted
            // into the path, so hub abc gives /v3/hubs/abc/projects.
            request.AddUrlSegment("hubid", hubId);

            RestResponse<List<BIMTrackProject>> response = _client.Execute<List<BIMTrackProject>>(request);

            if (response.ErrorException != null)
            {
                throw new ApplicationException("Exception calling BIMTrack: " + response.ErrorMessage, response.ErrorException);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException("Error connecting to BIMTrack: " + response.StatusDescription);
            }

            return response.Data;
        }

        /// <summary>
        /// This method returns a list with the current models available for the user in the selected project.
        /// 
        /// GET / v3 / hubs / { hubid } / projects / { projectId } / models
        /// </summary>
        /// <param name="hubId"></param>
        /// <param name="projectId"></param>
        /// <returns></returns>
        public IList<BIMTrackModel> GetProjectModels(string hubId, int projectId)
        {
            RestRequest request = new RestRequest("/v3/hubs/{hubid}/projects/{projectId}/models", Method.Get);
            request.AddUrlSegment("hubid", hubId);
            // Numeric ids are turned into strings because URL segments are text; the same pattern
            // repeats for every numeric id below.
            request.AddUrlSegment("projectId", projectId.ToString());

            RestResponse<List<BIMTrackModel>> response = _client.Execute<List<BIMTrackModel>>(request);

            if (response.ErrorException != null)
            {
                throw new ApplicationException("Exception calling BIMTrack: " + response.ErrorMessage, response.ErrorException);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException("Error connecting to BIMTrack: " + response.StatusDescription);
            }

            return response.Data;
        }

        /// <summary>
        /// This method returns a list with the current sheets available for the user in the selected project.
        /// 
        /// GET /v3/hubs/{hubid}/projects/{projectId}/sheets
        /// </summary>
        /// <param name="hubId"></param>
        /// <param name="projectId"></param>
        /// <returns></returns>
        public IList<BIMTrackSheet> GetProjectSheets(string hubId, int projectId)
        {
            RestRequest request = new RestRequest("/v3/hubs/{hubid}/projects/{projectId}/sheets", Method.Get);
            request.AddUrlSegment("hubid", hubId);
            request.AddUrlSegment("projectId", projectId.ToString());

            RestResponse<List<BIMTrackSheet>> response = _client.Execute<List<BIMTrackSheet>>(request);

            if (response.ErrorException != null)
            {
                throw new ApplicationException("Exception calling BIMTrack: " + response.ErrorMessage, response.ErrorException);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException("Error connecting to BIMTrack: " + response.StatusDescription);
            }

            return response.Data;
        }

        /// <summary>
        /// This method returns a single sheet of the selected project.
        /// 
        /// GET /v3/hubs/{hubid}/projects/{projectId}/sheets/{sheetId}
        /// </summary>
        /// <param name="hubId"></param>
        /// <param name="projectId"></param>
        /// <param name="sheetId"></param>
        /// <returns></returns>
        public BIMTrackSheet GetProjectSheet(string hubId, int projectId, int sheetId)
        {
            RestRequest request = new RestRequest("/v3/hubs/{hubid}/projects/{projectId}/sheets/{sheetId}", Method.Get);
            request.AddUrlSegment("hubid", hubId);
            request.AddUrlSegment("projectId", projectId.ToString());
            request.AddUrlSegment("sheetId", sheetId.ToString());

            // A single-object endpoint, so the body deserializes to one sheet rather than a list,
            // with the same two error checks.
            RestResponse<BIMTrackSheet> response = _client.Execute<BIMTrackSheet>(request);

            if (response.ErrorException != null)
            {
                throw new ApplicationException("Exception calling BIMTrack: " + response.ErrorMessage, response.ErrorException);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException("Error connecting to BIMTrack: " + response.StatusDescription);
            }

            return response.Data;
        }

        /// <summary>
        ///             This method returns a list with the model revisions for a specific model in the selected project
        ///             GET /v3/hubs/{hubid}/projects/{projectId}/models/{modelId}/revisions
        /// </summary>
        /// <param name="hubId"></param>
        /// <param name="projectId"></param>
        /// <param name="modelId"></param>
        /// <returns></returns>
        public IList<BIMTrackRevision> GetProjectModelRevisions(string hubId, int projectId, int modelId)
        {
            RestRequest request = new RestRequest("/v3/hubs/{hubid}/projects/{projectId}/models/{modelId}/revisions", Method.Get);
            request.AddUrlSegment("hubid", hubId);
            request.AddUrlSegment("projectId", projectId.ToString());
            request.AddUrlSegment("modelId", modelId.ToString());

            RestResponse<List<BIMTrackRevision>> response = _client.Execute<List<BIMTrackRevision>>(request);

            if (response.ErrorException != null)
            {
                throw new ApplicationException("Exception calling BIMTrack: " + response.ErrorMessage, response.ErrorException);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException("Error connecting to BIMTrack: " + response.StatusDescription);
            }

            return response.Data;
        }

        /// <summary>
        ///             This method returns a single revision of a model in the selected project
        /// 
        ///             GET /v3/hubs/{hubid}/projects/{projectId}/models/{modelId}/revisions/{revisionId}
        /// </summary>
        /// <param name="hubId"></param>
        /// <param name="projectId"></param>
        /// <param name="modelId"></param>
        /// <param name="revisionId"></param>
        /// <returns></returns>
        public BIMTrackRevision GetProjectModelRevision(string hubId, int projectId, int modelId, int revisionId)
        {
            RestRequest request = new RestRequest("/v3/hubs/{hubid}/projects/{projectId}/models/{modelId}/revisions/{revisionId}", Method.Get);
            request.AddUrlSegment("hubid", hubId);
            request.AddUrlSegment("projectId", projectId.ToString());
            request.AddUrlSegment("modelId", modelId.ToString());
            request.AddUrlSegment("revisionId", revisionId.ToString());

            RestResponse<BIMTrackRevision> response = _client.Execute<BIMTrackRevision>(request);

            if (response.ErrorException != null)
            {
                throw new ApplicationException("Exception calling BIMTrack: " + response.ErrorMessage, response.ErrorException);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException("Error connecting to BIMTrack: " + response.StatusDescription);
            }

            return response.Data;
        }

        public string GetProjectJson(string hubId, int projectId)
        {
            RestRequest request = new RestRequest("/v3/hubs/{hubid}/projects/{projectId}", Method.Get);
            request.AddUrlSegment("hubid", hubId);
            request.AddUrlSegment("projectId", projectId.ToString());

            // The body is still deserialized into a project, but only the raw Content string is
            // returned, so callers receive every field the server sent, not just those on the
            // model class.
            RestResponse<BIMTrackProject> response = _client.Execute<BIMTrackProject>(request);

            if (response.ErrorException != null)
            {
                throw new ApplicationException("Exception calling BIMTrack: " + response.ErrorMessage, response.ErrorException);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException("Error connecting to BIMTrack: " + response.StatusDescription);
            }

            return response.Content;
        }

        public string GetModelRevisionJson(string hubId, int projectId, int modelId, int revisionId)
        {
            // Same endpoint as GetProjectModelRevision; returning Content instead of Data hands
            // the caller the full JSON text.
            RestRequest request = new RestRequest("/v3/hubs/{hubid}/projects/{projectId}/models/{modelId}/revisions/{revisionId}", Method.Get);
            request.AddUrlSegment("hubid", hubId);
            request.AddUrlSegment("projectId", projectId.ToString());
            request.AddUrlSegment("modelId", modelId.ToString());
            request.AddUrlSegment("revisionId", revisionId.ToString());

            RestResponse<BIMTrackRevision> response = _client.Execute<BIMTrackRevision>(request);

            if (response.ErrorException != null)
            {
                throw new ApplicationException("Exception calling BIMTrack: " + response.ErrorMessage, response.ErrorException);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException("Error connecting to BIMTrack: " + response.StatusDescription);
            }

            return response.Content;
        }

        public string GetProjectSheetJson(string hubId, int projectId, int sheetId)
        {
            RestRequest request = new RestRequest("/v3/hubs/{hubid}/projects/{projectId}/sheets/{sheetId}", Method.Get);
            request.AddUrlSegment("hubid", hubId);
            request.AddUrlSegment("projectId", projectId.ToString());
            request.AddUrlSegment("sheetId", sheetId.ToString());

            // The untyped Execute does no deserialization, so only the two status checks gate the
            // returned text.
            RestResponse response = _client.Execute(request);

            if (response.ErrorException != null)
            {
                throw new ApplicationException("Exception calling BIMTrack: " + response.ErrorMessage, response.ErrorException);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException("Error connecting to BIMTrack: " + response.StatusDescription);
            }

            return response.Content;
        }

        public string GetUsersJson(string hubId, int projectId)
        {
            RestRequest request = new RestRequest("/v3/hubs/{hubid}/projects/{projectId}/users", Method.Get);
            request.AddUrlSegment("hubid", hubId.ToString());
            request.AddUrlSegment("projectId", projectId.ToString());

            RestResponse response = _client.Execute(request);

            if (response.ErrorException != null)
            {
                throw new ApplicationException("Exception calling BIMTrack: " + response.ErrorMessage, response.ErrorException);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException("Error connecting to BIMTrack: " + response.StatusDescription);
            }

            return response.Content;
        }

        /// <summary>
        ///             This method returns the issues in the  selected project as a JSON.  This is necesary to parse the "references" array.
        /// 
        ///             GET /v3/hubs/{hubid}/projects/{projectId}/issues
        /// </summary>
        /// <param name="hubId"></param>
        /// <param name="projectId"></param>
        /// <param name="additionalIncludes"></param>
        /// <returns></returns>
        public JArray GetIssuesJson(string hubId, int projectId, string additionalIncludes = "")
        {
            // Only the first page uses this template; later loop passes replace the whole request
            // with one built from the server's next-page link.
            RestRequest request = new RestRequest("/v3/hubs/{hubid}/projects/{projectId}/issues", Method.Get);
            request.AddUrlSegment("hubid", hubId);
            request.AddUrlSegment("projectId", projectId.ToString());
            if (!string.IsNullOrEmpty(additionalIncludes))
            {
                // Sent only when a value is given; the third argument asks RestSharp to URL-encode
                // it on this first request.
                request.AddQueryParameter("additionalIncludes", additionalIncludes, true);
            }

            // Starts true so the first page is always fetched, and is cleared once a response
            // carries no further link.
            bool nextLinkAvailable = true;
            JArray issues = new JArray();

            while (nextLinkAvailable)
            {
                // Every page goes through the same error checks, so a failure on a later page
                // throws and discards the pages already collected.
                RestResponse response = _client.Execute(request);

                if (response.ErrorException != null)
                {
                    throw new ApplicationException("Exception calling BIMTrack: " + response.ErrorMessage, response.ErrorException);
                }

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new ApplicationException("Error connecting to BIMTrack: " + response.StatusDescription);
                }


                // Each page body must be a JSON array; its items are appended in page order, so
                // the result keeps the server's ordering across pages.
                JArray jIssues = JArray.Parse(response.Content);
                foreach (JToken jIssue in jIssues)
                    issues.Add(jIssue);

                // Paging state comes from the X-Pagination response header, which holds a JSON
                // object; the header name is compared exactly and is case-sensitive.
                var pagination = response.Headers.FirstOrDefault(h => h.Name == "X-Pagination");
                // A missing or empty header is treated as a single-page result and ends the loop
                // through the final else.
                if (pagination != null && pagination.Value != null && !string.IsNullOrEmpty(pagination.Value.ToString()))
                {
                    JObject jPagination = JObject.Parse(pagination.Value.ToString());

                    // An absent or empty NextLink marks the last page.
                    if(jPagination["NextLink"] != null && !string.IsNullOrEmpty(jPagination["NextLink"].ToString()))
                    {
                        string url = jPagination["NextLink"].ToString();
                        // The next link may not repeat the includes option, so it is appended when
                        // the link text lacks it in any letter case; here the value is added as
                        // given, without further encoding.
                        if(!string.IsNullOrEmpty(additionalIncludes) && !url.ToUpper().Contains("ADDITIONALINCLUDES"))
                        {
                            // Picks the separator that keeps the query valid: ...?page=2 becomes
                            // ...?page=2&additionalIncludes=Viewpoints, while a link with no query
                            // gets ?additionalIncludes=Viewpoints.
                            if(url.Contains("?"))
                            {
                                url = url + "&";
                            }
                            else
                            {
                                url = url + "?";
                            }

                            url = url + "additionalIncludes=" + additionalIncludes;
                        }

                        // Resource overrides the constructor's placeholder text with the full
                        // link, so the next pass requests that page through the same client and
                        // its default token header.
                        request = new RestRequest("Get", Method.Get) { Resource = url };
                    }
                    else
                    {
                        nextLinkAvailable = false;
                    }
                }
                else
                {
                    nextLinkAvailable = false;
                }
            }

            // Holds the items from all pages; if no page has items, the array is empty, never
            // null.
            return issues;
        }

        #endregion
    }
}
