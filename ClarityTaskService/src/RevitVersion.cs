namespace ClarityTaskService
{
    /// <summary>
    /// The release (year) of an installed Revit product; ToString() gives "Revit" + year.
    /// </summary>
    public enum RevitVersion
    {
        Unknown = 0,
        Revit2012 = 2012, Revit2013, Revit2014, Revit2015, Revit2016, Revit2017, Revit2018, Revit2019,
        Revit2020, Revit2021, Revit2022, Revit2023, Revit2024, Revit2025, Revit2026
    }
}
