/*
 * Normalizes a task region: US and EMEA pass through, APAC and AUS both become APAC, and any other
 * value, null included, is returned unchanged.
 */
namespace Clarity.BIM360Utils
{
    public class BIM360DocsSchema
    {
        public static string GetRegion(string taskRegion)
        {
            switch (taskRegion)
            {
                case "US":
                    return "US";
                case "EMEA":
                    return "EMEA";
                case "APAC":
                case "AUS":
                    return "APAC";
                default:
                    return taskRegion;
            }
        }
    }
}
