// Stand-in for IMAGINiT.GlueAdapter.GlueModel: one model file of a Glue project.
using System;

namespace IMAGINiT.GlueAdapter
{
    public class GlueModel
    {
        /// <summary>The model's path under the Glue root folder.</summary>
        public string model_id { get; set; }
        public string model_version_id { get; set; }
        public string model_name { get; set; }
        public DateTime created_date { get; set; }
        public DateTime modified_date { get; set; }
        /// <summary>The object_id of the folder that holds the model.</summary>
        public string parent_folder_id { get; set; }
    }
}
