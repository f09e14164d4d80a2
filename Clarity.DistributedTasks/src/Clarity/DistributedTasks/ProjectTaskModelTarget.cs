using System.Collections.Generic;
using System.Text.Json;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// One model of a project as the central server lists it (GetProjectModels, a JSON array): its path or
    /// name, its cloud id and GUID, its model type, and where it is kept.
    /// </summary>
    public class ProjectTaskModelTarget
    {
        public enum EFileType
        {
            PC,
            RevitServer,
            BIM360,
            ProjectWise
        }

        public string Name { get; set; }
        public string ExternalId { get; set; }
        public string Guid { get; set; }
        public string ModelType { get; set; }
        public EFileType FileType { get; set; }

        public static List<ProjectTaskModelTarget> DeserializeProjectModelTargets(string json, JsonSerializerOptions options)
        {
            return JsonSerializer.Deserialize<List<ProjectTaskModelTarget>>(json, options);
        }
    }
}
