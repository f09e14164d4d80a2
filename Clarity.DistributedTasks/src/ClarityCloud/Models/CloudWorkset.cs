/*
 * Holds the Id and Name that the cloud gives for a workset.
 */
namespace Clarity.DistributedTasks.ClarityCloud.Models
{
    public class CloudWorkset
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
