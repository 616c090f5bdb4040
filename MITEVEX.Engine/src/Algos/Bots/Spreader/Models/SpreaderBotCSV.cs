namespace MITEVEX.Engine.Algos.Bots.Spreader.Models;

/// <summary>
/// One row of the spreader's log written out as CSV: the entry's type and time, the leg, each
/// leg's balances and trading power, and the raw text of other entries.
/// </summary>
public class SpreaderBotCSV
{
    public DateTime DateTimeUTC { get; set; }
    public string? BotLogEntryType { get; set; }
    public string? LegName { get; set; }
    public string? Contents { get; set; }
    public string? UserCurrency { get; set; }
    public string? AnchorSymbolSW { get; set; }
    public string? AnchorAvailableBalance1Currency { get; set; }
    public decimal? AnchorAvailableBalance1 { get; set; }
    public decimal? AnchorAvailableBalance1InUserCurrency { get; set; }
    public string? AnchorAvailableBalance2Currency { get; set; }
    public decimal? AnchorAvailableBalance2 { get; set; }
    public decimal? AnchorAvailableBalance2InUserCurrency { get; set; }
    public decimal? AnchorSpotAndNetModeBuyingPowerInUserCurrency { get; set; }
    public decimal? AnchorSpotAndNetModeSellingPowerInUserCurrency { get; set; }
    public string? ContraSymbolSW { get; set; }
    public string? ContraAvailableBalance1Currency { get; set; }
    public decimal? ContraAvailableBalance1 { get; set; }
    public decimal? ContraAvailableBalance1InUserCurrency { get; set; }
    public string? ContraAvailableBalance2Currency { get; set; }
    public decimal? ContraAvailableBalance2 { get; set; }
    public decimal? ContraAvailableBalance2InUserCurrency { get; set; }
    public decimal? ContraSpotAndNetModeBuyingPowerInUserCurrency { get; set; }
    public decimal? ContraSpotAndNetModeSellingPowerInUserCurrency { get; set; }
}
