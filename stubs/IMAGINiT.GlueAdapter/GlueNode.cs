// Stand-in for IMAGINiT.GlueAdapter.GlueNode: a folder ("FOLDER") or model ("MODEL") of a Glue project's tree.
using System;
using System.Collections.Generic;

namespace IMAGINiT.GlueAdapter
{
    public class GlueNode
    {
        public string name { get; set; }
        public string type { get; set; }
        /// <summary>The node's path under the Glue root folder.</summary>
        public string object_id { get; set; }
        public string action_id { get; set; }
        public string version_id { get; set; }
        public int version { get; set; }
        public DateTime created_date { get; set; }
        public List<GlueNode> folder_contents { get; set; }
    }
}
