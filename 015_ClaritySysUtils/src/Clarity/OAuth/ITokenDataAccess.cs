namespace Clarity.OAuth
{
    /// <summary>
    /// Where a cloud client gets, saves and refreshes the OAuth token of one service.
    /// </summary>
    public interface ITokenDataAccess
    {
        int NumberOfRetries { get; set; }
        int WaitTimeInSeconds { get; set; }
        string OAuthTokenIdentifier { get; }
        bool HasInvalidToken { get; }
        bool GenerateTokenThroughWeb { get; }
        bool IsPrimary { get; }
        int TokenIdentifier { get; }
        string PrintableInfo { get; }
        ITokenResult SaveAuthToken(IToken t);
        ITokenResult GetAuthToken();
        ITokenResult RefreshAuthToken(IToken currentToken);
    }
}
