using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using System.IO;

namespace Clarity.FileAccessor
{
    public class AttributeXMLMapper
    {
        /// <summary>
        /// This method will take a given XML string data buffer and a configured AttributeMappingConfig class
        /// and will attempt to pull out the Metadata (ie. ProjectInfo) using the attribute mappings defined.
        /// Extended with sourceFilePath parameter for dynamic metadata processing.
        /// </summary>
        /// <param name="xmlData">XML data, likely from a file on disk</param>
        /// <param name="config">Configuration for metadata mapping</param>
        /// <param name="sourceFilePath">Optional source file path for dynamic template processing</param>
        /// <returns>Dictionary of found metadata - if none are found, this will be an empty Dictionary.</returns>
        public static Dictionary<string, string> GetEnvironmentDataFromXMLString(string xmlData, AttributeMappingConfig config, string sourceFilePath = null)
        {
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.LoadXml(xmlData);
            return GetEnvironmentDataFromXML(xml, config, sourceFilePath);
        }

        /// <summary>
        /// This method will take a path to a XML file on disk and a configured AttributeMappingConfig 
        /// class and will attempt to pull out the Metadata (ie. ProjectInfo) using the attribute mappings defined.
        /// Extended with sourceFilePath parameter for dynamic metadata processing.
        /// </summary>
        /// <param name="xmlPath">Path to an XML file on disk</param>
        /// <param name="config">Configuration for metadata mapping</param>
        /// <param name="sourceFilePath">Optional source file path for dynamic template processing</param>
        /// <returns>Dictionary of found metadata - if none are found, this will be an empty Dictionary.</returns>
        public static Dictionary<string, string> GetEnvironmentDataFromXMLFile(string xmlPath, AttributeMappingConfig config, string sourceFilePath = null)
        {
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(xmlPath);
            return GetEnvironmentDataFromXML(xml, config, sourceFilePath);
        }

