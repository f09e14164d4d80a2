// Stand-in for the BIM modeller's API: what a view shows, for the elements collected in a view. A view shows
// itself and the elements drawn in it (their "View" parameter names it); a view of the model (not a drafting view,
// sheet, legend, schedule or report) also shows the model's placed elements (with a "Level" or a "Location"), a
// plan only those of its level ("Associated Level") and those without one. Nothing the view hides is shown.
namespace Autodesk.Revit.DB
{
    public partial class View
    {
        internal bool Shows(Element element)
        {
            if (element == this)
            {
                return true;
            }
            if (element is View || Hides(element.Id))
            {
                return false;
            }
            var owner = element.OwnerViewId;
            if (!owner.Equals(ElementId.InvalidElementId))
            {
                return owner.Equals(Id);
            }
            if (!ShowsModel || element is ElementType || element.LevelId.Equals(ElementId.InvalidElementId) && element.Location == null)
            {
                return false;
            }
            var level = GenLevel;
            return level == null || element.LevelId.Equals(ElementId.InvalidElementId) || element.LevelId.Equals(level.Id);
        }

        private bool ShowsModel
        {
            get
            {
                switch (ViewType)
                {
                    case ViewType.DraftingView:
                    case ViewType.DrawingSheet:
                    case ViewType.Legend:
                    case ViewType.Schedule:
                    case ViewType.ColumnSchedule:
                    case ViewType.PanelSchedule:
                    case ViewType.Report:
                    case ViewType.CostReport:
                    case ViewType.LoadsReport:
                    case ViewType.PresureLossReport:
                    case ViewType.ProjectBrowser:
                    case ViewType.SystemBrowser:
                        return false;
                    default:
                        return true;
                }
            }
        }
    }

    public partial class ViewFamilyType
    {
        // A new project's view family types: one of each view family, named after it ("Floor Plan"), as the
        // modeller's default template holds them.
        internal static System.Collections.Generic.IEnumerable<ViewFamilyType> NewProjectTypes()
        {
            var id = 0L;
            foreach (ViewFamily family in System.Enum.GetValues(typeof(ViewFamily)))
            {
                if (family == ViewFamily.Invalid)
                {
                    continue;
                }
                yield return Of(family, ++id);
            }
        }

        internal static ViewFamilyType Of(ViewFamily family, long id)
        {
            var type = new ViewFamilyType
            {
                Id = new ElementId(id),
                Name = System.Text.RegularExpressions.Regex.Replace(family.ToString(), "(?<=[a-z])(?=[A-Z])", " "),
                ClassName = nameof(ViewFamilyType),
                Category = new Category { Name = "Views" },
            };
            type.ParameterValues["Family"] = family.ToString();
            return type;
        }
    }

    public partial class Family
    {
        // A category the model file names that is none of the built-in ones (Furniture, Casework).
        internal static Category ModelCategory(string name) => string.IsNullOrEmpty(name) ? null : new Category { Name = name };
    }
}
