/*
 * Plain classes shaped like JSON answers: a job's status, an item's tip version with its id and
 * name, and a list of linked models. Their lower-case property names follow the answers' field
 * names.
 */
using System.Collections.Generic;

namespace Clarity.SkyScraperApiProxy.Models
{
    /// <summary>
    /// Answer to the query of a cloud model's publish job.
    /// </summary>
    public class JobResultModel
    {
        public JobResultData data { get; set; }
    }

    public class JobResultData
    {
        public JobResultAttributes attributes { get; set; }
    }

    public class JobResultAttributes
    {
        public string status { get; set; }
    }

    /// <summary>
    /// The tip version of an item.
    /// </summary>
    public class ItemTipModel
    {
        public ItemTipData data { get; set; }
    }

    public class ItemTipData
    {
        public string id { get; set; }
        public ItemTipAttributes attributes { get; set; }
    }

    public class ItemTipAttributes
    {
        public string name { get; set; }
    }

    /// <summary>
    /// Holds the linked models, each with its version id, name, publish status, signed url and
    /// size.
    /// </summary>
    public class RevitLinkData
    {
        public List<RevitModelData> LinkedModels { get; set; }
    }

    public class RevitModelData
    {
        public string versionId { get; set; }
        public string modelName { get; set; }
        public string publishStatus { get; set; }
        public string signedUrl { get; set; }
        /// <summary>
        /// A long, so sizes above the int range fit.
        /// </summary>
        public long size { get; set; }
    }
}
