using Newtonsoft.Json;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// Parameters handed to a design-automation process beside the task file; the token ties them
    /// to that task's JSON (TaskSerializer.GenerateDASecurityToken).
    /// </summary>
    public class CloudParams
    {
        [JsonConstructor]
        public CloudParams(string token)
        {
            Token = token;
        }

        public string Token { get; set; }

        public string Serialize()
        {
            return TaskSerializer.Serialize(this);
        }
    }
}
