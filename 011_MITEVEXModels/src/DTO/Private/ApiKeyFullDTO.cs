namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// A key with its credentials, as the key file stores it.
/// </summary>
public record ApiKeyFullDTO : ApiKeyExcludingPublicAndSecret
{
}
