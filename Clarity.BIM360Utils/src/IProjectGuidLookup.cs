/*
 * Looks up a project's GUID by name and ID and reports success.
 */
namespace Clarity.BIM360Utils
{
    public interface IProjectGuidLookup
    {
        bool LookupProjectGuid(string name, string id, out string guid);
    }
}
