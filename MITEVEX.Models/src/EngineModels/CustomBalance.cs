/*
 * A user-held coin balance implementing ICustomBalance, with a new Guid created for each instance.
 */
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Models.EngineModels;

public class CustomBalance : ICustomBalance
{
    /// <summary>
    /// Write-only: setting Id sets CoinGeckoId, and there is no getter.
    /// </summary>
    public string Id
    {
        set => CoinGeckoId = value;
    }

    public Guid CustomBalanceId { get; init; } = Guid.NewGuid();
    public string CoinGeckoId { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal CoinBalance { get; set; }
    public string? Description { get; set; }
}
