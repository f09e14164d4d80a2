/*
 * Settings holder with two on/off flags and an optional string-to-string folder mapping table.
 */
using System.Collections.Generic;

namespace Clarity.FileAccessor
{
    public class PathKeyOptions
    {
        public bool Flatten { get; set; }
        
        public bool RemoveExtension { get; set; }
        
        public IDictionary<string, string>? FolderMappings { get; set; }

        /// <summary>
        /// Each read builds a new instance with both flags false and FolderMappings null, so
        /// changing one never affects other callers.
        /// </summary>
        public static PathKeyOptions Default => new PathKeyOptions();
    }
}
