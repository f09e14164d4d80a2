namespace Telsavia.PluginAPI
{
    /// <summary>
    /// Plugin implementors for desktop systems can put any initialization logic needed here
    /// </summary>
    public interface IWindowsPlugIn
    {            
        void Initialize(ExecuteContext context, PluginExtraData pluginExtraData);
    }
}
