/*
 * Turns one JSON issue into BCF-style XML: one markup document for the topic and one visualization
 * document for each viewpoint. GetMarkup reads the issue's status, title, priority, dates and
 * author emails into a Markup/Topic tree. It then walks the Viewpoints array, adding a reference
 * element to the markup for each entry and storing the document built by getViewpointDoc in the
 * result's Viewpoints dictionary under the same file name. The two static namespace fields are
 * shared state: GetMarkup assigns them before it calls getViewpointDoc, which reads them.
 * BIMTrackIssueBCF only carries the id, the markup and the viewpoint documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Xml.Linq;
using Clarity.Integrations;

namespace Clarity.Integrations
{
    internal static class BIMTrackIssueBCFAdapter
    {
        /* class global members */
        static XNamespace _Xsi;
        /// <summary>
        /// Both namespaces are reassigned on every GetMarkup call, and getViewpointDoc reads them
        /// to declare the xsi and xsd prefixes on its own root, so it relies on GetMarkup having
        /// run first.
        /// </summary>
        static XNamespace _Xsd;

        /// <summary>
        /// Status, Priority, Author and LastModificationAuthor must be present objects, because
        /// indexing a missing token gives null and the following ["Name"] or ["Email"] lookup then
        /// throws NullReferenceException; missing Title or date values fail the same way on
        /// ToString.
        /// </summary>
        internal static BIMTrackIssueBCF GetMarkup (JToken inputJson)
        {
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", null));
            _Xsi = XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance");
            _Xsd = XNamespace.Get("http://www.w3.org/2001/XMLSchema");

            // One fresh guid serves as both the returned UniqueId and the Topic Guid attribute, so
            // converting the same issue twice yields two different ids.
            string guid = Guid.NewGuid().ToString();
            var topic = new BIMTrackIssueBCF(guid);
            topic.Markup = doc;

            // topic attributes
            string topicStatus = inputJson["Status"]["Name"].ToString();

            // topic elements
            string title         = inputJson["Title"].ToString();
            string priority      = inputJson["Priority"]["Name"].ToString();

            // date and ids
            string creationDate   = inputJson["CreationDate"].ToString();
            string author         = inputJson["Author"]["Email"].ToString();
            string modifiedDate   = inputJson["LastModificationDate"].ToString();
            string modifier       = inputJson["LastModificationAuthor"]["Email"].ToString();
            string dueDate        = inputJson["DueDate"].ToString();

            // Topic carries fixed values beside the copied ones: TopicType is always Issue, Index
            // is 0, and Header and Stage are left empty.
            var markupRoot = new XElement("Markup",
                                new XAttribute(XNamespace.Xmlns + "xsi", _Xsi),
                                new XAttribute(XNamespace.Xmlns + "xsd", _Xsd),
                                new XElement("Header"),
                                new XElement("Topic",
                                    new XAttribute("Guid", guid),
                                    new XAttribute("TopicStatus", topicStatus),
                                    new XAttribute("TopicType", "Issue"),
                                    new XElement("Title", title),
                                    new XElement("Priority", priority),
                                    new XElement("Index", "0"), // Marker default index
                                    new XElement("CreationDate", creationDate),
                                    new XElement("CreationAuthor", author),
                                    new XElement("ModifiedDate", modifiedDate),
                                    new XElement("ModifiedAuthor", modifier),
                                    new XElement("DueDate", dueDate),
                                    new XElement("Stage")                                  
                                )
                            );
            // topic.Markup already points at doc, so adding the root here still shows up through
            // topic.Markup.
            doc.Add(markupRoot);

            var points = inputJson["Viewpoints"] as JArray;
            if (points != null)
            {
                // idx is incremented before it is written, so the first viewpoint gets Index 1 and
                // the next gets 2.
                int idx = 0;
                foreach (var vp in points)
                {
                    idx++;
                    // for the sake of BIM 360 naming convention, the logic is a bit complicated.
                    // if a viewpoint has an image, we use the image name as a key, otherwise we use
                    // a guid. Both the Viewpoints and Images elements in the markup root need to use
                    // this key. Lastly the viewpoint reference attribute needs to start with either
                    // Screenshot or Snapshot
                    string vpKey = Guid.NewGuid().ToString();
                    // The key comes from the image file name without its extension when Image is
                    // an object with a Name. For example, a Name of shot01.png gives the key
                    // shot01, the reference files Viewpoint_shot01.bcfv and Snapshot_shot01.png,
                    // and the dictionary key Viewpoint_shot01.bcfv.
                    if (vp["Image"] is JObject && vp["Image"]["Name"] != null)
                        vpKey = Path.GetFileNameWithoutExtension(vp["Image"]["Name"].ToString());

                    var vpElem = new XElement("Viewpoints",
                                    new XAttribute("Guid", vpKey),
                                    new XElement("Viewpoint", "Viewpoint_" + vpKey + ".bcfv"),
                                    new XElement("Snapshot", "Snapshot_" + vpKey + ".png"),
                                    new XElement("Index", idx));
                    markupRoot.Add(vpElem);

                    // add the viewpoint document to the Bcf dictionary
                    var vpDoc = getViewpointDoc(vp);
                    // The dictionary key must equal the Viewpoint element text written above so
                    // the markup reference can find its document; two viewpoints whose images
                    // share a base name make Dictionary.Add throw ArgumentException.
                    topic.Viewpoints.Add("Viewpoint_" + vpKey + ".bcfv", vpDoc);
                }

            }

            return topic;
        }

        /// <summary>
        /// Builds one VisualizationInfo document. It prefers PerspectiveCamera and falls back to
        /// OrthogonalCamera when the perspective token is missing or has no values; when neither
        /// camera has values, no camera element is written at all.
        /// </summary>
        static XDocument getViewpointDoc(JToken obj)
        {
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", null));

            string cameraType = "PerspectiveCamera";
            JToken camera = obj["PerspectiveCamera"];
            if (camera == null || !camera.HasValues)
            {
                camera = obj["OrthogonalCamera"];
                cameraType = "OrthogonalCamera";
            }

            // visualization info
            var vizRoot = new XElement("VisualizationInfo",
                                new XAttribute(XNamespace.Xmlns + "xsi", _Xsi),
                                new XAttribute(XNamespace.Xmlns + "xsd", _Xsd),
                                new XElement("Components",
                                    new XElement("ViewSetupHints",
                                        new XAttribute("OpeningsVisible", "false"),
                                        new XAttribute("SpaceBoundariesVisible", false),
                                        new XAttribute("SpacesVisible", false)
                                    ),
                                    new XElement("Selection"),
                                    new XElement("Coloring")
                                )
                            );

            // Each camera needs CameraPosition, CameraDirection and CameraUpVector objects.
            // CameraPosition is written out as the CameraViewPoint element.
            if (camera != null && camera.HasValues)
            {
                // bit sketchy, but orthogonal cam element contains the element ViewToWorldScale and
                // perspective doest, so we just inject it
                var camElement = new XElement(cameraType,
                                    new XElement("CameraViewPoint",
                                        new XElement("X", camera["CameraPosition"]["X"]),
                                        new XElement("Y", camera["CameraPosition"]["Y"]),
                                        new XElement("Z", camera["CameraPosition"]["Z"])
                                    ),
                                    new XElement("CameraDirection",
                                        new XElement("X", camera["CameraDirection"]["X"]),
                                        new XElement("Y", camera["CameraDirection"]["Y"]),
                                        new XElement("Z", camera["CameraDirection"]["Z"])
                                    ),
                                    new XElement("CameraUpVector",
                                        new XElement("X", camera["CameraUpVector"]["X"]),
                                        new XElement("Y", camera["CameraUpVector"]["Y"]),
                                        new XElement("Z", camera["CameraUpVector"]["Z"])
                                    )
                                );

                if (cameraType == "OrthogonalCamera")
                {
                    // The scale is read from the viewpoint object itself, not from the camera
                    // token; if that property is absent, the element is written empty.
                    camElement.Add(new XElement("ViewToWorldScale", obj["ViewToWorldScale"]));
                }

                vizRoot.Add(camElement);
            }

            // Lines and ClippingPlanes are added after the camera, which keeps the element order
            // Components, camera, Lines, ClippingPlanes.
            vizRoot.Add(new XElement("Lines"));

            // clipping planes element must always be present, according to the gods of XSD
            var planes = new XElement("ClippingPlanes");
            vizRoot.Add(planes);

            // Planes are copied only when ClippingPlanes is an array, and each plane needs
            // Location and Direction objects. Otherwise the ClippingPlanes element stays empty but
            // is still present.
            if (obj["ViewStateSummary"] != null && obj["ViewStateSummary"]["ClippingPlanes"] is JArray)
            {
                foreach (var plane in obj["ViewStateSummary"]["ClippingPlanes"] as JArray)
                {
                    var planeElm = new XElement("ClippingPlane",
                                        new XElement("Location",
                                            new XElement("X", plane["Location"]["X"]),
                                            new XElement("Y", plane["Location"]["Y"]),
                                            new XElement("Z", plane["Location"]["Z"])
                                        ),
                                        new XElement("Direction",
                                            new XElement("X", plane["Direction"]["X"]),
                                            new XElement("Y", plane["Direction"]["Y"]),
                                            new XElement("Z", plane["Direction"]["Z"])
                                        )
                                    );
                    planes.Add(planeElm);
                }
            }

            // The root is attached only after all its children are built, so the returned document
            // is complete.
            doc.Add(vizRoot);

            return doc;
        }
    }

    /// <summary>
    /// Helper class for BCF data.
    /// </summary>
    internal class BIMTrackIssueBCF
    {
        internal string   UniqueId { get; set; }
        internal XDocument Markup { get; set; }
        internal Dictionary<string, XDocument> Viewpoints { get; set; }

        /// <summary>
        /// The constructor creates the Viewpoints dictionary so callers can add to it at once;
        /// Markup stays null until GetMarkup assigns it.
        /// </summary>
        internal BIMTrackIssueBCF(string uid)
        {
            this.UniqueId = uid;
            this.Viewpoints = new Dictionary<string, XDocument>();
        }
    }    
}
