using System.Collections.Generic;

namespace Telsavia.PluginAPI
{
    /// <summary>
    /// Defines additional methods for multiple (sub) task plugin generation
    /// </summary>
    public interface IMultiTaskProcessor
    {
        /// <summary>
        ///  Returns the plugin options for multiple sub tasks, based on the supplied sample
        /// </summary>
        /// <param name="sample"></param>
        /// <returns></returns>
        IList<PlugIn> GetMultiplePlugInOptions(PlugIn sample);

        /// <summary>
        /// Returns the plugin for the given type name, based on the supplied sample
        /// </summary>
        /// <param name="sample"></param>
        /// <param name="typeName"></param>
        /// <returns></returns>
        PlugIn GetPluginByType(PlugIn sample, string typeName);
    }
}
