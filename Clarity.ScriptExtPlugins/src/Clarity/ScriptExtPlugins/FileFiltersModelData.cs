/*
 * Applies the task's input filter to file lists. Each filter entry becomes a case-insensitive
 * regex over the whole file name, and a file is kept when any of them matches. Both public
 * overloads share filterBy and differ only in where the name comes from: a path, or a
 * FileAccessorModelData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Clarity.FileAccessor;

namespace Clarity.ScriptExtPlugins
{
    /// <summary>
    /// The "Input File(s)" filter of a script task: a comma or semicolon separated list of extensions
    /// (*.dwg, .dwg or dwg) and file names (wildcards * and ? allowed), case-insensitive; empty keeps every file.
    /// </summary>
    internal class FileFiltersModelData
    {
        private readonly Action<string> _log;

        public FileFiltersModelData(Action<string> log)
        {
            _log = log;
        }

        public List<string> filterForExtensionsAndFiles(List<string> files, string filter)
        {
            return filterBy(files, Path.GetFileName, filter);
        }

        public List<FileAccessorModelData> filterForExtensionsAndFiles(List<FileAccessorModelData> files, string filter)
        {
            return filterBy(files, f => f.Name, filter);
        }

        private List<T> filterBy<T>(List<T> files, Func<T, string> nameOf, string filter)
        {
            var entries = (filter ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).Where(e => e.Length > 0).ToList();
            // An empty or separator-only filter returns the same list instance, not a copy.
            if (entries.Count == 0)
                return files;

            // An entry starting with *. or ., or one with no dot, is an extension, so dwg, .dwg
            // and *.dwg all become *.dwg. Other entries are name patterns, e.g. A?-*.dxf keeps
            // A1-plan.DXF but not AB1.dxf.
            var patterns = entries.Select(e => e.StartsWith("*.") || e.StartsWith(".") || !e.Contains(".") ? "*." + e.TrimStart('*', '.') : e)
                .Select(p => new Regex("^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase)).ToList();
            // A null name counts as empty and never matches, since every pattern needs a dot.
            var kept = files.Where(f => patterns.Any(p => p.IsMatch(nameOf(f) ?? ""))).ToList();
            _log?.Invoke($"Input filter '{filter}' kept {kept.Count} of {files.Count} file(s).");
            return kept;
        }
    }
}
