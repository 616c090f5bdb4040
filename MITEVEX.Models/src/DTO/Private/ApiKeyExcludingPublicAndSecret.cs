namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// A key with its descriptive fields, still without the public and secret parts.
/// </summary>
public record ApiKeyExcludingPublicAndSecret : ApiKeyDTO
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public List<string> Groups { get; set; } = new();
    public string? Permissions { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? Expiry { get; set; }
    public long? UserID { get; set; }
    public bool? Valid { get; set; }
    public string? ValidationError { get; set; }
    public bool LastLoaded { get; set; }
}
