// Stand-in for the BIM modeller's API: the note a transmitting program leaves with the links of a model.
namespace Autodesk.Revit.DB
{
    public partial class TransmissionData
    {
        public string UserData { get; set; } = "";
    }
}
