using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// Health of one bob: whether its public REST and socket data are stable, and since when.
/// </summary>
public record BobInfoDTO : IHasNodeId
{
    public int Id { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public bool PublicDataIsStable { get; set; }
    public bool PublicRestDataIsStable { get; set; }
    public bool PublicSocketDataIsStable { get; set; }
    public DateTime? PublicRestDataStabilityChangedUTC { get; set; }
    public DateTime? PublicSocketDataStabilityChangedUTC { get; set; }
    public string NodeIds { get; set; }
}
