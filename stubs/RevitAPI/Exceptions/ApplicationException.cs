// Stand-in for the BIM modeller's API: the base of the modeller's exceptions, naming the function that threw.
namespace Autodesk.Revit.Exceptions
{
    public partial class ApplicationException : System.Exception
    {
        public ApplicationException(string message) : base(message) { }

        public FunctionId FunctionId { get; } = new FunctionId();
    }

    public partial class FunctionId
    {
        public string Function { get; internal set; } = "";

        public int Line { get; internal set; }

        public string File { get; internal set; } = "";
    }
}
