using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.RiskMetrics;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The risk metrics grid as the program creates it, following an account's derivative position.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class RiskMetricsTests
{
    private readonly TradingDesk _desk;

    public RiskMetricsTests(TradingDesk desk)
    {
        _desk = desk;
    }

    [Fact]
    public async Task An_open_perpetual_shows_as_the_accounts_derivative_notional()
    {
        var (bob, _) = await _desk.GetSpot();
        var perpetual = bob.GetSWInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP");
        var account = await _desk.LoadAccount();
        var grid = _desk.Get<RiskMetricsGridViewModel>();
        await grid.InitializeAsync();

        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = perpetual.SymbolSW, Quantity = -0.1m });
        var sell = account.GetOrders().Single();
        NotionalRiskMetricViewModel? Row() => grid.DataGrid.Rows.FirstOrDefault(x => x.ApiKeyUniqueId == sell.ApiKeyUniqueId);
        await TradingDesk.Eventually(() => Row() is { DerivativeNotional.Value: > 0 }, $"The position's notional was not shown: {Row()?.DerivativeNotional.Value}", seconds: 10);
        // Priced at the mark, which lies within the spread above the bid the sell filled at.
        Assert.InRange(Row()!.DerivativeNotional.Value!.Value, 0.1m * sell.AveragePrice!.Value, 0.1m * sell.AveragePrice.Value * 1.01m);
        await grid.StopAsync();
    }
}
