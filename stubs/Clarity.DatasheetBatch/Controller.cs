// Stand-in for Clarity.DatasheetBatch's Controller: where a project's datasheet data comes from and where the book goes.
using System.IO;

namespace Clarity.DatasheetBatch
{
    public class Controller
    {
        public Controller(string server, string projectId, string targetFile)
        {
            ProjectId = projectId;
            TargetFile = targetFile;
        }

        public string ProjectId { get; }

        public string TargetFile { get; }

        /// <summary>The project's datasheet data, one file per category: DataSheets/&lt;project id&gt; beside the engine.</summary>
        internal string DataFolder => Path.Combine(Path.GetDirectoryName(typeof(Controller).Assembly.Location), "DataSheets", ProjectId);
    }
}
