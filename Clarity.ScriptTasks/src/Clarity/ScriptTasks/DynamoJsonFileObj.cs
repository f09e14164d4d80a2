using System.Collections.Generic;

namespace Clarity.ScriptTasks
{
    /// <summary>
    /// A Dynamo script file in JSON (.dyn of Dynamo 2 and later), as far as the script configuration reads it.
    /// </summary>
    internal class DynamoJsonFileObj
    {
        public List<DynamoJsonNode> Nodes { get; set; }
        public List<DynamoJsonInput> Inputs { get; set; }
        public DynamoJsonView View { get; set; }
    }
}
