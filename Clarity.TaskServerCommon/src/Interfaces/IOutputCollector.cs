namespace Clarity.TaskServerCommon.Interfaces
{
    /// <summary>
    /// This is an interface for collecting outputs of a task in an array of files that could be be zipped up and delivered by the task server to the platform storage provider
    /// </summary>
    internal interface IOutputCollector
    {
        bool Collect(string logLocation, string outputLocation);
        string Name { get; }
    }
}
