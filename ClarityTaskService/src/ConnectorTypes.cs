namespace ClarityTaskService
{
    /// <summary>The target types of tasks (Task.TargetType) that the tray looks at.</summary>
    internal static class ConnectorTypes
    {
        public const string FILE = "FILE";
    }
}
