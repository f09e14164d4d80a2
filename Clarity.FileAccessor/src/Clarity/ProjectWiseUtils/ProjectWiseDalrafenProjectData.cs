namespace Clarity.ProjectWiseUtils
{
    /// <summary>
    /// The platform project that a ProjectWise upload belongs to: the central server, the project's id in
    /// ProjectWise, the project's name and its PROJECTWISE settings on the central server.
    /// </summary>
    public class ProjectWiseDalrafenProjectData
    {
        public string DalrafenHostServer { get; set; }

        public string DalrafenProjectId { get; set; }

        public string ProjectName { get; set; }

        public System.Collections.Generic.IDictionary<string, string> ProjectWiseSettings { get; set; }
    }
}
