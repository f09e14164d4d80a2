using System;
using System.Collections.Generic;
using System.Linq;

namespace Clarity.FileSync
{
    /// <summary>
    /// The file selection of a sync task: file name wildcards, folders to leave out and an optional age limit.
    /// </summary>
    public class FileSyncFilterSchema
    {
        /// <summary>
        /// File: one wildcard per entry. UIString: entries as typed in the task form, several wildcards
        /// (or excluded folders) to an entry, separated by ';', ',' or line breaks.
        /// </summary>
        public enum FilterSchemaType
        {
            File,
            UIString
        }

        private static readonly char[] UISeparators = { ';', ',', '\r', '\n' };

        public IList<string> Wildcards { get; set; } = new List<string>();

        public IList<string> ExcludedFolders { get; set; } = new List<string>();

        /// <summary>When true only files modified in the last NumberOfDays days pass.</summary>
        public bool ModifiedInLastDays { get; set; }

        public double NumberOfDays { get; set; }

        public static FileSyncFilterSchema getFilterSchema(FilterSchemaType type, IList<string> wildcards, double numberOfDays, bool modifiedInLastDays, string excludedFolders = "")
        {
            Func<IEnumerable<string>, IList<string>> clean = values => (values ?? new string[0])
                .SelectMany(v => type == FilterSchemaType.UIString ? (v ?? "").Split(UISeparators) : new[] { v })
                .Select(v => v?.Trim())
                .Where(v => !String.IsNullOrEmpty(v))
                .ToList();

            return new FileSyncFilterSchema
            {
                Wildcards = clean(wildcards),
                ExcludedFolders = clean(new[] { excludedFolders }),
                NumberOfDays = numberOfDays,
                ModifiedInLastDays = modifiedInLastDays
            };
        }
    }
}
