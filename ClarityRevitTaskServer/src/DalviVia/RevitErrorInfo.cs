/*
 * Matches Revit failure definition ids against a caller's list of strings and builds readable
 * names for them. Two lookups are filled by reflection over the static nested classes of
 * BuiltInFailures. They map each failure id to its property name and to the name of its enclosing
 * class, and are built lazily on the first call to either method. An id matches if the list holds
 * its GUID text, its property name or its class name.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DalviVia
{
    static class RevitErrorInfo
    {
        /// <summary>
        /// Keyed by failure id; if two properties share an id, the first one found keeps its name.
        /// </summary>
        static Dictionary<FailureDefinitionId, string> allBuiltInFailures = new Dictionary<FailureDefinitionId, string>();
        static Dictionary<FailureDefinitionId, string> allBuiltInTypes = new Dictionary<FailureDefinitionId, string>();

        internal static bool Matches(FailureDefinitionId fid, IList<String> matchingTest)
        {
            // The GUID text is tested first, so a list of GUIDs still matches even when the
            // reflection lookup cannot be built.
            if (matchingTest.Contains(fid.Guid.ToString()))
                return true;

            // An empty map starts the build; if the build finds nothing or fails early, it is
            // tried again on every later call.
            if (allBuiltInFailures.Count == 0)
            {
                buildDictionary();
            }

            if (allBuiltInFailures.ContainsKey(fid))
            {
                string failureName = allBuiltInFailures[fid];
                if (matchingTest.Contains(failureName)){
                    return true;
                }
            }
            
            if (allBuiltInTypes.ContainsKey(fid))
            {
                string failureTypeName = allBuiltInTypes[fid];
                if (matchingTest.Contains(failureTypeName))
                {
                    return true;
                }
            }
            
            
            return false;
        }

        internal static String GetName(FailureDefinitionId fid)
        {
            // The result always starts with the GUID: an id known from class X, property Y reads
            // "<guid> Type: X Name: Y", and an unknown id gives the GUID alone.
            string res = fid.Guid.ToString();
            if (allBuiltInFailures.Count == 0)
            {
                buildDictionary();
            }

            if (allBuiltInTypes.ContainsKey(fid))
            {
                res = res + " Type: " + allBuiltInTypes[fid];
            }
            if (allBuiltInFailures.ContainsKey(fid))
            {
                res = res + " Name: " + allBuiltInFailures[fid];
            }
            return res;
        }

        private static void buildDictionary()
        {
            try
            {
                foreach(Type innerType in typeof(BuiltInFailures).GetNestedTypes(BindingFlags.Static | BindingFlags.Public))
                {

                    // C# static classes appear to reflection as abstract, so this keeps only the
                    // static nested classes and skips all others.
                    if (!innerType.IsAbstract)
                        continue;

                    foreach(PropertyInfo p in innerType.GetProperties(BindingFlags.Static | BindingFlags.Public))
                    {
                        if (p.PropertyType == typeof(FailureDefinitionId))
                        {
                            FailureDefinitionId f = p.GetValue(null, null) as FailureDefinitionId;
                            if (!allBuiltInFailures.ContainsKey(f))
                            {
                                allBuiltInFailures.Add(f, p.Name);
                            }

                            if (!allBuiltInTypes.ContainsKey(f))
                            {
                                allBuiltInTypes.Add(f, innerType.Name);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only written to the Revit journal; the maps keep whatever was added
                // before the failure.
                ExternalApp.GetSingleton().GetApplication().ControlledApplication.WriteJournalComment("Error retrieving built in failure Enums: " + e?.ToString(), true);
            }
        }
    }
}
