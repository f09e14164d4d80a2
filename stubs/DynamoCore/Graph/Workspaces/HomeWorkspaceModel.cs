// Stand-in for Dynamo: an open script (.dyn, JSON): its nodes, named by their views, joined by its connectors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dynamo.Graph.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dynamo.Graph.Workspaces
{
    public class HomeWorkspaceModel
    {
        private HomeWorkspaceModel(IList<NodeModel> nodes)
        {
            Nodes = nodes;
        }

        public IList<NodeModel> Nodes { get; }

        internal static HomeWorkspaceModel Open(string path)
        {
            JObject root;
            try
            {
                root = JObject.Parse(File.ReadAllText(path));
            }
            catch (JsonReaderException ex)
            {
                // Only the JSON format is read here, and any other format throws
                // InvalidDataException. Dynamo 2 also opens the older XML scripts.
                throw new InvalidDataException("Not a Dynamo script in JSON (Dynamo 2 or later): " + path, ex);
            }

            var names = new Dictionary<string, string>();
            foreach (var view in root["View"]?["NodeViews"] ?? new JArray())
            {
                names[(string)view["Id"]] = (string)view["Name"];
            }
            var nodes = new List<NodeModel>();
            var outPorts = new Dictionary<string, NodeModel>();
            var inPorts = new Dictionary<string, (NodeModel node, int index)>();
            foreach (var n in root["Nodes"] ?? new JArray())
            {
                var id = (string)n["Id"];
                var node = new NodeModel(Guid.Parse(id), names.TryGetValue(id, out var name) ? name : (string)n["NodeType"] ?? "",
                    ((string)n["ConcreteType"] ?? "").Split(',')[0].Trim(), (string)n["FunctionSignature"] ?? "", (n["InputValue"] as JValue)?.Value);
                foreach (var port in n["Outputs"] ?? new JArray())
                {
                    outPorts[(string)port["Id"]] = node;
                }
                foreach (var port in n["Inputs"] ?? new JArray())
                {
                    inPorts[(string)port["Id"]] = (node, node.Inputs.Count);
                    node.Inputs.Add(null);
                }
                nodes.Add(node);
            }
            foreach (var connector in root["Connectors"] ?? new JArray())
            {
                if (outPorts.TryGetValue((string)connector["Start"], out var source) && inPorts.TryGetValue((string)connector["End"], out var target))
                {
                    target.node.Inputs[target.index] = source;
                }
            }
            return new HomeWorkspaceModel(nodes);
        }
    }
}
