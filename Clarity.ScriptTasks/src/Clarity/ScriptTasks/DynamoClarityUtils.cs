using System;
using System.Linq;
using System.Reflection;

namespace Clarity.ScriptTasks
{
    /// <summary>
    /// Helpers for reading Dynamo's own node types, which the script tasks do not reference: they are looked up in
    /// the loaded Dynamo assemblies.
    /// </summary>
    internal static class DynamoClarityUtils
    {
        /// <summary>
        /// The Dynamo type of the given full (or short) name: from the assembly named assemblyName when it can be
        /// loaded, else from any loaded assembly. Null when there is none.
        /// </summary>
        internal static Type GetDynamoType(string assemblyName, string typeName, Action<string> log = null)
        {
            try
            {
                Assembly.Load(assemblyName);
            }
            catch (Exception e)
            {
                log?.Invoke("No Dynamo assembly " + assemblyName + ": " + e.GetType().Name);
            }

            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                var type = types.FirstOrDefault(t => t.FullName == typeName || t.Name == typeName);
                if (type != null)
                    return type;
            }
            return null;
        }
    }
}
