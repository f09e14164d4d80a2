namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// An element list whose rows are only exported: its elements cannot be created from rows.
    /// </summary>
    public abstract class NonCreatableElementList : ElementList
    {
    }
}
