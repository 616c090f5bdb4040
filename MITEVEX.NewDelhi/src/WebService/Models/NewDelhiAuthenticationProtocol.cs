namespace MITEVEX.WebService.Models
{
    /// <summary>
    /// What a NewDelhi server's signed token request (client assertion) names, and the web service
    /// checks.
    /// </summary>
    public static class NewDelhiAuthenticationProtocol
    {
        /// <summary>
        /// The audience of the client assertion: the web service's token path.
        /// </summary>
        public const string TokenAudience = "/newdelhi/token";
    }
}
