using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clarity.DistributedTasks.ClarityCloud.Models.Reponses
{
    public class TaskLogMessageResponse
    {
        public int TaskId { get; set; }

        public bool IsCanceled { get; set; }
    }

    /// <summary>
    /// A task server as the cloud lists it, with the task types it registered.
    /// </summary>
    public class CloudTaskServersRegistered
    {
        public Guid ExternalId { get; set; }

        public string ServerName { get; set; }

        public string ServerType { get; set; }

        public CloudTaskServerData TaskServerData { get; set; }

        public static List<CloudTaskServersRegistered> FromJson(string json)
        {
            return JsonConvert.DeserializeObject<List<CloudTaskServersRegistered>>(json, new StringEnumConverter());
        }
    }

    public class CloudTaskServerData
    {
        public List<CloudTaskDefinition> TaskDefinitions { get; set; }
    }

    public class CloudTaskDefinition
    {
        public string TaskType { get; set; }

        public string TaskDisplayName { get; set; }

        public string ConfigHeader { get; set; }

        public Category Category { get; set; }

        public Platform Platforms { get; set; }

        public Extension Extensions { get; set; }
    }

    /// <summary>
    /// The cloud's answer to a sign-in with a tenant's API key and secret.
    /// </summary>
    public class CloudAuthenticationResponse
    {
        public string AccessToken { get; set; }

        public DateTime? ExpireDate { get; set; }

        public string TenantName { get; set; }
    }
}
