/*
 * Discovers post task action processors once, at construction. It looks for a PostTaskActions
 * folder at or above the executing assembly and loads each ITaskActionProcessor found there
 * through PluginHelper, keying each by the name it reports. GetActionByName matches a name
 * exactly, then without regard to case, and returns a new instance of the matched processor's type
 * rather than the cached one. SupportsAction answers names containing "projectwise" from a flag
 * recorded during discovery. The class also hooks AppDomain.AssemblyResolve to its optional
 * resolver.
 */
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using TaskActionAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

namespace Clarity.TaskServerCommon
{
    public class PostTaskActionPlugins
    {
        /// <summary>
        /// Null until GetSupportedProcessors runs; the stored instances serve only as names and
        /// type templates for GetActionByName.
        /// </summary>
        private Dictionary<string, ITaskActionProcessor>? _Processors;
        private readonly Action<string> _logF;
        private readonly AssemblyResolverBase? _assemblyResolver;
        private bool _projectWiseProcessorInstalled;

        public PostTaskActionPlugins(Action<string> log, AssemblyResolverBase? assemblyResolver)
        {
            _logF = log;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            _assemblyResolver = assemblyResolver;
            GetSupportedProcessors();
        }

        private Assembly? CurrentDomain_AssemblyResolve(object? sender, ResolveEventArgs args)
        {
            return _assemblyResolver?.Resolve(args);
        }

        /// <summary>
        /// Existence is tested by creating an instance through GetActionByName, which also logs
        /// each lookup.
        /// </summary>
        public bool SupportsAction(string name)
        {
            // is there such an action..
            if (name.ToLower().Contains("projectwise"))
            {
                return SupportsProjectWise();
            }

            return (GetActionByName(name) != null);
        }

        public ITaskActionProcessor? GetActionByName(string name)
        {

            if (name == null) return null;
            try
            {
                // Any exception thrown in this try, including these two, is caught and logged
                // below, so callers only ever see null.
                if (_Processors == null)
                    throw new SystemException(
                        "There are no TaskAction processors defined! Have you registered the processors yet?");


                // Falls back to a case-insensitive match; if several keys match, the last one
                // enumerated wins. For example, a request for "move" finds a key "Move".
                if (!_Processors.ContainsKey(name))
                {
                    var found = false;
                    foreach (var item in _Processors)
                    {
                        if (item.Key.ToUpper() == name.ToUpper())
                        {
                            name = item.Key;
                            found = true;
                        }
                    }

                    if (!found)
                    {
                        log("Requested post task action: " + name + " but that was not found. Available Actions are: " + string.Join(",", _Processors.Keys.ToList()));
                        throw new SystemException("There is no TaskAction processor named: '" + name + "'");
                    }

                }

                var type = _Processors[name].GetType();
                log("Created a new instance of TaskAction Processor: " + type.FullName);
                // Each call returns a fresh instance from the type's parameterless constructor, so
                // no processor state carries over between tasks.
                return  (ITaskActionProcessor)Activator.CreateInstance(type)!;


            }
            catch (Exception ex)
            {
                log("Error while attempting to retrieve the action: " + name, ex);
            }

            return null;


        }
        private void log(string v)
        {
            _logF?.Invoke(v);
        }

        private void log(string v, Exception ex)
        {
            _logF?.Invoke($"{v}. Details: {ex.GetType()} : {ex.Message}");
        }


        /// <summary>
        /// Reflects only what discovery found; no other ProjectWise component is checked.
        /// </summary>
        internal bool SupportsProjectWise()
        {
            // project wise architecture no longer requires agent in the folder. uses a security suite manifest.
            return _projectWiseProcessorInstalled;
        }

        internal Dictionary<string, ITaskActionProcessor> GetSupportedProcessors()
        {
            // this finds all the objects in the PostTaskActions folder that contain an ITaskActionProcessor object

            if (_Processors != null) return _Processors;

            log("GetSupportedProcessors for task actions");
            _Processors = new Dictionary<string, ITaskActionProcessor>();


            // plugin helper automatically creates an instance of the plug in. It does not allow us to pass a constructor to set up the class.
            var helper = new PluginHelper((m) => log(m), null);
            var possibleRuntimes = new List<String>();
            // The whole ancestor chain is searched for the net48 subfolder before the plain folder
            // name is tried.
            possibleRuntimes.Add("PostTaskActions\\net48");
            possibleRuntimes.Add("PostTaskActions");
            var actionFolder = getPostTaskActionFolder(possibleRuntimes);

            // An empty result from the search fails here, so the constructor throws. The message
            // always names the folder beside the executing assembly, wherever the search went.
            if (!Directory.Exists(actionFolder))
            {
                throw new Exception("No post task actions folder found here: " + Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PostTaskActions"));
            }

            

            var actions = helper.GetPlugins<ITaskActionProcessor>(actionFolder);
            if (actions != null)
            {
                foreach (var action in actions)
                {
                    var pluginName = action.GetName();

                    // Any processor whose name contains "projectwise", in any case, sets the flag.
                    if (pluginName.ToLower().Contains("projectwise"))
                    {
                        _projectWiseProcessorInstalled = true;
                    }

                    // When two processors report the same name, the first one loaded is kept.
                    if (!_Processors.ContainsKey(pluginName))
                        _Processors.Add(pluginName, action);
                    else
                        log("The TaskAction: " + pluginName + " has multiple entries/multiple DLLs?");

                }
            }


            return _Processors;
        }

        private string getPostTaskActionFolder(List<String> folderNames)
        {
            var cnt = 0;
            foreach (var folderName in folderNames)
            {
                log(++cnt + " Searching for Post Task Actions: " + folderName + " ");
                var t = getPostTaskActionFolder(folderName);
                if (!string.IsNullOrEmpty(t))
                {
                    return t;
                }
            }
            // Empty when no candidate folder exists above the assembly.
            return "";

        }
        private string getPostTaskActionFolder(string folderName)
        {
            // ok we run in a couple of different locations. 
            // 1. /app/winTaskServer folder has that folder in it!
            // 2. /app/taskserver folder has the post task action folder in a folder called net48
            var di = new DirectoryInfo(Assembly.GetExecutingAssembly().Location);
            // Never changes, so the loop ends only through one of the returns.
            var done = false;
            do
            {
                var candidateFolder = Path.Combine(di.FullName, folderName);
                if (Directory.Exists(candidateFolder)) return candidateFolder;


                // try up a folder.... A folder up not a folder below..
                if (di.Parent != null)
                {
                    di = di.Parent;
                }
                else
                {
                    // reached the top 
                    return "";
                }

            } while (!done);


            return "";
        }
    }
}