        /// <summary>
        /// This method will take a given XmlDocument class and a configured AttributeMappingConfig  
        /// class and will attempt to pull out the Metadata (ie. ProjectInfo) using the attribute mappings defined.
        /// Extended with sourceFilePath parameter for dynamic metadata processing.
        /// </summary>
        /// <param name="xml">The XmlDocument</param>
        /// <param name="config">Configuration for metadata mapping</param>
        /// <param name="sourceFilePath">Optional source file path for dynamic template processing</param>
        /// <param name="logF">An optional logging function which will be passed String data as the process progresses</param>
        /// <returns>Dictionary of found metadata - if none are found, this will be an empty Dictionary.</returns>
        public static Dictionary<string, string> GetEnvironmentDataFromXML(XmlDocument xml, AttributeMappingConfig config, string sourceFilePath = null, Action<string>? logF = null)
        {
            Dictionary<string, string> results = new Dictionary<string, string>();
            var count = 0;

            var allViewNodes = xml.SelectNodes("/Document/Views/View");

            bool isSingleSheet = allViewNodes.Count == 1;

            var hasBIM360Info = xml.SelectSingleNode("/Document/BIM360Info") != null;
            var hasAconexInfo = xml.SelectSingleNode("/RegisterDocument | /RegisterSearchSearchResultsDocument") != null;

            MapBehaviour selectedMapping = config.SingleSheetOption;

            if (!isSingleSheet)
            {
                selectedMapping = config.MultiSheetOption;
            }

            // First do ProjectInfo
            if (selectedMapping.MapOption == MapBehaviour.MapOptionEnum.ProjectInfo ||
                selectedMapping.MapOption == MapBehaviour.MapOptionEnum.All)
            {
                foreach (XmlNode node in xml.SelectNodes("/Document/ProjectInfo/Parameter"))
                {
                    string name = node.Attributes["Name"].Value;
                    string val = node.Attributes["Value"].Value;
                    var map = config.AttributeMap.FirstOrDefault(m => (m.From.ToUpper() == name.ToUpper()) &&
                                                                      m.ConditionMet(xml));
                    if (map is not null)
                    {
                        name = map.To;
                        if (map.HasOperations) val = map.TransformWithOperations(val);
                    }
                    results[name] = val;
                    count += 1;
                }
                if (selectedMapping.MapOption != MapBehaviour.MapOptionEnum.All)
                {
                    // Look for direct view mappings
                    foreach (var vmap in config.AttributeMap.Where(a => a.Source.ToUpper() == "VIEW"))
                    {
                        var prop = xml.SelectSingleNode("/Document/Views/View[1]/Parameter[@Name='" + vmap.From + "']");
                        if (prop is not null)
                        {
                            string vals = prop.Attributes["Value"].Value;
                            if (vmap.HasOperations) vals = vmap.TransformWithOperations(vals);
                            results[vmap.To] = vals;
                            count += 1;
                        }
                        else
                        {
                            if (logF is not null) logF($"Attribute Mapping: View parameter not found: {vmap.From}");
                        }
                    }
                }
            }

            // Then do Views
            if (selectedMapping.MapOption == MapBehaviour.MapOptionEnum.Views ||
                selectedMapping.MapOption == MapBehaviour.MapOptionEnum.All)
            {
                foreach (XmlNode node in xml.SelectNodes("/Document/Views/View[1]/Parameter"))
                {
                    string name = node.Attributes["Name"].Value;
                    string val = node.Attributes["Value"].Value;
                    var map = config.AttributeMap.FirstOrDefault(m => (m.From.ToUpper() == name.ToUpper()) &&
                                                                      m.ConditionMet(xml));
                    if (map is not null)
                    {
                        name = map.To;
                        if (map.HasOperations) val = map.TransformWithOperations(val);
                    }
                    results[name] = val;
                    count += 1;
                }
                if (selectedMapping.MapOption != MapBehaviour.MapOptionEnum.All)
                {
                    // Look for direct project info mappings
                    foreach (var vmap in config.AttributeMap.Where(a => a.Source.ToUpper() == "PROJECTINFO"))
                    {
                        var prop = xml.SelectSingleNode("/Document/ProjectInfo/Parameter[@Name='" + vmap.From + "']");
                        if (prop is not null)
                        {
                            string vals = prop.Attributes["Value"].Value;
                            if (vmap.HasOperations) vals = vmap.TransformWithOperations(vals);
                            results[vmap.To] = vals;
                            count += 1;
                        }
                        else
                        {
                            if (logF is not null) logF($"Attribute Mapping: View/Sheet parameter not found: {vmap.From}");
                        }
                    }
                }

            }

            // Then ProjectWise, which is its own format
            foreach (var map in config.AttributeMap.Where(a => a.Source.ToUpper().StartsWith("PROJECTWISE")))
            {
                if (map.ConditionMet(xml))
                {
                    XmlNode node = null;
                    switch (map.Source.ToUpper())
                    {
                        case "PROJECTWISEDOCUMENT":
                            node = xml.SelectSingleNode("/Root/Document_Properties/DocProp[@Name='" + map.From + "']");
                            break;
                        case "PROJECTWISEFOLDER":
                            node = xml.SelectSingleNode("/Root/Folder_Properties/FolderProp[@Name='" + map.From + "']");
                            break;
                        case "PROJECTWISEPROJECT":
                            node = xml.SelectSingleNode("/Root/Project_Properties/ProjProp[@Name='" + map.From + "']");
                            break;
                        case "PROJECTWISEENVIRONMENT":
                            node = xml.SelectSingleNode("/Root/Environment_Properties/EnvProp[@Name='" + map.From + "']");
                            break;
                        case "PROJECTWISETRANSACTION":
                            {
                                var tInfo = xml.SelectSingleNode("/Root/Transaction_Info");
                                if (tInfo is not null)
                                {
                                    if (tInfo.Attributes[map.From] is not null)
                                    {
                                        //grab from attribute
                                        var tempNode = xml.CreateElement("TempTransaction");
                                        tempNode.Attributes.Append(xml.CreateAttribute("Value"));
                                        tempNode.Attributes["Value"].Value = tInfo.Attributes[map.From].Value;
                                        node = tempNode;
                                    }
                                    else
                                    {
                                        if (logF is not null) logF($"Attribute Mapping: ProjectWise Transaction Attribute Not Found: {map.From}");
                                        node = null;
                                    }
                                }
                                else
                                {
                                    if (logF is not null) logF($"Attribute Mapping: ProjectWise Transaction Entry Not Found at all");
                                }
                                break;
                            }
                        default:
                            if (logF is not null) logF($"Attribute Mapping: Unexpected Source: {map.Source}");
                            break;
                    }
                    if (node is not null)
                    {
                        string val = node.Attributes["Value"].Value;

                        if (map.HasOperations) val = map.TransformWithOperations(val);

                        results[map.To] = val;
                        count += 1;
                    }
                    else
                    {
                        if (logF is not null) logF($"Attribute Mapping: ProjectWise Property Not found: {map.From}");
                    }
                }

            }

            // Then BIM 360 if it exists
            if (hasBIM360Info)
            {
                foreach (XmlNode node in xml.SelectNodes("/Document/BIM360Info/Parameter"))
                {
                    string name = node.Attributes["Name"].Value;
                    string val = node.Attributes["Value"].Value;
                    var map = config.AttributeMap.FirstOrDefault(a => (a.Source.ToUpper() == "BIM360") &&
                                                                      (a.From.ToUpper() == name.ToUpper()) &&
                                                                      a.ConditionMet(xml) &&
                                                                      !a.IsDynamic);
                    if (map is not null)
                    {
                        name = map.To;
                        if (map.HasOperations) val = map.TransformWithOperations(val);
                        count += 1;
                    }
                    results[name] = val;
                }
            }

            // Now Office365Info if it exists
            foreach (XmlNode node in xml.SelectNodes("/Document/Office365Info/Parameter"))
            {
                string name = node.Attributes["Name"].Value;
                string val = node.Attributes["Value"].Value;
                var map = config.AttributeMap.FirstOrDefault(a => (a.Source.ToUpper() == "OFFICE365") &&
                                                                  (a.From.ToUpper() == name.ToUpper()) &&
                                                                  a.ConditionMet(xml) &&
                                                                  !a.IsDynamic);
                if (map is not null)
                {
                    name = map.To;
                    if (map.HasOperations) val = map.TransformWithOperations(val);
                    count += 1;
                }
                results[name] = val;
            }

            // now the Aconex RegisterDocument / RegisterSearchSearchResultsDocument if it exists
            if (hasAconexInfo)
            {
                foreach (XmlNode search in xml.SelectNodes("/RegisterSearchSearchResultsDocument"))
                {
                    if (search.HasChildNodes)
                    {
                        foreach (XmlNode node in search.ChildNodes)
                        {
                            string name = node.Name;
                            string val = node.InnerText;

                            var map = config.AttributeMap.FirstOrDefault(a => (a.Source.ToUpper() == "ACONEX") &&
                                                                              (a.From.ToUpper() == name.ToUpper()) &&
                                                                              a.ConditionMet(xml) &&
                                                                              !a.IsDynamic);
                            if (map is not null)
                            {
                                name = map.To;
                                if (map.HasOperations) val = map.TransformWithOperations(val);
                                count += 1;
                            }
                            results[name] = val;
                        }
                    }
                }
                {
                    var regdoc = xml.SelectSingleNode("/RegisterDocument");
                    if (regdoc is not null)
                    {
                        foreach (XmlNode search in regdoc)
                        {
                            if (search.HasChildNodes)
                            {
                                foreach (XmlNode node in search.ChildNodes)
                                {
                                    string name = node.Name;
                                    string val = node.InnerText;

                                    var map = config.AttributeMap.FirstOrDefault(a => (a.Source.ToUpper() == "ACONEX") &&
                                                                                    (a.From.ToUpper() == name.ToUpper()) &&
                                                                                    a.ConditionMet(xml));
                                    if (map is not null)
                                    {
                                        name = map.To;
                                        if (map.HasOperations) val = map.TransformWithOperations(val);
                                        count += 1;
                                    }
                                    results[name] = val;
                                }
                            }
                        }
                    }
                }
            }

            // Now do static mapping
            foreach (var map in config.AttributeMap.Where(a => a.Source.ToUpper() == "STATIC"))
            {
                if (map.ConditionMet(xml))
                {
                    if (map.StaticValue is null)
                    {
                        if (logF is not null) logF("There is a static value setting in the Metadata XML Map which is null/empty for 'StaticValue'?");
                    }
                    else
                    {
                        results[map.To] = map.StaticValue;
                    }
                }
            }

            // Now do dynamic mapping if source file path is provided
            foreach (var map in config.AttributeMap.Where(a => a.IsDynamic))
            {
                if (map.ConditionMet(xml))
                {
                    if (string.IsNullOrEmpty(map.DynamicTemplate))
                    {
                        if (logF is not null) logF($"Dynamic mapping for '{map.To}' has no template specified");
                        continue;
                    }

                    if (string.IsNullOrEmpty(sourceFilePath))
                    {
                        if (logF is not null) logF($"Dynamic mapping requires sourceFilePath to be provided");
                        continue;
                    }

                    try
                    {
                        string parsedValue = ParseDynamicTemplate(map.DynamicTemplate, sourceFilePath, results, logF);
                        
                        if (map.HasOperations)
                        {
                            parsedValue = map.TransformWithOperations(parsedValue);
                        }

                        results[map.To] = parsedValue;
                        count += 1;

                        if (logF is not null)
                        {
                            logF($"Dynamic mapping: Set '{map.To}' = '{parsedValue}' from template '{map.DynamicTemplate}'");
                        }
                    }
                    catch (Exception ex)
                    {
                        if (logF is not null)
                        {
                            logF($"Error processing dynamic template for '{map.To}': {ex.Message}");
                        }
                    }
                }
            }

            if (logF is not null) 
                logF($"Attribute Mapping: Found {count} specific matched attributes to map, and {results.Count} total.");

            return results;
        }

