namespace Clarity.OAuth
{
    public interface ITokenResult
    {
        bool Success { get; }
        IToken Token { get; }
    }

    public class TokenResult : ITokenResult
    {
        public bool Success { get; set; }
        public IToken Token { get; set; }
    }
}
