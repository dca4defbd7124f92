namespace Hermes.Forms
{
    /// <summary>The HTTP status codes that the Hermes server uses for account states.</summary>
    public enum HermesStatusCodes
    {
        /// <summary>The token is no longer valid: sign in again.</summary>
        Unauthorized = 401,
        /// <summary>The account is unknown to the server.</summary>
        PreconditionFailed = 412,
    }
}
