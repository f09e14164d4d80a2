/*
 * Classifies project paths and model metadata. The path checks lower-case the text and split it on
 * both kinds of slash. IsPlans looks only at the first segment and accepts any segment that
 * contains plans. The shared and consumed checks need a segment equal to the word, so a/shared/b
 * matches but a/sharedfiles does not.
 */
namespace Clarity.BIM360Utils.Validator
{
    using System.Linq;


    public static class ValidatePaths
    {
       public static bool IsPlans(string absTarget)
       {
           string[] absTargetSplit = absTarget.ToLower().Split(new char[] { '\\', '/' });
           if (absTargetSplit.Length == 0)
           {
               return false;
           }

           // A leading slash makes the first segment empty, so /Plans/x returns false while
           // Plans/x returns true.
           return absTargetSplit[0].Contains("plans");
       }

       public static bool IsShared(string absTarget)
       {
           string[] absTargetSplit = absTarget.ToLower().Split(new char[] { '\\', '/' });
           return absTargetSplit.Contains("shared");
       }

       public static bool IsConsumed(string absTarget)
       {
           string[] absTargetSplit = absTarget.ToLower().Split(new char[] { '\\', '/' });
           return absTargetSplit.Contains("consumed");
       }

       public static bool IsSharedConsumed(string absTarget)
       {
           string[] absTargetSplit = absTarget.ToLower().Split(new char[] { '\\', '/' });
           return absTargetSplit.Contains("shared")
               || absTargetSplit.Contains("consumed");
       }

        /// <summary>
        /// Compares the type case-insensitively to the r360 type string; a null type throws.
        /// </summary>
        public static bool IsCloudWorkshared(string modelType)
       {
           return (modelType.ToLower() == "application/vnd.autodesk.r360");
       }

       /// <summary>
       /// Null or empty returns false. Otherwise the result is true only for the r360 type string,
       /// compared case-insensitively.
       /// </summary>
       public static bool IsBIM360ModelType(string modelType)
       {
           if (string.IsNullOrEmpty(modelType))
           {
               return false;
           }
           return string.IsNullOrEmpty(modelType)
               || modelType.ToLower() == "application/vnd.autodesk.r360";
       }

       /// <summary>
       /// True when both strings parse as GUIDs in any format Guid.TryParse accepts; their values
       /// are not compared with each other.
       /// </summary>
       public static bool IsCloudWorkshared(string modelGuid, string projectGuid)
       {
            if (string.IsNullOrEmpty(modelGuid) || string.IsNullOrEmpty(projectGuid))
            {
                return false;
            }

            System.Guid modelGuidResult;
            if (System.Guid.TryParse(modelGuid, out modelGuidResult))
            {
                System.Guid projectGuidResult;
                if (System.Guid.TryParse(projectGuid, out projectGuidResult))
                {
                    return true;
                }
            }

            return false;
       }
    }
}
