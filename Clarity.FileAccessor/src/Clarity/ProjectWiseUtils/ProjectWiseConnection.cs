using System;
using System.Collections.Generic;
using Clarity.FileAccessor;

namespace Clarity.ProjectWiseUtils
{
    /// <summary>
    /// A ProjectWise folder that a task reads or writes, with the file accessor that reaches it
    /// </summary>
    public partial class ProjectWiseConnection
    {
        public IProjectFileAccessor fileAccessor { get; set; }

        public string Server { get; set; }

        public string DataSource { get; set; }

        /// <summary>
        /// The folder inside the datasource, e.g. Documents\Project\Folder
        /// </summary>
        public string BasePath { get; set; }

        /// <summary>
        /// The folder names of BasePath, outermost first
        /// </summary>
        public IList<string> FolderPath => (BasePath ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// The folder as a full ProjectWise location: pw:\\server:datasource\BasePath
        /// </summary>
        public string FullPath => $@"pw:\\{Server}:{DataSource}\{BasePath?.TrimStart('\\')}";
    }
}
