namespace Clarity.ScriptTasks
{
    /// <summary>
    /// An entry of a JSON Dynamo script's list of input nodes, with the node's value as text.
    /// </summary>
    internal class DynamoJsonInput
    {
        public string Id { get; set; }
        public string Value { get; set; }
    }
}
