namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// How much a model warning matters to the project (the central server's rules say Low,
    /// Medium or High; a warning no rule names is Medium).
    /// </summary>
    public static class RevitWarning
    {
        public enum ClaritySeverity
        {
            Low,
            Medium,
            High
        }
    }
}
