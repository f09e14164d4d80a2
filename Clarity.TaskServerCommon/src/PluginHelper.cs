/*
 * Loads every top-level .dll in a folder from its bytes and creates an instance of each
 * non-interface type assignable to T, using that type's parameterless constructor. The constructor
 * hooks the current AppDomain's AssemblyResolve event and forwards each request to the optional
 * resolver, so plugin dependencies can be found. GetPlugins collects the per-file results of
 * loadPluginsFromFile. That method asks the resolver, when there is one, whether a file is a
 * plugin at all. It logs and swallows load and type errors, so one bad DLL or type does not stop
 * the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Clarity.TaskServerCommon
{
    internal class PluginHelper
    {
        private readonly Action<string> _logF;
        private readonly AssemblyResolverBase _assemblyResolver;

        public PluginHelper(Action<string> log, AssemblyResolverBase assemblyResolver)
        {
            _logF = log;
            _assemblyResolver = assemblyResolver;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        // Destructor ensures we unhook the AssemblyResolve.
        ~PluginHelper()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
        }

        private Assembly? CurrentDomain_AssemblyResolve(object? sender, ResolveEventArgs args)
        {
            // With no resolver this returns null, and the runtime then treats the assembly as not
            // found.
            return _assemblyResolver?.Resolve(args);
        }

        public T[]? GetPlugins<T>(string pluginFolder)
        {
            // A missing folder is an error here, not an empty result.
            if (!Directory.Exists(pluginFolder))
            {
                throw new DirectoryNotFoundException("The plugins folder: " + pluginFolder + " was not found.");
            }

            // Subfolders are not searched.
            var pluginFiles = Directory.GetFiles(pluginFolder, "*.dll", SearchOption.TopDirectoryOnly);

            var plugins = new List<T>();
            if (pluginFiles is {Length: > 0})
            {
                foreach (var file in pluginFiles)
                {
                    // A null result means the file was skipped, failed or held no matching types;
                    // it adds nothing, so the method returns an empty array rather than null when
                    // nothing is found.
                    var r = loadPluginsFromFile<T>(file);
                    if (r != null) plugins.AddRange(r);
                }
            }

            return plugins.ToArray();
        }

        private T[]? loadPluginsFromFile<T>(string file)
        {
            log("Loading " + typeof(T).Name + " Plugins From: " + file);

            if (_assemblyResolver != null)
            {
                // The resolver decides from the lowercased file name without its extension; when
                // there is no resolver, every DLL is loaded.
                var fileIsAPlugin = _assemblyResolver.IsClarityPlugIn(Path.GetFileNameWithoutExtension(file).ToLower(), "");
                if (!fileIsAPlugin)
                {
                    log("Skipping load plugins from collaborate dll: " + Path.GetFileName(file));
                    return null;
                }
            }
            var plugins = new List<T>();
            try
            {
                // The assembly is loaded from a byte array, not from a path. When the runtime
                // cannot find its dependencies, it raises AssemblyResolve, which the handler above
                // forwards to the resolver.
                var assembly = Assembly.Load(File.ReadAllBytes(file));
                log("  Assembly: " + assembly.FullName);
                // If some types cannot be loaded, GetTypes throws ReflectionTypeLoadException,
                // which the outer catch handles, so no plugins come from that file.
                var types = assembly.GetTypes();
                if (types is {Length: > 0})
                {
                    foreach (var type in types)
                    {
                        try
                        {
                            if (typeof(T).IsAssignableFrom(type))
                            {
                                if (type.IsInterface)
                                {
                                    // Interfaces cannot be instantiated, so they are passed over.
                                    continue; // not looking for interfaces..
                                }
                                log("    Found " + typeof(T).Name + " Plugin: " + type.FullName + " in " + assembly.FullName);
                                // Needs a public parameterless constructor; a failure here is
                                // caught per type, so the other types in the assembly are still
                                // tried.
                                var p = (T?) Activator.CreateInstance(type)!;
                                plugins.Add(p);
                            }
                        }
                        catch (ReflectionTypeLoadException rTypeEx)
                        {
                            log("ReflectionTypeLoad Exception loading of the specific type " + type.Name + " in plugin assembly: " + file, rTypeEx);

                            if (rTypeEx.LoaderExceptions != null)
                            {
                                foreach (var ex in rTypeEx.LoaderExceptions)
                                {
                                    log("Loader Exception: ", ex);
                                }
                            }
                        }
                        catch (Exception typeEx)
                        {
                            log("Exception interrogating type: " + type?.Name + " from assembly: " + assembly?.GetName()?.Name + ": " + typeEx?.GetType()?.Name + ": " + typeEx?.Message);
                            if (typeEx.InnerException != null)
                            {
                                log("  => Inner: " + typeEx.InnerException.GetType().Name + ": " + typeEx.InnerException.Message);
                            }
                        }
                    }
                }

                log($"Found {plugins.Count} Plugin(s)...");
                // Null rather than an empty array when nothing matched; GetPlugins skips nulls.
                return plugins.Count == 0 ? null : plugins.ToArray();
            }
            catch (ReflectionTypeLoadException rtle)
            {
                log("ReflectionTypeLoad Exception loading " + typeof(T).Name + " plugin assembly: " + file, rtle);
                if (rtle.LoaderExceptions != null)
                {
                    foreach (var ex in rtle.LoaderExceptions)
                    {
                        log("Loader Exception: ", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                log("Exception loading plugin assembly: " + file, ex);
            }

            return null;
        }

        private void log(string m)
        {
            _logF?.Invoke(m);
        }

        private void log(string m, Exception ex)
        {
            // Only the exception type and message are logged, not the stack trace or inner
            // exceptions.
            _logF?.Invoke($"{m} Details: {ex.GetType()} : {ex.Message}");
        }

    }
}
