using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Clarity.FileAccessor
{
    /// <summary>
    /// Which parameters of a metadata XML are mapped: the project information, the (first) view/sheet, or both.
    /// </summary>
    public class MapBehaviour
    {
        public enum MapOptionEnum
        {
            ProjectInfo,
            Views,
            All
        }

        public MapBehaviour(MapOptionEnum mapOption)
        {
            MapOption = mapOption;
        }

        public MapOptionEnum MapOption { get; private set; }
    }

    /// <summary>
    /// The metadata mapping of a project, read from XML such as:
    /// <code>
    /// &lt;AttributeMapping&gt;
    ///   &lt;SingleSheet MapOption="All" /&gt;
    ///   &lt;MultiSheet MapOption="ProjectInfo" /&gt;
    ///   &lt;Map Source="ProjectInfo" From="Project Number" To="DocNumber" Project="Tower" Condition="XPath"&gt;
    ///     &lt;Operation Type="Replace" Find="regex" ReplaceWith="text" /&gt;
    ///   &lt;/Map&gt;
    ///   &lt;Map Source="Static" To="Status" StaticValue="S0" /&gt;
    ///   &lt;Map Source="Dynamic" To="Title" DynamicTemplate="[filenameNoExt] [Metadata:Sheet Name]" /&gt;
    /// &lt;/AttributeMapping&gt;
    /// </code>
    /// A map with a Project attribute applies to that project only.
    /// </summary>
    public class AttributeMappingConfig
    {
        public MapBehaviour SingleSheetOption { get; private set; } = new MapBehaviour(MapBehaviour.MapOptionEnum.All);

        public MapBehaviour MultiSheetOption { get; private set; } = new MapBehaviour(MapBehaviour.MapOptionEnum.ProjectInfo);

        public List<AttributeMapping> AttributeMap { get; } = new List<AttributeMapping>();

        /// <summary>
        /// Reads the mapping from a file; null when there is no such file.
        /// </summary>
        public static AttributeMappingConfig Read(string mappingFile, string projectName)
        {
            if (string.IsNullOrEmpty(mappingFile) || !File.Exists(mappingFile))
            {
                return null;
            }
            return Parse(File.ReadAllText(mappingFile), projectName);
        }

        public static AttributeMappingConfig Parse(string xmlData, string projectName)
        {
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.LoadXml(xmlData);

            var config = new AttributeMappingConfig();
            config.SingleSheetOption = readBehaviour(xml, "SingleSheet", config.SingleSheetOption);
            config.MultiSheetOption = readBehaviour(xml, "MultiSheet", config.MultiSheetOption);

            foreach (XmlElement map in xml.SelectNodes("/*/Map"))
            {
                string project = map.GetAttribute("Project");
                if (project.Length > 0 && !string.Equals(project, projectName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                config.AttributeMap.Add(new AttributeMapping(map));
            }
            return config;
        }

        private static MapBehaviour readBehaviour(XmlDocument xml, string name, MapBehaviour defaultBehaviour)
        {
            var option = (xml.SelectSingleNode($"/*/{name}") as XmlElement)?.GetAttribute("MapOption");
            if (string.IsNullOrEmpty(option))
            {
                return defaultBehaviour;
            }
            return new MapBehaviour((MapBehaviour.MapOptionEnum)Enum.Parse(typeof(MapBehaviour.MapOptionEnum), option, true));
        }
    }
}
