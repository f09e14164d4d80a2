namespace Clarity.ScriptTasks
{
    /// <summary>
    /// A node of a JSON Dynamo script: its type ("Type.Name, Assembly"), function, value and drop-down choice.
    /// </summary>
    internal class DynamoJsonNode
    {
        public string Id { get; set; }
        public string ConcreteType { get; set; }
        public string FunctionSignature { get; set; }
        public object InputValue { get; set; }
        public int SelectedIndex { get; set; }
    }
}