        /// <summary>
        /// Used to parse a given template from within the metadata XML itself using some small token language.
        /// </summary>
        /// <param name="template"></param>
        /// <param name="xmlMetadataFile"></param>
        /// <param name="logF"></param>
        /// <returns></returns>
        public string ParseFromMetadata(string template, string xmlMetadataFile, Action<string>? logF = null)
        {
            // Load the metadata XML
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(xmlMetadataFile);

            // So... look for the special tokens, and do the needful
            string parsedTemplate = template;
            MatchCollection matches = _MetadataParseMatch.Matches(template);
            if (matches.Count == 0 && logF is not null)
                logF($"Requested to look for metadata matches to parse: {template} but the template was not in the proper format?");

            foreach (Match match in matches)
            {
                string property = match.Groups[1].Value;
                if (property.Contains("."))
                {
                    // This is complex mode
                    var value = lookupComplex(xml, property, logF);
                    if (value is not null)
                    {
                        parsedTemplate = parsedTemplate.Replace(match.Groups[0].Value, value);
                    }
                }
                else
                {
                    // Try and find in any attribute called "Name"
                    var node = xml.SelectSingleNode($"//*[@Name='{property}']");
                    if (node is not null)
                    {
                        //See if it has an "Value" attribute
                        var value = node.Attributes["Value"];
                        if (value is null)
                        {
                            if (logF is not null) logF($"The metadata did not have a 'Value' attribute to parse?");
                        }
                        else
                        {
                            parsedTemplate = parsedTemplate.Replace(match.Groups[0].Value, value.Value);
                        }
                    }
                    else
                    {
                        if (logF is not null) logF($"Requested to look for metadata matches for {property} but that name was not found in the metadata");
                    }
                }
            }
            return parsedTemplate;
        }

