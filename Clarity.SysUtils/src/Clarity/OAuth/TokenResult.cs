namespace Clarity.OAuth
{
    public interface ITokenResult
    {
        bool Success { get; }
        IToken Token { get; }
        /// <summary>Why no token could be had, when Success is false.</summary>
        string FailureType { get; }
    }

    public class TokenResult : ITokenResult
    {
        public bool Success { get; set; }
        public IToken Token { get; set; }
        public string FailureType { get; set; }
    }
}
