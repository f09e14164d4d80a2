using System.Collections.Generic;

namespace Clarity.RevitTaskUtils
{
    /// <summary>
    /// The metrics measured in a model, kept as metrics.json with a task's output when they are sent in later
    /// (cloud and hybrid task servers): the task, the model and its classification, the modeller's version, the
    /// file size, each metric's value by name and the warnings found.
    /// </summary>
    public class RevitMetricData
    {
        public int TaskId { get; set; }
        public string Classification { get; set; }
        public string ModelId { get; set; }
        public string Version { get; set; }
        public long FileSize { get; set; }
        public Dictionary<string, float> Metrics { get; set; } = new Dictionary<string, float>();
        public List<warningsFound> Warnings { get; set; }
    }
}