        private string? lookupComplex(XmlDocument xml, string property, Action<string>? logF = null)
        {
            // This is complex lookup for a more complete metadata fetch (cannot have a "/" in it, that is 'simple' format)
            if (property.Contains("/"))
            {
                throw new FormatException("The metadata property request cannot have a '/' in it?");
            }
            var tokens = property.Split('.');
            XmlNode parent = null;
            for(var i = 0; i < tokens.Length-1; i++)
            {
                if (parent is null)
                {
                    parent = xml.SelectSingleNode("/" + tokens[i]);
                }
                else
                {
                    parent = parent.SelectSingleNode("./" + tokens[i]);
                }
                if (parent is null)
                {
                    if (logF is not null) logF($"Attempted to find complex metadata lookup for parsing, but could not find requested token: {tokens[i]} in XML");
                    return null;
                }
            }
            // Now try and grab the last item in the token list
            string lastToken = tokens.Last();
            XmlNode finalNode = parent.SelectSingleNode($"./*[@Name='{lastToken}']");
            if (finalNode is null)
            {
                if (logF is not null) logF($"Attempted to lookup complex metadata {property}, and found all EXCEPT the last piece: {lastToken}");
                return null;
            }
            // OK found it, now grab the Value attribute
            var valueAttr = finalNode.Attributes["Value"];
            if (valueAttr is null)
            {
                if (logF is not null) logF($"The metadata xml did not contain a 'Value' attribute?");
                return null;
            }
            else
            {
                return valueAttr.Value;
            }

        }

