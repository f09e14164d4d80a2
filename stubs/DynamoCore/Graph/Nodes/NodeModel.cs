// Stand-in for Dynamo: a node of an open script, with the nodes feeding its inputs and the result of its last run.
using System;
using System.Collections.Generic;

namespace Dynamo.Graph.Nodes
{
    public enum ElementState { Active, Warning, Error }

    public class NodeModel
    {
        internal NodeModel(Guid guid, string name, string concreteType, string functionSignature, object inputValue)
        {
            GUID = guid;
            Name = name;
            ConcreteType = concreteType;
            FunctionSignature = functionSignature;
            InputValue = inputValue;
        }

        public Guid GUID { get; }

        // The name shown on the canvas.
        public string Name { get; }

        internal string ConcreteType { get; }

        internal string FunctionSignature { get; }

        // The value an input node hands on.
        public object InputValue { get; set; }

        // The node feeding each input port (null where none is connected).
        internal List<NodeModel> Inputs { get; } = new List<NodeModel>();

        public object CachedValue { get; internal set; }

        public ElementState State { get; internal set; }

        public string ToolTipText { get; internal set; } = "";
    }
}
