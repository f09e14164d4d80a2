// Stand-in for the licence manager: the handle of a checkout attempt, which keeps why it failed.
namespace IMAGINiTReprise
{
    public class LMHandle64
    {
        internal LMHandle64(string errorMessage) { ErrorMessage = errorMessage; }

        internal string ErrorMessage { get; }
    }
}
