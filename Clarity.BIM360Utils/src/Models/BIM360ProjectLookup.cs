/*
 * Holds an immutable pair of project id and region, built only through Get. Get refuses a null or
 * empty region with ArgumentNullException but does not check the id. ToString gives id - region,
 * or Unknown Project Id when the id is empty.
 */
namespace Clarity.BIM360Utils.Models
{
    using System;

    public class BIM360ProjectLookup
    {
        private BIM360ProjectLookup(
            string projectId, string projectRegion)
        {
            Id = projectId;
            Region = projectRegion;
        }

        public string Id { get; private set; }

        public string Region { get; private set; }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(Id))
            {
                return "Unknown Project Id";
            }

            return Id + " - " + Region;
        }

        public static BIM360ProjectLookup Get(
            string projectId,
            string projectRegion)
        {
            if (!string.IsNullOrEmpty(projectRegion))
            {
                return new BIM360ProjectLookup(projectId, projectRegion);
            }

            throw new ArgumentNullException(nameof(projectRegion));
        }
    }
}
