namespace Clarity.ScriptTasks
{
    /// <summary>
    /// How a node of a JSON Dynamo script shows: its name on the canvas and whether it is marked as input or output.
    /// </summary>
    internal class DynamoJsonNodeView
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsSetAsInput { get; set; }
        public bool IsSetAsOutput { get; set; }
    }
}
