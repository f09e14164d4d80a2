namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// The outcome of writing one cell back to the model (the legend of the import report).
    /// </summary>
    public enum UpdateResult
    {
        Success,
        Failed,
        ReadOnlyFailed,
        ParameterNull,
        ValueNull,
        Exception,
        Equals,
        UnKnown
    }
}
