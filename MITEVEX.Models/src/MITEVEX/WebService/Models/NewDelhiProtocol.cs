/*
 * Defines the JSON wire shapes for registering a client public key under a credential ID and for
 * listing or creating servers. It also holds shared constants for endpoint paths, instance sizing
 * and name limits, plus one validator that turns a raw server name into its canonical form.
 */
using System.Text.Json.Serialization;

namespace MITEVEX.WebService.Models;

public record NewDelhiClientKeyRegistrationRequest(
    [property: JsonPropertyName("newDelhiId")] int NewDelhiId,
    [property: JsonPropertyName("credentialId")] Guid CredentialId,
    [property: JsonPropertyName("publicKey")] string PublicKey
);

public record NewDelhiClientKeyRegistrationResponse(
    [property: JsonPropertyName("newDelhiId")] int NewDelhiId,
    [property: JsonPropertyName("credentialId")] Guid CredentialId
);

public record NewDelhiClientPublicKey(
    [property: JsonPropertyName("credentialId")] Guid CredentialId,
    [property: JsonPropertyName("publicKey")] string PublicKey
);

public static class NewDelhiServerProtocol
{
    public const string ServersPath = "/newdelhi/servers";
    public const string OptionsPath = "/newdelhi/servers/options";
    public const string DeploymentPath = "/internal/newdelhi/deployments";
    public const string DeletionPath = "/internal/newdelhi/deletions";
    public const string InstanceType = "m6i.large";
    public const int DiskGiB = 20;
    public const int MaximumNameLength = 63;
    public const int MaximumHostnameLength = 64;

    /// <summary>
    /// Null becomes empty, and the value is trimmed and lowercased before checks, so "  Web-01 "
    /// yields "web-01" and true, while "-web" fails. The out name keeps the normalized text even
    /// when false is returned.
    /// </summary>
    public static bool TryNormalizeName(string? value, out string name)
    {
        name = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (name.Length == 0 || name.Length > MaximumNameLength) return false;
        if (name[0] == '-' || name[^1] == '-') return false;
        return name.All(c => c is >= 'a' and <= 'z' || c is >= '0' and <= '9' or '-');
    }
}

public record NewDelhiRegionChoice(
    string Region,
    string Name
);

public record NewDelhiServerOptions(
    List<NewDelhiRegionChoice> Regions,
    int MaximumNameLength
);

public record CreateNewDelhiServerRequest(
    Guid RequestId,
    string? Name,
    string? Region
);
