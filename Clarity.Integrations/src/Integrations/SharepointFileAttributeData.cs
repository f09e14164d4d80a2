/*
 * Carries one SharePoint item's name, URL, folder paths, modified text and name/value properties,
 * plus whether it is a file, folder or web.
 */
using System.Collections.Generic;

namespace Clarity.Integrations
{
    public class SharepointFileAttributeData
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string FolderPath { get; set; }
        public string Modified { get; set; }
        public string SubFolderPath { get; set; }
        public string FullDestinationPath { get; set; }
        public enum SharepointFSType
        {
            /// <summary>
            /// At -1, the following members count up from zero: file 0, folder 1, web 2, so an
            /// unset FileSystemType reads as file rather than invalid.
            /// </summary>
            SharepointFSInvalid = -1,
            SharepointFSFile,
            SharepointFSFolder,
            SharepointFSWeb
        };
        public SharepointFSType FileSystemType { get; set; }
        public List<SharepointParameter> Properties { get; set; }
    }
}
