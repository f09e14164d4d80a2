// Stand-in for Dynamo: the engine that runs a script's nodes, each after the nodes feeding it. It runs the input
// and watch nodes and the few library functions listed below; any other node is left with a warning.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;

namespace Dynamo.Engine
{
    public class EngineController
    {
        private static readonly Dictionary<string, Func<object[], object>> functions = new Dictionary<string, Func<object[], object>>
        {
            ["DSCore.IO.FileSystem.WriteText@string,string"] = a =>
            {
                File.WriteAllText(Convert.ToString(a[0], CultureInfo.InvariantCulture), Convert.ToString(a[1], CultureInfo.InvariantCulture));
                return null;
            },
        };

        internal void Evaluate(HomeWorkspaceModel workspace)
        {
            var done = new HashSet<NodeModel>();
            foreach (var node in workspace.Nodes)
            {
                evaluate(node, done);
            }
        }

        private static void evaluate(NodeModel node, HashSet<NodeModel> done)
        {
            if (!done.Add(node))
            {
                return;
            }
            foreach (var input in node.Inputs.Where(i => i != null))
            {
                evaluate(input, done);
            }

            node.CachedValue = null;
            try
            {
                node.CachedValue = run(node, node.Inputs.Select(i => i?.CachedValue).ToArray());
                node.State = ElementState.Active;
                node.ToolTipText = "";
            }
            catch (NotSupportedException ex)
            {
                node.State = ElementState.Warning;
                node.ToolTipText = ex.Message;
            }
            catch (Exception ex)
            {
                node.State = ElementState.Error;
                node.ToolTipText = ex.Message;
            }
        }

        private static object run(NodeModel node, object[] args)
        {
            switch (node.ConcreteType)
            {
                case "CoreNodeModels.Input.StringInput":
                case "CoreNodeModels.Input.Filename":
                case "CoreNodeModels.Input.Directory":
                    return Convert.ToString(node.InputValue, CultureInfo.InvariantCulture) ?? "";
                case "CoreNodeModels.Input.DoubleInput":
                    return Convert.ToDouble(node.InputValue, CultureInfo.InvariantCulture);
                case "CoreNodeModels.Input.BoolSelector":
                    return Convert.ToBoolean(node.InputValue, CultureInfo.InvariantCulture);
                case "CoreNodeModels.Watch":
                    return args.FirstOrDefault();
            }
            if (!functions.TryGetValue(node.FunctionSignature, out var function))
            {
                throw new NotSupportedException("The Dynamo stand-in does not run " + (node.FunctionSignature.Length > 0 ? node.FunctionSignature : node.ConcreteType) + ".");
            }
            // An input with no value stops the node with a warning here. Dynamo instead hands on a
            // function waiting for the missing inputs when a port is left unconnected.
            if (args.Any(a => a == null))
            {
                throw new NotSupportedException("Not run: an input has no value.");
            }
            return function(args);
        }
    }
}
