/*
 * Builds an XML document that describes one downloaded file: a Document root with Title and
 * export-time attributes, holding a BIM360Info element of Name/Value Parameter elements. The fixed
 * fields come first, then the optional version and last-updated pair, then one parameter for each
 * custom attribute.
 */
using System;
using System.Xml;

namespace Clarity.BIM360Utils.Metadata
{
    public class BIM360DocsXml
    {
        /// <summary>
        /// meta must not be null; a null bimDocMetadata only omits the version and lastupdated
        /// parameters.
        /// </summary>
        public static XmlDocument GetBIM360MetadataXml(string folderPath, BIM360DocumentTaskMetadata meta,
                                                       BIM360MetadataOnDocument bimDocMetadata, string filename)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("Document"); //xml header/declaration is not an element
            doc.AppendChild(root);
            var att = doc.CreateAttribute("Title");
            att.Value = filename;
            root.Attributes.Append(att);
            att = doc.CreateAttribute("ExportTimeStamp");
            // Uses the default ToString, so the timestamp format follows the current culture.
            att.Value = DateTime.UtcNow.ToString();
            root.Attributes.Append(att);

            var param = doc.CreateElement("BIM360Info");
            root.AppendChild(param);
            createXmlParameter(doc, param, "name", meta.name);
            createXmlParameter(doc, param, "title", meta.title);
            createXmlParameter(doc, param, "number", meta.number);
            createXmlParameter(doc, param, "description", meta.description);
            createXmlParameter(doc, param, "nameWithoutExtension", meta.nameWithoutExtension);
            createXmlParameter(doc, param, "extension", meta.extension);
            createXmlParameter(doc, param, "revisionNumber", meta.revisionNumber);
            // A missing approval status writes an empty label and an empty value.
            createXmlParameter(doc, param, "approvalStatusLabel", meta.approvalStatus != null ? meta.approvalStatus.label : "");
            createXmlParameter(doc, param, "approvalStatusValue", meta.approvalStatus != null ? meta.approvalStatus.value : "");
            createXmlParameter(doc, param, "path", folderPath);
            if (bimDocMetadata != null)
            {
                createXmlParameter(doc, param, "version", bimDocMetadata.Version);
                createXmlParameter(doc, param, "lastupdated", bimDocMetadata.LastUpdated);
            }
            if (meta.customAttributes != null)
            {
                // Each attribute becomes a Parameter named after it, so duplicate or empty names
                // produce repeated or blank Name attributes.
                foreach(var custom in meta.customAttributes)
                {
                    createXmlParameter(doc, param, custom.name, custom.value);
                }
            }
            return doc;
        }
        static XmlElement createXmlParameter(XmlDocument doc, XmlNode parent, string name, object val)
        {
            var param = doc.CreateElement("Parameter");
            parent.AppendChild(param);
            var att = doc.CreateAttribute("Name");
            att.Value = name;
            param.Attributes.Append(att);
            att = doc.CreateAttribute("Value");
            // Non-string values go through ToString, so revision 3 becomes "3"; null becomes an
            // empty string.
            att.Value = val != null ? val.ToString() : "";
            param.Attributes.Append(att);
            return param;
        }

    }
}
