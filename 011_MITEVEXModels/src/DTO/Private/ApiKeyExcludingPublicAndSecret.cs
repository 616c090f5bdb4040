namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// A key with its descriptive fields, still without the public and secret parts.
/// </summary>
public record ApiKeyExcludingPublicAndSecret : ApiKeyDTO
{
}
