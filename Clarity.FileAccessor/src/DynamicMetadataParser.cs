using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Clarity.FileAccessor
{
    /// <summary>
    /// Enhanced parser for dynamic metadata templates that supports both file defaults
    /// and metadata traversal references using square bracket syntax.
    /// </summary>
    public class DynamicMetadataParser
    {
        private readonly Dictionary<string, string> _fileDefaults;
        private readonly Dictionary<string, string> _sourceMetadata;
        private readonly Action<string>? _logFunction;
        private readonly string _filePath;

        /// <summary>
        /// Initialize parser with file path
        /// </summary>
        /// <param name="filePath">Full path to the source file (used for file defaults)</param>
        /// <param name="logFunction">Optional logging function</param>
        public DynamicMetadataParser(string filePath, Action<string>? logFunction = null)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("File path cannot be null or empty", nameof(filePath));

            _logFunction = logFunction;
            _filePath = filePath;
            _fileDefaults = BuildFileDefaults(filePath);
            _sourceMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Initialize parser with file path and source metadata
        /// </summary>
        /// <param name="filePath">Full path to the source file</param>
        /// <param name="sourceMetadata">Existing metadata from sidecar files</param>
        /// <param name="logFunction">Optional logging function</param>
        public DynamicMetadataParser(string filePath, Dictionary<string, string>? sourceMetadata, Action<string>? logFunction = null) 
            : this(filePath, logFunction)
        {
            SetSourceMetadata(sourceMetadata);
        }

        /// <summary>
        /// Set the source metadata from sidecar files
        /// </summary>
        /// <param name="sourceMetadata">Metadata dictionary from existing sidecar files</param>
        public void SetSourceMetadata(Dictionary<string, string>? sourceMetadata)
        {
            _sourceMetadata.Clear();
            if (sourceMetadata != null)
            {
                foreach (var kvp in sourceMetadata)
                {
                    _sourceMetadata[kvp.Key] = kvp.Value;
                }
                
                _logFunction?.Invoke($"DynamicMetadataParser: Loaded {_sourceMetadata.Count} source metadata values");
            }
        }

        /// <summary>
        /// Get all available file defaults
        /// </summary>
        /// <returns>Dictionary of file default replacements</returns>
        public Dictionary<string, string> GetFileDefaults()
        {
            return new Dictionary<string, string>(_fileDefaults);
        }

        /// <summary>
        /// Get all available source metadata
        /// </summary>
        /// <returns>Dictionary of source metadata</returns>
        public Dictionary<string, string> GetSourceMetadata()
        {
            return new Dictionary<string, string>(_sourceMetadata);
        }

        /// <summary>
        /// Combined metadata sources for parsing (file defaults + source metadata)
        /// </summary>
        /// <returns>Combined dictionary with source metadata taking precedence</returns>
        public Dictionary<string, string> GetCombinedMetadata()
        {
            var combined = new Dictionary<string, string>(_fileDefaults, StringComparer.OrdinalIgnoreCase);
            
            // Source metadata takes precedence over file defaults
            foreach (var kvp in _sourceMetadata)
            {
                combined[kvp.Key] = kvp.Value;
            }

            return combined;
        }

        /// <summary>
        /// Parse a dynamic template with both file defaults and metadata references
        /// </summary>
        /// <param name="template">Template string with square bracket placeholders</param>
        /// <returns>Parsed template with resolved values</returns>
        public string ParseDynamicTemplate(string template)
        {
            if (string.IsNullOrEmpty(template))
                return template;

            _logFunction?.Invoke($"DynamicMetadataParser: Parsing template: {template}");

            // Get the combined placeholders dictionary (file defaults + source metadata)
            var combinedMetadata = GetCombinedMetadata();
            
            // Start with the original template
            var result = template;

            // First, replace file defaults directly ([filename], [date], etc.)
            result = ParseFileDefaults(result, _fileDefaults);

            // Then, handle [Metadata:xyz] references
            result = ParseMetadataReferences(result, _sourceMetadata);

            // Finally, handle any remaining direct metadata references ([propertyName])
            result = ParseDirectReferences(result, combinedMetadata);

            _logFunction?.Invoke($"DynamicMetadataParser: Template result: {result}");

            return result;
        }

        /// <summary>
        /// Parse a specific metadata property value
        /// </summary>
        /// <param name="key">Property name to look up</param>
        /// <returns>Property value or null if not found</returns>
        public string? GetMetadataValue(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;

            // Check source metadata first
            if (_sourceMetadata.TryGetValue(key, out var sourceValue))
                return sourceValue;

            // Then check file defaults
            if (_fileDefaults.TryGetValue(key, out var defaultValue))
                return defaultValue;

            return null;
        }

        /// <summary>
        /// Check if a metadata key exists
        /// </summary>
        /// <param name="key">Key to check</param>
        /// <returns>True if key exists in any metadata source</returns>
        public bool HasMetadataValue(string key)
        {
            return _sourceMetadata.ContainsKey(key) || _fileDefaults.ContainsKey(key);
        }

        #region Private Methods

        private Dictionary<string, string> BuildFileDefaults(string filePath)
        {
            var fileName = Path.GetFileName(filePath);
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            var extension = Path.GetExtension(filePath);

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["filename"] = fileName,
                ["filenamenoext"] = fileNameWithoutExt,
                ["filenameWithoutExtension"] = fileNameWithoutExt, // Alternative spelling
                ["ext"] = extension.TrimStart('.'),
                ["extension"] = extension.TrimStart('.'), // Alternative name
                ["date"] = DateTime.Now.ToString("yyyy-MM-dd"),
                ["datetime"] = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"),
                ["year"] = DateTime.Now.Year.ToString(),
                ["month"] = DateTime.Now.Month.ToString("00"),
                ["day"] = DateTime.Now.Day.ToString("00")
            };
        }

        private string ParseFileDefaults(string template, Dictionary<string, string> fileDefaults)
        {
            var result = template;
            
            foreach (var kvp in fileDefaults)
            {
                var placeholder = $"[{kvp.Key}]";
                if (result.Contains(placeholder))
                {
                    result = result.Replace(placeholder, kvp.Value);
                    _logFunction?.Invoke($"DynamicMetadataParser: Replaced {placeholder} with '{kvp.Value}'");
                }
            }
            
            return result;
        }

        private string ParseMetadataReferences(string template, Dictionary<string, string> sourceMetadata)
        {
            var result = template;
            
            // Replace [Metadata:xyz] patterns
            foreach (var kvp in sourceMetadata)
            {
                var placeholder = $"[Metadata:{kvp.Key}]";
                if (result.Contains(placeholder))
                {
                    result = result.Replace(placeholder, kvp.Value ?? "");
                    _logFunction?.Invoke($"DynamicMetadataParser: Replaced {placeholder} with '{kvp.Value}'");
                }
            }
            
            return result;
        }

        private string ParseDirectReferences(string template, Dictionary<string, string> combinedMetadata)
        {
            var result = template;
            
            // Replace remaining [propertyName] patterns
            var matches = Regex.Matches(result, @"\[([^\]]+)\]");
            foreach (Match match in matches)
            {
                var fullPlaceholder = match.Value; // [propertyName]
                var propertyName = match.Groups[1].Value; // propertyName
                
                // Skip if it contains Metadata: (already handled)
                if (propertyName.StartsWith("Metadata:", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (combinedMetadata.TryGetValue(propertyName, out var value))
                {
                    result = result.Replace(fullPlaceholder, value ?? "");
                    _logFunction?.Invoke($"DynamicMetadataParser: Replaced {fullPlaceholder} with '{value}'");
                }
                else
                {
                    _logFunction?.Invoke($"DynamicMetadataParser: No value found for placeholder: {fullPlaceholder}");
                }
            }
            
            return result;
        }

        #endregion

        #region Static Helper Methods

        /// <summary>
        /// Static helper method to parse a template with just file context (backward compatibility)
        /// </summary>
        /// <param name="template">Template to parse</param>
        /// <param name="filePath">Source file path</param>
        /// <param name="sourceMetadata">Optional source metadata</param>
        /// <param name="logFunction">Optional logging function</param>
        /// <returns>Parsed template</returns>
        public static string ParseTemplate(string template, string filePath, Dictionary<string, string>? sourceMetadata = null, Action<string>? logFunction = null)
        {
            var parser = new DynamicMetadataParser(filePath, sourceMetadata, logFunction);
            return parser.ParseDynamicTemplate(template);
        }

        #endregion
    }
}
