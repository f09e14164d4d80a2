namespace Clarity.ProjectWiseUtils
{
    /// <summary>
    /// The platform project that a ProjectWise upload belongs to: the central server, the project's id in
    /// ProjectWise and the project's name.
    /// </summary>
    public class ProjectWiseDalrafenProjectData
    {
        public string DalrafenHostServer { get; set; }

        public string DalrafenProjectId { get; set; }

        public string ProjectName { get; set; }
    }
}
