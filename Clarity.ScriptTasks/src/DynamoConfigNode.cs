/*
 * Holds an identifier string that only code in this assembly can get or set.
 */
namespace Clarity.ScriptTasks;

public class DynamoConfigNode
{
    internal string Id { get; set; }
}
