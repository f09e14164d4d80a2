using System.Collections.Generic;

namespace Clarity.FileSync.SyncModels
{
        internal class BoxItemResultFileItem : BoxItem
        {
                public string sha1 { get; set; }
                public string etag { get; set; }

                public BoxItemResultFileItem()
                { }

        }

        internal class BoxItemResult
        {
                public BoxItemResult()
                {

                }

                /// <summary>
                /// This counts the number of files in the folder
                /// </summary>
                public int total_count { get; set; }

                /// <summary>
                /// This is the list of files held in the folder
                /// </summary>
                public List<BoxItemResultFileItem> entries { get; set; }

                public int offset { get; set; }
                public int limit { get; set; }

                public string next_marker { get; set; }
        }
}
