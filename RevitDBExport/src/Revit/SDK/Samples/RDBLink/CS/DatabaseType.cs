namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// The databases the export can write to.
    /// </summary>
    public enum DatabaseType
    {
        SQLServer,
        Access
    }
}
