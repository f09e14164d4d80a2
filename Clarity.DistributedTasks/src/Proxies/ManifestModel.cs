using System.Collections.Generic;

namespace Clarity.DistributedTasks.Proxies
{
    /// <summary>
    /// The central server's manifest as its REST endpoint /REST/Manifest returns it.
    /// </summary>
    public class ManifestModel
    {
        public List<ManifestModule> AdditionalModules { get; set; } = new List<ManifestModule>();
    }

    public class ManifestModule
    {
        public string Name { get; set; }
    }
}
