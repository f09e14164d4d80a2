using System.Collections.Generic;

namespace Clarity.Data
{
    /// <summary>
    /// The metrics that the CAD add-in measured in a drawing (Metrics.json): the model, the CAD version,
    /// the file size and each metric's value by name.
    /// </summary>
    public class MetricData
    {
        public string ModelId { get; set; }
        public string Version { get; set; }
        public long FileSize { get; set; }
        public Dictionary<string, float> Metrics { get; set; } = new Dictionary<string, float>();
    }
}
