/*
 * Declares the exposure figures of one coin on one account, all settable so an implementer can
 * store or forward them. Each EE component and Effective_Exposure is a plain decimal that defaults
 * to zero. Its _UC twin is nullable, so a figure in UserCurrency can stay unset while the base
 * figure is present.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Public;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// The exposure fields SWExposure reads and writes through to its DTO.
/// </summary>
public interface ISWExposure
{
    int UniqueId { get; set; }
    ExchangeName ExchangeName { get; set; }
    ExchangeSite ExchangeSite { get; set; }
    string AccountName { get; set; }
    string ApiKeyUniqueId { get; set; }
    ExchangeInstrumentKind ExchangeInstrumentKind { get; set; }
    PositionSide PositionSide { get; set; }
    SWDataType DataType { get; set; }
    string SymbolSW { get; set; }
    string SymbolExchange { get; set; }
    string Coin { get; set; }
    string Underlying { get; set; }
    decimal EE_FromWalletBalance { get; set; }
    decimal EE_FromUPnL { get; set; }
    decimal EE_FromNAV { get; set; }
    decimal EE_FromPositions { get; set; }
    decimal Effective_Exposure { get; set; }
    string UserCurrency { get; set; }
    decimal? EE_FromWalletBalance_UC { get; set; }
    decimal? EE_FromUPnL_UC { get; set; }
    decimal? EE_FromNAV_UC { get; set; }
    decimal? EE_FromPositions_UC { get; set; }
    decimal? Effective_Exposure_UC { get; set; }
    CoinClassification Classification { get; set; }
    /// <summary>
    /// Nullable, so a share of effective exposure can be left unset instead of reading as zero.
    /// </summary>
    decimal? Perc_EE { get; set; }
}