        private static Regex _MetadataParseMatch = new Regex(@"\[Metadata:([^\]]+)\]", RegexOptions.IgnoreCase);
        
        /// <summary>
        /// Enhanced regex to match dynamic template placeholders including both file defaults and metadata references
        /// </summary>
        private static Regex _DynamicPlaceholderMatch = new Regex(@"\[(?:(filenameNoExt|fileName|ext|date|datetime|year|month|day)|Metadata:([^]]+))\]", RegexOptions.IgnoreCase);

        /// <summary>
        /// Parse dynamic template with file defaults and extracted metadata
        /// </summary>
        /// <param name="template">Template string with placeholders</param>
        /// <param name="sourceFilePath">Source file path for file defaults</param>
        /// <param name="extractedMetadata">Dictionary of extracted metadata for Metadata: references</param>
        /// <param name="logF">Optional logging function</param>
        /// <returns>Parsed template string</returns>
        private static string ParseDynamicTemplate(string template, string sourceFilePath, Dictionary<string, string> extractedMetadata, Action<string>? logF)
        {
            if (string.IsNullOrEmpty(template))
                return template;

            logF?.Invoke($"Parsing dynamic template: {template}");

            // Get file defaults
            var fileDefaults = GetFileDefaults(sourceFilePath);

            var parsedTemplate = _DynamicPlaceholderMatch.Replace(template, match =>
            {
                // Check if it's a file default
                var fileDefaultKey = match.Groups[1].Value;
                if (!string.IsNullOrEmpty(fileDefaultKey))
                {
                    if (fileDefaults.TryGetValue(fileDefaultKey.ToLower(), out var defaultValue))
                    {
                        logF?.Invoke($"Replaced [{fileDefaultKey}] with '{defaultValue}'");
                        return defaultValue;
                    }
                    else
                    {
                        logF?.Invoke($"Unknown file default placeholder: [{fileDefaultKey}]");
                        return match.Value; // Return unchanged if not found
                    }
                }

                // Check if it's a metadata reference
                var metadataProperty = match.Groups[2].Value;
                if (!string.IsNullOrEmpty(metadataProperty))
                {
                    // Check if the metadata property exists in extracted metadata
                    var key = extractedMetadata.Keys.FirstOrDefault(k => 
                        string.Equals(k, metadataProperty, StringComparison.OrdinalIgnoreCase));

                    if (!string.IsNullOrEmpty(key))
                    {
                        var value = extractedMetadata[key];
                        logF?.Invoke($"Replaced [Metadata:{metadataProperty}] with '{value}' from extracted metadata");
                        return value;
                    }
                    else
                    {
                        logF?.Invoke($"Metadata property not found in extracted data: {metadataProperty}");
                        return match.Value; // Return unchanged if not found
                    }
                }

                return match.Value;
            });

            logF?.Invoke($"Template parsing result: {parsedTemplate}");
            return parsedTemplate;
        }

        /// <summary>
        /// Get file default replacement values based on source file path
        /// </summary>
        /// <param name="filePath">Full path to the source file</param>
        /// <returns>Dictionary of default replacements</returns>
        private static Dictionary<string, string> GetFileDefaults(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return new Dictionary<string, string>();

            var fileName = Path.GetFileName(filePath);
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            var extension = Path.GetExtension(filePath);

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["filename"] = fileName,
                ["filenamenoext"] = fileNameWithoutExt,
                ["ext"] = extension.TrimStart('.'), // Remove leading dot
                ["date"] = DateTime.Now.ToString("yyyy-MM-dd"),
                ["datetime"] = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"),
                ["year"] = DateTime.Now.Year.ToString(),
                ["month"] = DateTime.Now.Month.ToString("00"),
                ["day"] = DateTime.Now.Day.ToString("00")
            };
        }
    }
}
