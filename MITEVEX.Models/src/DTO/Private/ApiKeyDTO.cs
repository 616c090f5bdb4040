using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// An account's key as the program lists it, without any credential.
/// </summary>
public record ApiKeyDTO
{
    public string UniqueId { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite Site { get; set; }
    public string AccountName { get; set; }
    public string? ServerIpAddress { get; set; }
}
