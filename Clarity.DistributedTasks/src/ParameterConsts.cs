/*
 * Defines string constants used as parameter names and a prefix; because they are const, their
 * values are compiled into callers, so changing one requires rebuilding dependent assemblies.
 */
using System;

namespace Clarity.DistributedTasks
{
    public static class ParameterConsts
    {
        public const String CLARITY_PROJECT = "CLARITY.PROJECTEXTERNALID";
        public const String EXTERNAL_DS_PROJECT = "CLARITY.EXTERNALPROJECTID";
        public const String USE_WORKING_COPY_OBSOLETE = "USE WORKING COPY IN BIM360";
        public const String OPEN_LIVE_MODEL = "OPEN LIVE MODEL";
        public const String CLARITY_PROJECT_PREFIX = "CLARITYPROJECT:";
    }
}
