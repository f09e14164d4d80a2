using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Clarity.TaskPlugInUtility
{
    /// <summary>
    /// The task form of a plug-in: the *-Config.xml that the plug-in assembly embeds.
    /// </summary>
    public static class TaskProcessorOptions
    {
        /// <summary>
        /// The text of the calling assembly's resource "{resourceNamespace}.{configFileName}"; null when it has none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ReadTaskConfigXML(string configFileName, string resourceNamespace)
        {
            using (var stream = Assembly.GetCallingAssembly().GetManifestResourceStream(resourceNamespace + "." + configFileName))
            {
                if (stream == null)
                    return null;
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }
    }
}
