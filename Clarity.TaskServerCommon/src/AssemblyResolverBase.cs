/*
 * Resolves assembly load requests in three steps: a per-name filter, then a cache of earlier hits,
 * then an ordered list of resolvers that subclasses fill through InitResolvers, which the
 * constructor calls before logging the count. Resolve takes the arguments of an assembly-resolve
 * event and works from the simple name in the request. Each success is cached under the lowercased
 * name, so later requests for it skip the resolvers. Resolve also records the last requested name,
 * and log uses it to silence messages for names in AssemblyResolverUtils.NoLogging.
 * AssemblyResolverUtils holds lowercase name lists and predicates that subclasses can use to
 * classify a request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

namespace Clarity.TaskServerCommon
{
    public class AssemblyResolverBase
    {
        /// <summary>
        /// Cache of resolved assemblies keyed by lowercased simple name. Resolve adds each success
        /// once and returns the cached assembly on later requests before any resolver runs.
        /// </summary>
        protected Dictionary<string, Assembly> _assembliesWeHaveLoaded = new Dictionary<string, Assembly>();
        /// <summary>
        /// Tried in list order by Resolve, and the first non-null result wins, so earlier entries
        /// take priority.
        /// </summary>
        protected IList<IResolver> _assemblyResolvers = new List<IResolver>();
        private readonly Action<string> _logF;

        /// <summary>
        /// InitResolvers is virtual and runs here, inside the base constructor, so an override runs
        /// before the derived constructor body has set anything.
        /// </summary>
        public AssemblyResolverBase(Action<string> logF)
        {
            _logF = logF;
            InitResolvers();
            log($"Resolvers => {_assemblyResolvers.Count} Resolvers: {string.Join(",", _assemblyResolvers.Select(x => x.Name))}");
        }

        #region Force Resolution or Listing of Loaded Dlls for Debugging
        /// <summary>
        /// Writes each assembly loaded in the current domain with a 1-based index, its name and its
        /// version. A null logF turns every call into a no-op.
        /// </summary>
        public static void ListLoadedDlls(Action<string> logF)
        {
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            var i = 0;
            logF?.Invoke("Listing Loaded Assemblies: ");
            foreach (var asm in loadedAssemblies)
            {
                logF?.Invoke($"{++i} : {asm.GetName().Name}, V: {asm.GetName().Version.ToString()}");
            }
        }

        /// <summary>
        /// Removes every case-sensitive '.dll' from the given name and compares the rest with
        /// loaded simple names ignoring case, so 'LiteDB.dll' and 'litedb' both match an assembly
        /// named LiteDB.
        /// </summary>
        public bool IsAssemblyLoaded(string assemblyName)
        {
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            var plMod = assemblyName.Replace(".dll","");
            return loadedAssemblies.Any(assembly => string.Equals(assembly.GetName().Name, plMod, StringComparison.OrdinalIgnoreCase));
        }
        #endregion

        /// <summary>
        /// Hook for subclasses to fill _assemblyResolvers. The base leaves the list empty, so
        /// Resolve then logs a failure and returns null for every uncached name that passes
        /// CanResolve.
        /// </summary>
        protected virtual void InitResolvers()
        {
        }

        /// <summary>
        /// Simple name of the most recent Resolve request. log reads it to decide whether to
        /// suppress output.
        /// </summary>
        protected string _asmName;

        /// <summary>
        /// Stays false until the first Resolve call. Until then log skips the NoLogging check,
        /// which also keeps it from calling ToLower on a null _asmName.
        /// </summary>
        protected bool initialized;

        public Assembly Resolve(ResolveEventArgs args)
        {
            // Parse name out
            var parts = args.Name.Split(new char[] { ',' });
            var targetName = _asmName = parts[0].Trim();
            var requestingName = string.Empty;
            if (args.RequestingAssembly != null)
            {
                // Lowercased full display name of the requester, version included, so prefix
                // checks such as IsDynamo's 'clarity.script' test run against it.
                requestingName = args.RequestingAssembly.GetName().ToString().ToLower();
            }
            initialized = true;
            // Names declined by CanResolve return null before the cache is consulted, so a cached
            // assembly is not returned for them either.
            if (!CanResolve(targetName.ToLower(), requestingName))
            {
                return null;
            }
            if (_assembliesWeHaveLoaded.ContainsKey(targetName.ToLower()))
            {
                return _assembliesWeHaveLoaded[targetName.ToLower()];
            }
            log("CurrentDomain/Assembly Clarity Resolve loading: " + args.Name + " to asm: " + requestingName);

            var ndx = 0;
            foreach (var asmResolver in _assemblyResolvers)
            {
                try
                {
                    ndx++;
                    // An exception from one resolver is logged with its 1-based position, and the
                    // loop moves on to the next resolver instead of ending the resolution.
                    var asm = asmResolver.Resolve(targetName, args.RequestingAssembly);
                    if (asm != null)
                    {
                        // Because the key is lowercased, later requests for 'Foo.Bar' and
                        // 'foo.bar' share this one entry.
                        _assembliesWeHaveLoaded.Add(targetName.ToLower(), asm);
                        log("Resolved assembly : " + targetName + " with " + asmResolver.Name + " ");
                        return asm;
                    }
                }
                catch (Exception ex)
                {
                    log($"{ndx}/{_assemblyResolvers.Count} - Problem Resolving : {asmResolver.Name} : {ex.GetType()} : {ex.Message}");
                }
            }
            log("Failed to resolve assembly : " + targetName + " with assembly resolvers ");
            return null;
        }

        /// <summary>
        /// Filter hook for subclasses. It receives the lowercased target name and the lowercased
        /// requester name (or an empty string), and the base accepts all names.
        /// </summary>
        protected virtual bool CanResolve(string asmName, string requestingName)
        {
            return true;
        }

        /// <summary>
        /// Returns true only when the name matches none of the four AssemblyResolverUtils checks it
        /// calls. Because IsDynamo also looks at the requester, any request from a 'clarity.script'
        /// assembly yields false.
        /// </summary>
        public bool IsClarityPlugIn(string assemblyNameLC, string requestingName = "")
        {
            return (!AssemblyResolverUtils.IsDynamo(assemblyNameLC, requestingName) &&
            !AssemblyResolverUtils.IsDelimon(assemblyNameLC) &&
            !AssemblyResolverUtils.IsEOPDF(assemblyNameLC) &&
            !AssemblyResolverUtils.IsCollaborationForRevit(assemblyNameLC));
        }

        /// <summary>
        /// Messages go to the callback given to the constructor. Once Resolve has run, they are
        /// dropped while the most recently requested name is in NoLogging.
        /// </summary>
        protected void log(string msg)
        {
            if (initialized)
            {
                if (AssemblyResolverUtils.NoLogging.Contains(_asmName.ToLower()))
                {
                    return;
                }
            }
            _logF?.Invoke(msg);
        }

        /// <summary>
        /// Locates each file with preloadInPlugins and loads it with LoadFrom. A file that is not
        /// found or fails to load is logged and skipped, so one bad entry does not stop the rest.
        /// </summary>
        protected void preLoadDlls(string[] preloadList)
        {
            log($"Preloading {preloadList.Length} dlls");

            foreach (var dll in preloadList)
            {
                var tryfile = preloadInPlugins(dll);

                if (string.IsNullOrEmpty(tryfile) || !File.Exists(tryfile))
                {
                    log("Unable to preload " + dll);
                    continue;
                }
                log("Preload dll: " + tryfile);
                try
                {
                    Assembly.LoadFrom(tryfile);
                }
                catch (Exception ex)
                {
                    log($"Unable to Preload dll: {tryfile} - {ex.GetType()} - {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Checks three places in order and returns the first path that exists, or an empty string:
        /// the executing assembly's folder, that folder's parent, then its Plugins subfolder. For
        /// an assembly in &lt;root&gt;\bin, 'restsharp.dll' is tried as
        /// &lt;root&gt;\bin\restsharp.dll, then &lt;root&gt;\restsharp.dll, then
        /// &lt;root&gt;\bin\Plugins\restsharp.dll.
        /// </summary>
        private string preloadInPlugins(string dll)
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var tryfile = Path.Combine(dir, dll);
            if (!File.Exists(tryfile))
            {
                tryfile = Path.Combine(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName, dll);
                if (!File.Exists(tryfile))
                {
                    dir = Path.Combine(dir, "Plugins");
                    tryfile = Path.Combine(dir, dll);
                    if (!File.Exists(tryfile))
                    {
                        return "";
                    }
                }
            }
            return tryfile;
        }
    }

    /// <summary>
    /// The Is... predicates match these lists with exact, case-sensitive equality, so callers pass
    /// lowercased simple names.
    /// </summary>
    public static class AssemblyResolverUtils
    {
        /// <summary>
        /// Assembly names whose resolution messages AssemblyResolverBase.log suppresses.
        /// </summary>
        public static readonly string[] NoLogging = new[]
        {
            "clarity.distributedtasks.xmlserializers",
            "collaboratedb.resources",
            "keynoteuiserver.resources"
        };

        public static readonly string[] FindInCollaboration4RevitDirectoryFirst = new[]
        {
            "collaborate",
            "collaboratebrowser",
            "collaboratedb"
        };

        /// <summary>
        /// Lowercases the name first, so 'ClarityCore' and 'TELSAVIA.X' both count.
        /// </summary>
        public static bool isClarity(string targetName)
        {
            return targetName.ToLower().StartsWith("clarity") || 
                   targetName.ToLower().StartsWith("telsavia");
        }

        public static readonly string[] FindinDynamoDirectoryFirst = new[]
        {
            "dynamocore",
            "dynamorevitds",
            "dynamoshapemanager",
            "revitservices",
            "revitnodes",
            "dynamocorewpf",
            "greg",
            "gregrevitauth",
            "corenodemodules",
            "protocore",
            "protogeometry"
        };

        public static readonly string[] PreLoadDlls = new[]
        {
            "restsharp.dll"
        };

        public static readonly string[] PreLoadRevitDlls = new[]
        {
            "velbedor.viewanddata.dll"
        };

        public static readonly string[] FindInLibsDirectoryFirst = new[]
        {
            "taskactionapi",
            "eo.base",
            "eo.webengine",
            "eo.webbrowser",
            "eo.pdf",
            "spreadsheetgear",
            "interop.pxccomlib7",
            "litedb",
            "system.security.permissions",
            "dotnetzip",
            "system.text.encoding.codepages",
            "dynamicpdf.coresuite.dll",
            "velbedor.glueadapter",
            "talmedex.viewanddata",
            "system.runtime.compilerservices.unsafe",
            "system.buffers",
            "system.memory",
            "system.numerics.vectors",
            "system.security.cryptography.pkcs"
        };

        public static readonly string[] FindInDelimonDLLs = new[]
        {
            "delimon.win32.io"
        };

        public static readonly string[] FindInModelChecker = new[]
        {
            "mcrevitapi","mcapi"
        };

        public static readonly string[] FindInPyRevit = new[]
        {
            "pyrevitloader"
        };

        public static readonly string[] APIDlls = new[]
        {
            "dropbox.api"
        };

        public static readonly string PTADirectory = "PostTaskActions";

        public static bool IsLib(string assemblyNameLC)
        {
            return FindInLibsDirectoryFirst.Contains(assemblyNameLC);
        }

        public static bool IsAPI(string assemblyNameLC)
        {
            return APIDlls.Contains(assemblyNameLC);
        }

        public static bool IsEOPDF(string assemblyNameLC)
        {
            return FindInLibsDirectoryFirst.Contains(assemblyNameLC);
        }

        public static bool IsCollaborationForRevit(string assemblyNameLC)
        {
            return FindInCollaboration4RevitDirectoryFirst.Contains(assemblyNameLC);
        }

        /// <summary>
        /// True for a listed name, for any name starting with 'dynamo', or for any target at all
        /// when the requester name starts with 'clarity.script'. For example, 'litedb' requested by
        /// 'clarity.script.x, version=...' counts.
        /// </summary>
        public static bool IsDynamo(string assemblyNameLC, string requestingName)
        {
            return (FindinDynamoDirectoryFirst.Contains(assemblyNameLC) ||
                    assemblyNameLC.StartsWith("dynamo"))
                || (!string.IsNullOrEmpty(requestingName) && requestingName.StartsWith("clarity.script"));
        }

        public static bool IsPostTaskAction(string assemblyNameLC)
        {
            // The lowercased substring test means 'clarity.taskactionapi' and 'mytaskactions' both
            // return true.
            return assemblyNameLC.StartsWith("taskactionapi") || assemblyNameLC.ToLower().Contains("taskaction");
        }

        public static bool IsDelimon(string assemblyNameLC)
        {
            return FindInDelimonDLLs.Contains(assemblyNameLC);
        }

        public static bool IsPyRevit(string assemblyNameLC)
        {
            return FindInPyRevit.Contains(assemblyNameLC);
        }

        public static bool IsProjectWise(string assemblyNameLC)
        {
            return assemblyNameLC.StartsWith("projectwisebridge");
        }
    }

}
