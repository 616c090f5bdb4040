namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// A key with its credentials, as the key file stores it.
/// </summary>
public record ApiKeyFullDTO : ApiKeyExcludingPublicAndSecret
{
    public string Id { get; set; }
    public string Secret { get; set; }
    public string? ThirdEntry { get; set; }
    public string? Email { get; set; }
    public List<string>? SupportedDexes { get; set; }
}
