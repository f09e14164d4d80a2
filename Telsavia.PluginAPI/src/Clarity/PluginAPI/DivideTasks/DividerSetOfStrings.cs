/*
 * Batches a string array for task division; its constructor is private, so instances come only
 * from the static factory.
 */
namespace Clarity.PluginAPI.DivideTasks
{
    public sealed class DividerSetOfStrings : TaskDividerSet<string>
    {
        private DividerSetOfStrings(int batchSize, string[] items) : base(batchSize, items)
        {
        }

        public static DividerSetOfStrings GetDividerSetOfStringsForDividing(int batchSize, string[] items)
        {
            return new DividerSetOfStrings(batchSize, items);
        }
    }
}
