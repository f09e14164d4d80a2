/*
 * Helpers for hub and project ids. IsBIM360Id accepts only a lowercase b. prefix, and the Guid
 * getters strip it: b.1234 gives 1234, while a.1234 or B.1234 is returned unchanged. GetProjectUrn
 * builds a docs web address rather than a URN. It returns an empty string for a. ids in any case,
 * and leaves the project segment empty for an id with neither prefix.
 */
using System;
using System.Collections.Generic;

namespace Clarity.BIM360Utils.Validator
{
    public static class IdValidator
    {
        public static bool IsBIM360Id(string hubId)
        {
            return hubId.StartsWith("b.");
        }

        public static string GetAccountGuid(string hubId)
        {
            if (!IsBIM360Id(hubId))
            {
                return hubId;
            }
            return hubId.Remove(0, 2); 
        }

        public static string GetProjectGuid(string projId)
        {
            if (!IsBIM360Id(projId))
            {
                return projId;
            }
            return projId.Remove(0, 2);
        }

        public static string GetProjectUrn(string projId, string folderId)
        {
            string projectGuid = "";
            if (projId.ToLower().StartsWith("a."))
            {
                return "";
            }
            else if (projId.ToLower().StartsWith("b."))
            {
                projectGuid = projId.Substring(2, projId.Length - 2);
            }

            if (string.IsNullOrEmpty(folderId))
            {
                return "https://docs.b360.autodesk.com/projects/" + projectGuid;
            }

            return "https://docs.b360.autodesk.com/projects/" + projectGuid + "/folders/" + folderId;
        }
    }
}
