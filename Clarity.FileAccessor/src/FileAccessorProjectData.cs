/*
 * Describes a project to open through a file accessor. It holds the display name, Clarity project
 * id, platform id, credentials, server, model target and config XML. All three constructors leave
 * RevitModelsOnly true. Only the credentials constructor sets UserName and Password; the other two
 * leave them null.
 */
namespace Clarity.FileAccessor
{
    public class FileAccessorProjectData
    {
        public FileAccessorProjectData(string project, string clarityProjectId)
        {
            this.Project = project;
            this.PlatFormProjectId = "";
            this.ClarityProjectId = clarityProjectId;
            this.RevitModelsOnly = true;//this is default to true
        }

        /// <summary>
        /// Chains to the first constructor, so PlatFormProjectId is empty and RevitModelsOnly is
        /// true before ModelTarget is set.
        /// </summary>
        public FileAccessorProjectData(string project, string clarityProjectId, string targetFilePath) : this(project, clarityProjectId) => ModelTarget = targetFilePath;
        public FileAccessorProjectData(string project, string platformProjectId, string clarityProjectId, 
            string username, string password)
        {
            this.Project = project;
            this.PlatFormProjectId = platformProjectId;
            this.ClarityProjectId = clarityProjectId;
            this.UserName = username;
            this.Password = password;
            this.RevitModelsOnly = true;//this is default to true
        }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        public string Server { get; set; }

        public string ModelTarget { get; protected set; }

        public string Project { get; private set; }

        public string PlatFormProjectId { get; set; }

        public string ProjectGuid { get; private set; }

        public string ConfigXML { get; private set; }

        /// <summary>
        /// ConfigXML can be set only through this method, which stores the argument as given.
        /// </summary>
        public void SetConfigXML(string attributeMappingFile) => ConfigXML = attributeMappingFile;
        public string ClarityProjectId { get; private set; }

        public bool RevitModelsOnly { get; set; }
    }
}
