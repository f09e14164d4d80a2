/*
 * Declares five plain enumerations of platforms, categories, scopes, file extensions and supported
 * CAD versions, none with explicit values.
 */
namespace Clarity.DistributedTasks.ClarityCloud.Models
{
    public enum Platform
    {
        Cloud,
        Hybrid,
        Revit,
        Windows
    }

    public enum Category
    {
        Collaboration,
        Custom,
        Data,
        Management,
        PrintExport,
        Synchronization,
        ModelHealthMetrics
    }

    public enum Scope
    {
        File,
        Project,
        Server
    }

    public enum Extension
    {
        Dst,
        Dwg,
        Empty,
        Rvt
    }

    /// <summary>
    /// Values are implicit from 0, so Revit2020 is 0 and NotSupported is 7; adding a version before
    /// it shifts NotSupported's number.
    /// </summary>
    public enum CadVersionsSupported
    {
        Revit2020,
        Revit2021,
        Revit2022,
        Revit2023,
        Revit2024,
        Revit2025,
        Revit2026,
        NotSupported
    }
}
