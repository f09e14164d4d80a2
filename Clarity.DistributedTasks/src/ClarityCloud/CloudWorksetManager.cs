/*
 * Fetches a model's worksets from the cloud REST service and turns them into Workset objects with
 * integer ids. Each call gets a bearer token by signing in through the security manager built in
 * the constructor. It then sends a GET request, checks the response against 200 OK and
 * deserializes the JSON body. A missing project id returns null. Failed sign-in and unparsable ids
 * end in exceptions.
 */
using System.Collections.Generic;
using System;
using System.Net;
using Clarity.DistributedTasks.ClarityCloud.Models;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using log4net;
using Newtonsoft.Json;
using RestSharp;

namespace Clarity.DistributedTasks.ClarityCloud;

internal class CloudWorksetManager : CloudRestClientBase, IWorksetManager
{
    private ISecurityManager _securityManager;
    private string? _serverName;
    private TaskManagerConsts.TaskServerProcessingTypes processorType;

    public CloudWorksetManager(string? serverName, TaskManagerConsts.TaskServerProcessingTypes processorType)
    {
        _serverName = serverName;
        this.processorType = processorType;
        // The security manager is created once per instance, with SSL on, and logs through this
        // class's logger.
        _securityManager = DistributedTasksFactory.GetSecurityManager(_serverName, useSSL: true, processorType, logF: m => Log.Info(m));
    }

    IList<Workset> IWorksetManager.GetWorksets(string? projectExternalId, string? modelName)
    {
        if (string.IsNullOrEmpty(projectExternalId))
        {
            Log.Warn("No clarity project id available to get worksets for model " + modelName);
            // Callers get null here, not an empty list, so they must check for it.
            return null;
        }

        var request = new RestRequest("/ModelData/Workset", Method.Get);
        request.AddHeader("Authorization", "Bearer " + getCloudAuthenticationToken());
        // The true argument asks RestSharp to URL-encode the value.
        request.AddQueryParameter("projectExternalId", projectExternalId, true);
        request.AddQueryParameter("modelname", modelName, true);

        var response = getRESTClient().Execute(request);
        // Only 200 OK is passed as the expected status for this call.
        checkResponse("GetWorksets", request, response, HttpStatusCode.OK);

        List<CloudWorkset> cloudWorksets = JsonConvert.DeserializeObject<List<CloudWorkset>>(response.Content!);
        IList<Workset> worksets = new List<Workset>();
        foreach (var cloudWorkset in cloudWorksets)
        {
            var id = 0;
            // An id of "12" becomes 12. An id such as "ws-12" throws below, so one bad workset
            // aborts the whole result rather than being skipped.
            if (int.TryParse(cloudWorkset.Id, out id))
                worksets.Add(new Workset() { Id = id, Name = cloudWorkset.Name });
            else
                throw new FormatException($"Workset '{cloudWorkset.Name}' has an invalid ID '{cloudWorkset.Id}' and cannot be parse to to an integer");
        }

        return worksets;
    }

    private string getCloudAuthenticationToken()
    {
        if (_securityManager == null)
            throw new ArgumentNullException("Failed to find Clarity Cloud Security Manager instance!");

        // Host settings are looked up and sign-in is repeated on every GetWorksets call, so no
        // token is kept between calls.
        HostConfig hostConfig = HostConfig.GetHostConfig(_serverName, loggingMethod: m => Log.Info(m));
        var accessToken = _securityManager.SignIn(hostConfig, true);

        if (string.IsNullOrEmpty(accessToken))
            throw new ApplicationException("Failed to authorize username with Clarity Cloud!");

        return accessToken;
    }

    /// <summary>
    /// The logger is named after CloudTaskManager, so this class's messages appear under that
    /// logger.
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(typeof(CloudTaskManager));
}
