using System.Collections.Generic;

namespace TaskActionAPI
{
    /// <summary>
    /// A finished task as a post-task action sees it, copied from the task server's task.
    /// </summary>
    public class TaskData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string TypeName { get; set; }
        public string Server { get; set; }
        public string ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectWorkingFolder { get; set; }
        public string TargetType { get; set; }
        public string Target { get; set; }
        public int RevitUserId { get; set; }
        public Dictionary<string, string> TaskParameters { get; set; }
        public List<string> OutputFiles { get; set; }
    }
}
