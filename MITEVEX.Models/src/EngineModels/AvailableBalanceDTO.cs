/*
 * Carries, for one instrument named both in its own form and in the exchange's form, the available
 * balances of up to two currencies, each also converted into the user's currency, plus buying and
 * selling power expressed in that user currency.
 */
namespace MITEVEX.Models.EngineModels;

public record AvailableBalanceDTO
{
    public string                        SymbolSW                                     { get; set; }
    public string                        SymbolExchange                               { get; set; }
    /// <summary>
    /// Both currency codes default to an empty string, so an unset slot reads as empty rather than
    /// null.
    /// </summary>
    public string                        AvailableBalance1Currency                    { get; set; } = "";
    public decimal                       AvailableBalance1                            { get; set; }
    public decimal                       AvailableBalance1InUserCurrency              { get; set; }
    public string                        AvailableBalance2Currency                    { get; set; } = "";
    public decimal                       AvailableBalance2                            { get; set; }
    public decimal                       AvailableBalance2InUserCurrency              { get; set; }
    public string                        UserCurrency                                 { get; set; }
    public decimal                       SpotAndNetModeBuyingPowerInUserCurrency      { get; set; }
    public decimal                       SpotAndNetModeSellingPowerInUserCurrency     { get; set; }
}
