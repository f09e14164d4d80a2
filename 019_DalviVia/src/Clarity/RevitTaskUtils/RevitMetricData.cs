using System.Collections.Generic;

namespace Clarity.RevitTaskUtils
{
    /// <summary>
    /// The metrics measured in a model, kept as metrics.json with a task's output when they are sent in later
    /// (cloud and hybrid task servers): the model, the modeller's version, the file size and each metric's
    /// value by name.
    /// </summary>
    public class RevitMetricData
    {
        public string ModelId { get; set; }
        public string Version { get; set; }
        public long FileSize { get; set; }
        public Dictionary<string, float> Metrics { get; set; } = new Dictionary<string, float>();
    }
}
