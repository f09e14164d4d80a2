namespace Clarity.OAuth
{
    /// <summary>
    /// Where a cloud client gets and refreshes the OAuth token of one service.
    /// </summary>
    public interface ITokenDataAccess
    {
        int WaitTimeInSeconds { get; set; }
        string OAuthTokenIdentifier { get; }
        bool HasInvalidToken { get; }
        string PrintableInfo { get; }
        ITokenResult GetAuthToken();
        ITokenResult RefreshAuthToken(IToken currentToken);
    }
}
