using System.Collections.Generic;

namespace Clarity.ScriptTasks
{
    /// <summary>
    /// The view part of a JSON Dynamo script: how each node shows on the canvas.
    /// </summary>
    internal class DynamoJsonView
    {
        public List<DynamoJsonNodeView> NodeViews { get; set; }
    }
}
