namespace Telsavia.PluginAPI
{
    /// <summary>
    /// The scopes a plug-in supports, as its GetSupportedScopes() names them ("Server", "Project", "File").
    /// </summary>
    public enum TaskSupportedScopes
    {
        Server,
        Project,
        File,
    }
}
