/*
 * Stores the ISWExposure figures as plain auto-properties, so reads and writes through the
 * interface land directly on these fields. Being a record, two exposures are equal when every
 * field matches. A with copy gives a snapshot that later writes to the original do not change,
 * since every field is a value type or a string.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Public;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// Effective exposure to one coin, from a balance or a position (DataType); the _UC fields are
/// in the user currency.
/// </summary>
public record SWExposureDTO : ISWExposure
{
    public int UniqueId { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public string AccountName { get; set; }
    public string ApiKeyUniqueId { get; set; }
    public ExchangeInstrumentKind ExchangeInstrumentKind { get; set; }
    public PositionSide PositionSide { get; set; }
    public SWDataType DataType { get; set; }
    public string SymbolSW { get; set; }
    public string SymbolExchange { get; set; }
    public string Coin { get; set; }
    public string Underlying { get; set; }
    public decimal EE_FromWalletBalance { get; set; }
    public decimal EE_FromUPnL { get; set; }
    public decimal EE_FromNAV { get; set; }
    public decimal EE_FromPositions { get; set; }
    /// <summary>
    /// Kept as its own stored figure rather than computed from the four EE components, so nothing
    /// here keeps it equal to their sum.
    /// </summary>
    public decimal Effective_Exposure { get; set; }
    public string UserCurrency { get; set; }
    public decimal? EE_FromWalletBalance_UC { get; set; }
    public decimal? EE_FromUPnL_UC { get; set; }
    public decimal? EE_FromNAV_UC { get; set; }
    public decimal? EE_FromPositions_UC { get; set; }
    public decimal? Effective_Exposure_UC { get; set; }
    public CoinClassification Classification { get; set; }
    public decimal? Perc_EE { get; set; }
}
