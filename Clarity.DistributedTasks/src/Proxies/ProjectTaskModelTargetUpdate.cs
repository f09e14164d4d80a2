namespace Clarity.DistributedTasks.Proxies
{
    public class ProjectTaskModelTargetUpdate
    {
        /// <summary>
        /// Old Urn to use for search
        /// </summary>
        public string OldUrn
        {
            get;
            set;
        }

        /// <summary>
        /// New Urn
        /// </summary>
        public string NewUrn
        {
            get;
            set;

        }

        /// <summary>
        /// New Urn key
        /// </summary>
        public string NewGuid
        {
            get;
            set;
        }
    }
}
