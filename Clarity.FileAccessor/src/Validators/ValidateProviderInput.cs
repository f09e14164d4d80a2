using System;

namespace Clarity.FileAccessor.Validators
{
    /// <summary>
    /// Checks of the ids that a sync provider is configured with, before it calls its service.
    /// </summary>
    public static class ValidateProviderInput
    {
        /// <summary>Throws when no id (or name) is given.</summary>
        public static void ValidateId(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("No id specified!");
        }

        /// <summary>Throws unless the id is a BIM 360 project id: a GUID, with or without the "b." prefix of the data-management API.</summary>
        public static void ValidateBIMProjectId(string projectId)
        {
            ValidateId(projectId);
            var guid = projectId.StartsWith("b.") ? projectId.Substring(2) : projectId;
            Guid parsed;
            if (!Guid.TryParse(guid, out parsed))
                throw new ArgumentException("Invalid BIM 360 project id: " + projectId + "!");
        }
    }
}
