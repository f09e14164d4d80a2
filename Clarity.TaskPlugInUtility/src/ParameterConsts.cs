/*
 * Defines shared string constants: parameter keys, one key marked obsolete, and a prefix, for use
 * across the task plug-in utility.
 */
namespace Clarity.TaskPlugInUtility
{
    public static class ParameterConsts
    {
        public const string CLARITY_PROJECT = "CLARITY.PROJECTEXTERNALID";
        public const string EXTERNAL_DS_PROJECT = "CLARITY.EXTERNALPROJECTID";
        public const string USE_WORKING_COPY_OBSOLETE = "USE WORKING COPY IN BIM360";
        public const string OPEN_LIVE_MODEL = "OPEN LIVE MODEL";
        public const string CLARITY_PROJECT_PREFIX = "CLARITYPROJECT:";
    }
}
