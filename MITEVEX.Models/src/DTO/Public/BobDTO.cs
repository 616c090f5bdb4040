using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// A bob (the public data side of one exchange) as the API lists it.
/// </summary>
public record BobDTO
{
    public int Id { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public bool Initialised { get; set; }
}
