// Stand-in for the BIM modeller's API: what applying users' change requests to a model uses: model-server paths,
// parameter values of every storage, element types and key schedules. A key schedule is a "ViewSchedule" element
// with the parameters "Key Name" and "Schedule Category" (a category name).
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public abstract partial class ModelPath
    {
        // True for a model-server and a cloud path.
        public bool ServerPath => this is Autodesk.Revit.DB.ServerPath || this is CloudPath;

        public string CentralServerPath => (this as Autodesk.Revit.DB.ServerPath)?.CentralServerName ?? "";
    }

    public partial class Parameter
    {
        public bool Set(double value)
        {
            _element.ParameterValues[Definition.Name] = value.ToString("R", CultureInfo.InvariantCulture);
            return true;
        }

        public bool Set(ElementId value)
        {
            _element.ParameterValues[Definition.Name] = value.Value.ToString(CultureInfo.InvariantCulture);
            return true;
        }
    }

    public static partial class SpecTypeId
    {
        public static partial class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.reference:material-1.0.0");
        }
    }

    public partial class Element
    {
        // The element's type becomes the given one (its "Type" parameter).
        public ElementId ChangeTypeId(ElementId typeId)
        {
            ParameterValues["Type"] = typeId.Value.ToString(CultureInfo.InvariantCulture);
            return Id;
        }
    }

    public partial class ViewSchedule
    {
        public ScheduleDefinition Definition => new ScheduleDefinition(this);

        public string KeyScheduleParameterName => Value("Key Name");
    }

    public partial class ScheduleDefinition
    {
        private readonly ViewSchedule _schedule;

        internal ScheduleDefinition(ViewSchedule schedule) { _schedule = schedule; }

        public bool IsKeySchedule => _schedule.Value("Key Name") != null;

        public ElementId CategoryId => _schedule.Document?.Settings.Categories.Find(_schedule.Value("Schedule Category"))?.Id ?? ElementId.InvalidElementId;
    }
}
