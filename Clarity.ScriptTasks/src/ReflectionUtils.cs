using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Clarity.ScriptTasks
{
    /// <summary>
    /// This is part of the Macro Plugin solution for the "MacroManager".
    /// 
    /// By investigating the Macro DLLs directly via reflection, this should help alleviate the need for any references
    /// to the per-task DLL - but otherwise should still be able to interperet them during CanProcess...
    /// </summary>
    internal static class ReflectionUtils
    {
        /// <summary>
        /// Look up the method in the target assembly.
        /// </summary>
        /// <param name="asm"></param>
        /// <param name="fullTypeName"></param>
        /// <param name="methodName"></param>
        /// <param name="flags"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        internal static MethodInfo LookupMethod(Assembly asm
            , string fullTypeName
            , string methodName
            , BindingFlags flags
            , IList<Type> args)
        {
            Type t = asm.GetType(fullTypeName, false, true);
            if (t == null) { return null; }
            return t.GetMethod(methodName, flags, null, args.ToArray(), null);
        }

        internal static MethodInfo LookupMethod(Type t
            , string methodName
            , BindingFlags flags
            , IList<Type> args)
        {
            return t.GetMethod(methodName, flags, null, args.ToArray(),null);
        }

        internal static bool PropertyExists(Type t, string propertyName, BindingFlags flags)
        {
            PropertyInfo pi = t.GetProperty(propertyName, flags);
            return pi != null;
        }
    }
}
