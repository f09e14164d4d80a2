using Clarity.DistributedTasks.Proxies;

namespace Clarity.RevitTaskUtils
{
    /// <summary>
    /// One kind of warning found in a model and how many times it occurs there; the model metrics send the
    /// counts to the central server's warnings, or keep them in metrics.json (RevitMetricData.Warnings).
    /// </summary>
    public class warningsFound
    {
        public RevitWarning Warning { get; set; }
        public int Count { get; set; }
    }
}
