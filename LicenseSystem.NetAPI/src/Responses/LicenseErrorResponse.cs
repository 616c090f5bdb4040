namespace LicenseSystem.NetAPI.Responses;

/// <summary>
/// The error body the licence server answers a refused request with, or an error the client makes
/// itself when the request never got an answer.
/// </summary>
public sealed class LicenseErrorResponse
{
    /// <summary>
    /// The code the server gives for an unknown, revoked or otherwise unusable product key.
    /// </summary>
    public const string ProductKeyInvalidCode = "ProductKeyInvalid";

    public string ErrorCode { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;

    public static LicenseErrorResponse ClientError(string message)
    {
        return new LicenseErrorResponse { ErrorCode = "ClientError", ErrorMessage = message };
    }
}
