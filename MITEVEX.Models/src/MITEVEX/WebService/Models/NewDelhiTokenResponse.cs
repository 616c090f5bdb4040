using System.Text.Json.Serialization;

namespace MITEVEX.WebService.Models;

/// <summary>
/// The web service's answer to a NewDelhi server's client-credentials token request (OAuth 2
/// names), with the node id the server runs as.
/// </summary>
public class NewDelhiTokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; }

    [JsonPropertyName("token_type")]
    public string TokenType { get; set; }

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonPropertyName("newdelhi_id")]
    public int NewDelhiId { get; set; }
}

/// <summary>
/// Registers a NewDelhi server's public key under the credential its setup code names.
/// </summary>
public record NewDelhiRegistrationRequest(Guid CredentialId, string PublicKey, string ComputerName, Device Device);
