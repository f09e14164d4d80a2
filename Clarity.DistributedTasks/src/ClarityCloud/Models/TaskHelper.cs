/*
 * Builds a cloud TaskConfiguration from parameter XML by mapping attributes onto string properties
 * through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Clarity.DistributedTasks.ClarityCloud.Models
{
    internal static class TaskHelper
    {
        /// <summary>
        /// Turns a plug-in's parameter XML (TaskParameters/TaskParameter elements with attributes
        /// and Item children) into the cloud's task configuration. Attribute names that match no
        /// TaskParameterDefinition property are added to propsNotFound.
        /// </summary>
        internal static TaskConfiguration TaskParametersAsJSON(string configuration, string hasUserSpecificResources, ref IList<string> propsNotFound)
        {
            var result = new TaskConfiguration();
            // Blank XML skips parsing, which leaves at most the internal parameter added below.
            if (!string.IsNullOrWhiteSpace(configuration))
            {
                // Only public instance string properties count, and they are matched
                // case-insensitively, so an attribute that names a non-string property is reported
                // as not found.
                var props = typeof(TaskParameterDefinition).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.PropertyType == typeof(string))
                    .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

                foreach (var element in XElement.Parse(configuration).Elements("TaskParameter"))
                {
                    var definition = new TaskParameterDefinition();
                    foreach (var attribute in element.Attributes())
                    {
                        // Each unmatched name is added once, compared case-sensitively;
                        // propsNotFound must not be null if any attribute goes unmatched.
                        if (props.TryGetValue(attribute.Name.LocalName, out var prop))
                            prop.SetValue(definition, attribute.Value);
                        else if (!propsNotFound.Contains(attribute.Name.LocalName))
                            propsNotFound.Add(attribute.Name.LocalName);
                    }
                    // An Item with no name attribute adds null, because a missing XAttribute casts
                    // to a null string.
                    foreach (var item in element.Elements("Item"))
                        definition.Items.Add((string)item.Attribute("name"));
                    result.TaskParameters.Add(definition);
                }
            }

            // A whitespace-only value still adds this parameter, and it always comes after the
            // parsed ones.
            if (!string.IsNullOrEmpty(hasUserSpecificResources))
                result.TaskParameters.Add(TaskParameterDefinition.InternalParameter("UserSpecificResources", hasUserSpecificResources));
            return result;
        }
    }
}
