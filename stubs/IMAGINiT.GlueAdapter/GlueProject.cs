// Stand-in for IMAGINiT.GlueAdapter.GlueProject: a Glue project and its folder tree.
using System.Collections.Generic;

namespace IMAGINiT.GlueAdapter
{
    public class GlueProject
    {
        public string project_id { get; set; }
        public string project_name { get; set; }
        public List<GlueNode> folder_tree { get; set; }
    }
}
