/*
 * Implements the model-information part of the cloud task manager. Only UpdateModelViewerURN
 * reaches the cloud: it PUTs the target and object id as JSON to the project's ViewerURN resource
 * with the cloud bearer token. Every other member logs a warning through notImplemented and does
 * nothing else. Those returning bool give false, and UpdateModelExport returns an already
 * completed task whose result is null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Clarity.DistributedTasks.Interfaces;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Clarity.DistributedTasks.ClarityCloud
{
    /// <summary>
    /// What a cloud task server tells the cloud about a project's models: the viewer URN of a model that a task
    /// published to the viewer. The cloud takes no model metrics, performance, classification, priority or export
    /// records from a task server.
    /// </summary>
    public partial class CloudTaskManager : ILocalModelInfoTaskManager
    {
        public void UpdateModelViewerURN(string projectId, string target, string objectId)
        {
            var request = new RestRequest($"/Task/Models/project/{projectId}/models/ViewerURN", Method.Put);
            request.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
            // The body is a JSON object with two keys, target and objectId, built with JObject.
            request.AddStringBody(new JObject { ["target"] = target, ["objectId"] = objectId }.ToString(), DataFormat.Json);
            var response = getRESTClient().Execute(request);
            // The update accepts either 200 or 204 as success.
            checkResponse("UpdateModelViewerURN", request, response, HttpStatusCode.OK, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Both overloads log under the same name, so the warning does not show which one was
        /// called.
        /// </summary>
        public void SendModelPerformance(string modelId, string user, string revitVersion, string operation, string accelerator, TimeSpan span, DateTime start, long fileSize, string clarityProjectId)
        {
            notImplemented(nameof(SendModelPerformance));
        }

        public void SendModelPerformance(string modelId, string user, string revitVersion, string metric, string accelerator, float val, DateTime start, long fileSize, string clarityProjectId)
        {
            notImplemented(nameof(SendModelPerformance));
        }

        /// <summary>
        /// Callers get false from notImplemented, with no request sent.
        /// </summary>
        public bool SendAutoCADMetrics(string modelId, string user, string version, Dictionary<string, float> metrics, DateTime utcNow, long fileSize, string clarityProjectId) =>
            notImplemented(nameof(SendAutoCADMetrics));

        public bool SendModelMetrics(string modelId, string user, string version, Dictionary<string, float> metrics, DateTime now, long fileSize, string clarityProjectId) =>
            notImplemented(nameof(SendModelMetrics));

        public bool SendModelMetric(string modelid, string user, string version, string metricName, float failCount, DateTime utcNow, long filesize, string clarityProjectId) =>
            notImplemented(nameof(SendModelMetric));

        public bool SendModelClassification(string modelId, string classification) => notImplemented(nameof(SendModelClassification));

        public void UpdateModelPriority(string projectId, string path, int priority)
        {
            notImplemented(nameof(UpdateModelPriority));
        }

        public System.Threading.Tasks.Task<string> UpdateModelExport(string projectId, string projectName, Guid modelId, string modelExternalId, string fullPath, DateTime exportedDate)
        {
            notImplemented(nameof(UpdateModelExport));
            // Awaiting this task finishes at once with null, and no network call is made.
            return System.Threading.Tasks.Task.FromResult<string>(null);
        }

        private bool notImplemented(string what)
        {
            // This is logged at Warn level on every call, so repeated calls log repeated warnings.
            _log.Warn(what + " is NOT implemented for Cloud Task Manager!");
            return false;
        }
    }
}
