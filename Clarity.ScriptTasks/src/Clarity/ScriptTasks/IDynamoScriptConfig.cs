using System.Collections.Generic;

namespace Clarity.ScriptTasks
{
    /// <summary>
    /// What a Dynamo script's configuration reader gives: the task parameters made from the script's input nodes
    /// (Read), and after reading, the nodes that take the task's values, the watch, output-file, error-message and
    /// output-folder nodes. DynamoScriptConfigurator reads 1.x (XML) scripts, DynamoScriptConfigJson the JSON ones.
    /// </summary>
    public interface IDynamoScriptConfig
    {
        IList<DynamoConfigNode> InputNodes { get; }
        IList<DynamoConfigNode> WatchNodes { get; }
        IList<DynamoConfigNode> OutputFileNodes { get; }
        DynamoConfigNode ErrorNode { get; }
        DynamoConfigNode OutputFolderRootNode { get; }

        string Read();

        string GetHelpURL();
    }
}
