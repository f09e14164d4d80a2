namespace Clarity.DistributedTasks.ClarityCloud.Models
{
    /// <summary>
    /// A cloud tenant's API key and secret (HostConfig.UserName and Password of the cloud host),
    /// sent to sign in.
    /// </summary>
    public class HostCloudConfigKeys
    {
        public string ApiKey { get; set; }

        public string Secret { get; set; }
    }
}
