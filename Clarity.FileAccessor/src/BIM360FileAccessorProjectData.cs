/*
 * Builds project descriptors for a hub-based cloud connection. Each one carries the hub name and
 * id, the region, the platform project id and the server, on top of the base project name and
 * Clarity project id. The private constructor sets ModelId and ModelTarget to empty strings. Each
 * static factory then sets one more field through an object initializer: a model id, a model
 * target, or the RevitModelsOnly flag. Callers get the result typed as the base
 * FileAccessorProjectData.
 */
namespace Clarity.FileAccessor
{
    public class BIM360FileAccessorProjectData : FileAccessorProjectData
    {
        public string HubName { get; set; }
        public string ModelId { get; private set; }
        public string HubId { get; set; }
        public string Region { get; private set; }

        /// <summary>
        /// This is private, so instances come only from the factories below. The base constructor
        /// has already set PlatFormProjectId to empty and RevitModelsOnly to true, and the lines
        /// below overwrite PlatFormProjectId.
        /// </summary>
        private BIM360FileAccessorProjectData(string projectName, string projectId, string region, string hubName, string hubId,
            string clarityProjectId, string server) : base(projectName, clarityProjectId)
        {
            ModelId = "";
            ModelTarget = "";
            PlatFormProjectId = projectId;
            Region = region;

            HubId = hubId;
            HubName = hubName;
            Server = server;
        }

        public static FileAccessorProjectData getDataForBIM360ConnectionModelId(string projName,
            string projectId, string projectRegion, string hubName, string hubId, string clarityProjectId,
            string centralServer, string modelId)
        {
            return new BIM360FileAccessorProjectData(projName, projectId,
                 projectRegion, hubName, hubId, clarityProjectId , centralServer)
            {
                ModelId = modelId
            };
        }

        public static FileAccessorProjectData getDataForBIM360ConnectionTarget(string projName,
            string projectId, string projectRegion, string hubName, string hubId, string clarityProjectId,
            string centralServer, string modelTarget)
        {
            return new BIM360FileAccessorProjectData(projName, projectId,
                 projectRegion, hubName, hubId, clarityProjectId, centralServer)
            {
                ModelTarget = modelTarget
            };
        }

        /// <summary>
        /// ModelId and ModelTarget stay empty here, and the revitModelsOnly argument replaces the
        /// base default of true.
        /// </summary>
        public static FileAccessorProjectData getDataForBIM360ConnectionNew(string projName,
            string projectId, string projectRegion, string hubName, string hubId, string clarityProjectId,
            string centralServer, bool revitModelsOnly)
        {
            return new BIM360FileAccessorProjectData(projName, projectId, projectRegion, hubName, hubId,
                 clarityProjectId, centralServer)
            {
                RevitModelsOnly = revitModelsOnly
            };
        }
    }
}
