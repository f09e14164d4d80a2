/*
 * Discovers task-processor classes in the DLLs beside the executing assembly and creates them by
 * capability name. On the first lookup, GetTaskByType runs loadTaskTypes. That method turns the
 * host AutoCAD version into a file-name filter and loads the matching assemblies that carry an
 * AutoCAD plugin-type attribute. It then registers every concrete ITaskProcessor with a
 * parameterless constructor under each capability it reports. The registry and the logging
 * callback are static and shared by all callers, and GetTaskProc instantiates the registered type
 * for a requested name.
 */
using Telsavia.PluginAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Clarity.AcadTaskProccessor
{
    class TypeLoader
    {
        /// <summary>
        /// Receives every message from log; the bool marks whether the message is public.
        /// GetTaskProc replaces it on each call, so later messages go to the most recent caller's
        /// callback.
        /// </summary>
        internal static Action<string, bool> LogFunc { get; set; }
        /// <summary>
        /// Maps upper-cased capability names to task types. It is filled once, lazily. If loading
        /// registers nothing, it stays empty and the next lookup scans again.
        /// </summary>
        static Dictionary<string, Type> _TaskTypes = new Dictionary<string, Type>();
        /// <summary>
        /// Keys are "Major.Minor" application versions and values are the years expected in plugin
        /// file names. Only the 21.0 and 22.0 entries are ever read, because getVersionToLookFor
        /// returns empty for major 23 and above.
        /// </summary>
        public static readonly Dictionary<string, string> VersionToCAD = 
            new Dictionary<string, string>() { { "21.0", "2017" }, { "22.0", "2018" }, { "23.0", "2019" }, { "23.1", "2020" }, { "24.0", "2021" },
                                               { "24.1", "2022" }, { "24.2", "2023" }, { "24.3", "2024" } };

        /// <summary>
        /// Looks up a type by capability name, ignoring case because both stored keys and the query
        /// are upper-cased. Returns null if the name is unknown. typeName must not be null, since
        /// ToUpper is called on it.
        /// </summary>
        internal static Type GetTaskByType(string typeName)
        {
            //LoadAllTaskTyps
            if(_TaskTypes.Count == 0)
            {
                loadTaskTypes();
            }
            if (_TaskTypes.ContainsKey(typeName.ToUpper()))
            {
                return _TaskTypes[typeName.ToUpper()];
            }            
            log("Unable to find requested task class by type name: "+typeName, false);
            return null;
        }

        /// <summary>
        /// Each call builds a fresh instance of the registered type. It returns null if the name is
        /// unknown or the type does not implement ITaskProcessor.
        /// </summary>
        internal static ITaskProcessor GetTaskProc(string typeName, Action<string, bool> log)
        {
            // Set before the lookup so that messages from a first-time load reach this caller's
            // callback.
            LogFunc = log;
            Type taskType = GetTaskByType(typeName);
            if (taskType == null) return null;
            //Create a new procedure
            var taskProcessor = Activator.CreateInstance(taskType) as ITaskProcessor;
            if(taskProcessor == null)
            {
                return null;
            }
            return taskProcessor;
        }
        //note CloudTasks is coming in as FALSE always, so not using it.
        private static void loadTaskTypes(bool cloudTasks = false)
        {
            try
            {
                // For example, AutoCAD 22.0 yields "2018", so only DLLs whose names contain "2018"
                // are considered.
                var lastVersion = getVersionToLookFor(Application.Version);
                //Load all Assemblies
                HashSet<Assembly> pluginAssemblies = getPluginAssembliesInDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), lastVersion);
                log("Loading Task Types from  " + pluginAssemblies.Count + " assemblies...", true);
                //Iterate through the Assemblies and build a list of available Tasks
                foreach (var assembly in pluginAssemblies)
                {
                    log("Loading tasks from " + assembly.GetName().FullName, false);
                    int loaded = 0;
                    try
                    {
                        // Only types that can be built with Activator.CreateInstance are kept,
                        // which is why abstract types, interfaces and types without a
                        // parameterless constructor are filtered out.
                        List<Type> types = assembly.GetTypes().Where(t => typeof(ITaskProcessor).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
                        log("  => initially found " + types.Count + " type(s).", false);
                        var assVer = assembly.GetName().Version;
                        foreach (Type taskType in types)
                        {
                            // This instance exists only to query its options; GetTaskProc creates
                            // a separate one when the task is requested.
                            ITaskProcessor plugin = Activator.CreateInstance(taskType) as ITaskProcessor;
                            if (plugin != null)
                            {
                                // Seeded with the assembly version. After GetPlugInOptions, its
                                // Capabilities list supplies the names this type is registered
                                // under.
                                PlugIn options = new PlugIn(assVer.ToString()); 
                                plugin.GetPlugInOptions(options);
                                // When cloudTasks is set, entries whose Platforms is null or
                                // mentions CLOUD are left out.
                                if (cloudTasks && (options.Platforms == null || options.Platforms.ToUpper().Contains("CLOUD")))
                                {
                                    continue;
                                }
                                foreach (string s in options.Capabilities)
                                {
                                    // The indexer overwrites, so if two types claim the same
                                    // capability, the one scanned last wins. The loaded count
                                    // includes these overwrites.
                                    _TaskTypes[s.ToUpper()] = taskType;
                                    loaded++;
                                }
                            }
                        }
                    }
                    catch (ReflectionTypeLoadException tlex)
                    {
                        log("Encountered TypeLoadException:", false);
                        foreach(var e in tlex.LoaderExceptions)
                            log(" =>Loader Exception: "+e.GetType().Name + ": " + e.Message, false);
                    }
                    catch (Exception ex)
                    {
                        log("Encountered Unexpected Exception: " + ex.GetType().Name + ": " + ex.Message, false);
                    }
                    log("=> Found " + loaded + " task types", false);
                }
                // Dumps the final registry with each type's assembly version for diagnosis.
                log("All Task Types (" + _TaskTypes.Count + "):", false);
                foreach (var kvp in _TaskTypes)
                {
                    log(" => " + kvp.Key + ": " + kvp.Value.FullName + ": " + kvp.Value.Assembly.GetName().Version?.ToString(), false);
                }
            }
            catch (Exception ex)
            {
                log("Exception while loading task types: " + ex.GetType().Name + ": " + ex.Message, true);
                log("StackTrace: " + ex.StackTrace, false);
            }
        }

        /// <summary>
        /// Loads candidate DLLs from the top level of the folder and returns only those marked as
        /// AutoCAD plugins. An empty folder yields an empty set.
        /// </summary>
        private static HashSet<Assembly> getPluginAssembliesInDirectory(string pluginFolder, string autoCADVersion)
        {
            var plugins = new HashSet<Assembly>();
            string[] dllFiles = Directory.GetFiles(pluginFolder, "*.dll", SearchOption.TopDirectoryOnly); //no recursion
            if (dllFiles == null || dllFiles.Length == 0) return plugins;
            foreach (var t in dllFiles)
            {
                // Files are skipped by case-insensitive name prefix before any load is attempted.
                if (Path.GetFileName(t).ToLower().StartsWith("aec")) // don't taks aec trees
                {
                    log("  => skipping " + t, false);
                    continue;
                }
                if (Path.GetFileName(t).ToLower().StartsWith("log"))
                {
                    log("  => skipping " + t, false);
                    continue;
                }
                if (Path.GetFileName(t).ToLower().StartsWith("microsoft"))
                {
                    log("  => skipping " + t, false);
                    continue;
                }
                // With a version filter, the file name must contain it; for example
                // "Tasks2018.dll" passes the "2018" filter. Without a filter, every file whose
                // base name ends in "2018" is rejected and all others pass.
                if (
                    (!string.IsNullOrEmpty(autoCADVersion) && !Path.GetFileName(t).Contains(autoCADVersion)) ||
                    (string.IsNullOrEmpty(autoCADVersion) && Path.GetFileNameWithoutExtension(t).EndsWith("2018"))
                    )
                {
                    log("  => wrong plugin version " + Path.GetFileName(t) + " assembly. Looking for: " + (string.IsNullOrEmpty(autoCADVersion) ? "LATEST" : ""), false);
                    continue; // don't deal with the 2018 plugins - they are causing probs
                }
                try
                {
                    // The assembly is loaded into the process even if the attribute check below
                    // later excludes it from the result.
                    var a = Assembly.LoadFrom(t);

                    try
                    {
                        // The attribute is matched by type name and its IsAutoCAD method is called
                        // through reflection, including non-public methods, so no compile-time
                        // reference to the attribute type is needed. The DLL is added only when
                        // IsAutoCAD returns true.
                        var pluginTypeAttribute = a.GetCustomAttributes().FirstOrDefault(x => x.GetType().Name == "AssemblyPluginTypeAttribute");
                        if (pluginTypeAttribute != null)
                        {
                            bool plugInType = false;
                            var plugInTypeMethod = pluginTypeAttribute.GetType().GetMethod("IsAutoCAD", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (plugInTypeMethod != null)
                            {
                                var isAutoCAD = plugInTypeMethod.Invoke(pluginTypeAttribute, new object[0]);
                                if (isAutoCAD != null)
                                {
                                    // A null return from IsAutoCAD is treated as false.
                                    plugInType = (bool)isAutoCAD;
                                }
                                if (plugInType)
                                {
                                    //Only add this to the list of plugins if it is an AutoCAD plugin
                                    plugins.Add(a);
                                }
                            }
                            else
                            {
                                log("  => Unable to find IsAutoCAD method (" + Path.GetFileName(t) + ")", false);
                                continue; // should not happen, but can not determine if plugin is AutoCAD - so skip
                            }
                        }
                        else
                        {
                            log("  => Unable to find AssemblyPlugInTypeAttribute (" + Path.GetFileName(t) + ")", false);
                            continue; // should not happen, but can not determine if plugin is AutoCAD - so skip
                        }
                    }
                    catch (Exception ex)
                    {
                        log("Error finding the autocad details: " + t + ". Error message: " + ex.Message, false);
                    }
                }
                catch (ReflectionTypeLoadException ex)
                {
                    log("ReflectionTypeLoad Exception loading plugin assembly: " + ex.Message + ": " + t, false);
                    if (ex.LoaderExceptions != null)
                    {
                        foreach (var rtlex in ex.LoaderExceptions)
                        {
                            log("Loader Exception: " + rtlex.GetType().Name + ": " + rtlex.Message, false);
                        }
                    }
                    // Ends the whole scan and discards the assemblies collected so far, rather
                    // than skipping just this file.
                    return null; //If we have an invalid plugin, we should stop processing anything.
                }
                catch (Exception ex)
                {
                    log("An exception was encountered while loading the DLL: " + t + " Error: " + ex.GetType().Name + ": " + ex.Message, false);
                }
            }
            return plugins;
        }

        /// <summary>
        /// Returns an empty string for major version 23 or higher, which means "take the latest
        /// non-2018 plugins". For lower versions it returns the year from VersionToCAD, or an empty
        /// string with a public log entry if the version is not in the table.
        /// </summary>
        private static string getVersionToLookFor(Version version)
        {
            log("Looking for task version " + version.ToString(), false);
            string v = string.Format("{0}.{1}", version.Major, version.Minor);
            if(version.Major >= 23)
            {
                return string.Empty;
            }            
            string vr = "";
            if (VersionToCAD.TryGetValue(v, out vr))
            {
                return vr;
            }

            log("Unable to find appropriate Autocad version lookup for " + v, true);
            return "";
        }

        /// <summary>
        /// Falls back to the console when no callback has been set, so messages are never silently
        /// dropped.
        /// </summary>
        private static void log(string msg, bool isPublic)
        {
            if (LogFunc != null)
                LogFunc(msg, isPublic);
            else
                Console.WriteLine(msg);
        }
    }
}
