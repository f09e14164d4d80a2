/*
 * Finds a loaded assembly whose name starts with "DSOFFICE" (compared case-insensitively) and
 * which contains the type DSOffice.ExcelInterop, then calls that type's non-public static
 * TryQuitAndCleanup method by reflection. Cleanup drives the work and relies on
 * getDSOfficeCleanupAssembly for the search, which yields null when nothing matches or the search
 * throws. Progress and failures are reported through the log callback, whose bool argument is true
 * for the error messages; exceptions from lookup or invocation are caught and logged rather than
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Clarity.ScriptTasks;

class DSOfficeCleanup
{
    internal void Cleanup(Action<string, bool> log)
    {
        log("Attempting cleanup...",false);
        try
        {
            var cleanupAssembly = getDSOfficeCleanupAssembly(log);
            if (cleanupAssembly != null)
            {
                log?.Invoke($"Finding excel interop in {cleanupAssembly.FullName}",false);
                // GetType is called with throwOnError and ignoreCase set, so a missing type raises
                // an exception that the general catch logs, while a missing method only gives
                // null.
                var tryCleanupMethod = cleanupAssembly.GetType("DSOffice.ExcelInterop", true, true).GetMethod("TryQuitAndCleanup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (tryCleanupMethod != null)
                {
                    log?.Invoke("Trying DSOffice: QuitAndCleanup.",false);
                    // The argument list is chosen by arity: no parameters means no arguments,
                    // otherwise a single false is passed, so only a one-parameter method taking a
                    // bool can accept it.
                    if (tryCleanupMethod.GetParameters().Length < 1)
                    {
                        log?.Invoke("  => No arguments.",false);
                        tryCleanupMethod.Invoke(null, null);
                    }
                    else
                    {
                        log?.Invoke($"  => {tryCleanupMethod.GetParameters().Length} arguments.",false);
                        tryCleanupMethod.Invoke(null, new object[] { false });
                    }

                    log?.Invoke("QuitAndCleanup: Completed.",false);
                }
                else
                {
                    log?.Invoke("Unable to find Cleanup routine.",false);
                }
            }
            else
            {
                log?.Invoke("Unable to find DSOffice for Cleanup.",false);
            }
        }
        catch (System.Reflection.TargetInvocationException initargetex)
        {
            // Only an inner exception of exactly FileNotFoundException is logged at non-error
            // level, as a missing dependency rather than a failed cleanup.
            if (initargetex.InnerException != null && initargetex.InnerException.GetType() == typeof(System.IO.FileNotFoundException))
            {
                log("A TargetInvocation/FileNotFound Exception was encountered trying to cleanup Dynamo/Office. Probably no Office installed?", false);
                log(initargetex.InnerException.ToString(), false);
            }
            else
            {
                log("An error was encountered trying to shutdown Dynamo/Office Interop after run...", true);
                log("TargetInvocationException: " + initargetex,false);
                if (initargetex.InnerException != null)
                    log?.Invoke($"Inner: {initargetex.InnerException.GetType().Name}: {initargetex.InnerException.Message}",true);
            }
        }
        catch (Exception initex)
        {
            log?.Invoke($"Error attempting Dynamo/Office cleanup after run: {initex.GetType().Name}: {initex.Message}",true);
        }
    }

    private System.Reflection.Assembly getDSOfficeCleanupAssembly(Action<string, bool> log)
    {
        // The query is deferred, so the assembly names are only read when the loop below
        // enumerates it inside the try.
        IEnumerable<System.Reflection.Assembly> asmDsOffice = from a in AppDomain.CurrentDomain.GetAssemblies() where a.GetName().Name.ToUpper().StartsWith("DSOFFICE") select a;
        try
        {
            foreach (System.Reflection.Assembly assembly in from x in asmDsOffice where x.GetName().Name.ToUpper().StartsWith("DSOFFICE") select x)
            {
                // GetTypes can throw when some types fail to load; the catches below log that, and
                // the method then returns null.
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.FullName == "DSOffice.ExcelInterop")
                        return assembly;
                }
            }
        }
        catch (System.Reflection.TargetInvocationException initargetex)
        {
            if (initargetex.InnerException != null && initargetex.InnerException.GetType() == typeof(System.IO.FileNotFoundException))
            {
                log?.Invoke("A TargetInvocation/FileNotFound Exception was encountered trying to cleanup Dynamo/Office. Probably no Office installed?", false);
                log?.Invoke(initargetex.InnerException.ToString(), false);
            }
            else
            {
                log?.Invoke("An error was encountered trying to shutdown Dynamo/Office Interop after run...",true);
                log?.Invoke("TargetInvocationException: " + initargetex,false);
                if (initargetex.InnerException != null)
                    log?.Invoke($"Inner: {initargetex.InnerException.GetType().Name}: {initargetex.InnerException.Message}",true);
            }
        }
        catch (Exception initex)
        {
            log?.Invoke($"Error attempting Dynamo/Office cleanup after run: {initex.GetType().Name}: {initex.Message}",true);
        }

        // Reached when no DSOFFICE assembly holds the type or when the search threw.
        return null;
    }
}
