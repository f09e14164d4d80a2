// Stand-in for the BIM modeller's API: the modeller's argument and state exceptions.
namespace Autodesk.Revit.Exceptions
{
    public partial class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public partial class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }
}
