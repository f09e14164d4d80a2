using Newtonsoft.Json;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// What a task server measured when it opened a task's model: the model's external id, its size in bytes
    /// and how many seconds it took to open; written out as the task's general metrics (JSON).
    /// </summary>
    public class ModelOpenMetrics
    {
        public string ExternalId { get; set; }
        public long Size { get; set; }
        public int OpenTime { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
