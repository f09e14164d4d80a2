/*
 * Version and last-updated time passed to the XML export for one file.
 */
using System;

namespace Clarity.BIM360Utils.Metadata
{
    public class BIM360MetadataOnDocument
    {
        public string Version { get; set; }
        public DateTime LastUpdated { get; set; }
    }  
}
