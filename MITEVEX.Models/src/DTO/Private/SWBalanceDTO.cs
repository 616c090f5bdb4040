/*
 * Holds one coin balance of one account as a record, so two balances compare by value.
 * BaseCurrency_NAV is the only non-nullable amount. The available, wallet and unrealised amounts,
 * and every UserCurrency and BTC figure, are nullable, so a balance can exist while a converted or
 * partial figure is still unknown.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Public;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// One coin balance of one account.
/// </summary>
public record SWBalanceDTO : CCUserRecord
{
    public int UniqueId { get; set; }
    public string ApiKeyUniqueId { get; set; }
    public string AccountName { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public ExchangeInstrumentKind ExchangeInstrumentKind { get; set; }
    public string BaseCurrency { get; set; }
    public string? SWDisplayBaseCurrency { get; set; }
    public string? NftImageUrl { get; set; }
    public string? NftImageContentType { get; set; }
    public string? NftPreviewUrl { get; set; }
    public string? NftPreviewContentType { get; set; }
    public string? DexName { get; set; }
    public string? Network { get; set; }
    public string? Protocol { get; set; }
    public string? CoinGeckoSymbol { get; set; }
    public CoinClassification Classification { get; set; }
    public string UserCurrency { get; set; }
    public decimal? PriceInUserCurrency { get; set; }
    public decimal BaseCurrency_NAV { get; set; }
    public decimal? BaseCurrency_Available { get; set; }
    public decimal? BaseCurrency_WalletBalance { get; set; }
    public decimal? BaseCurrency_UPnl { get; set; }
    public decimal? UserCurrency_NAV { get; set; }
    public decimal? UserCurrency_UPnl { get; set; }
    public decimal? UserCurrency_WalletBalance { get; set; }
    public decimal? BTC_NAV { get; set; }
    public decimal? BTC_UPnl { get; set; }
    public DateTime LastUpdateTimeUTC { get; set; }

    /// <summary>
    /// Excluded from JSON, so a Tag never travels with a serialized balance. As a record property
    /// it still takes part in equality, and a with copy carries the same reference over.
    /// </summary>
    [JsonIgnore]
    public object? Tag { get; set; }
}
