namespace Telsavia.PluginAPI.OfficeAPI.Onedrive
{
    /// <summary>
    /// The "folder" facet of a OneDrive item: an empty object, which marks a new item as a folder.
    /// </summary>
    public class Folder
    {
    }
}
