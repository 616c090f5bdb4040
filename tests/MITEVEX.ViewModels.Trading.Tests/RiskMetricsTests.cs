/*
 * Tests derivative notional risk, first in the risk metrics grid for one account and then in the
 * notional risk widget for all accounts. Each test opens a 0.1 short on the simulated exchange's
 * BTCUSDT perpetual by a market sell. It then polls until the values arrive, and both grid and
 * widget are stopped afterwards.
 */
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.RiskMetrics;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The risk metrics grid as the program creates it, following an account's derivative position,
/// and the notional risk widget, showing all accounts together.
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
        // The account is new, so its only order is this sell, which gives both the account key and
        // the fill price.
        var sell = account.GetOrders().Single();
        NotionalRiskMetricViewModel? Row() => grid.DataGrid.Rows.FirstOrDefault(x => x.ApiKeyUniqueId == sell.ApiKeyUniqueId);
        // The wait is limited to ten seconds, and the failure message shows the value last seen.
        await TradingDesk.Eventually(() => Row() is { DerivativeNotional.Value: > 0 }, $"The position's notional was not shown: {Row()?.DerivativeNotional.Value}", seconds: 10);
        // Priced at the mark, which lies within the spread above the bid the sell filled at.
        Assert.InRange(Row()!.DerivativeNotional.Value!.Value, 0.1m * sell.AveragePrice!.Value, 0.1m * sell.AveragePrice.Value * 1.01m);
        await grid.StopAsync();
    }

    [Fact]
    public async Task The_notional_risk_widget_adds_up_every_accounts_derivative_notional()
    {
        var (bob, _) = await _desk.GetSpot();
        var perpetual = bob.GetSWInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP");
        // Fully qualified because the RiskMetrics namespace also has a type named
        // NotionalRiskMetricViewModel, the grid's row type.
        var widget = _desk.Get<MITEVEX.ViewModels.Widgets.NotionalRiskMetricViewModel>();
        await ((IDockableContent)widget).InitializeAsync();
        var funnel = _desk.Get<ISWFunnel>();
        // Rounded to whole numbers so it can be compared for equality with the widget's
        // DerivativeValue.
        decimal AccountsTogether() => Math.Round(funnel.GetNotionalRiskMetrics().Where(m => m.ApiKeyUniqueId != "").Sum(m => m.DerivativeNotional));

        var accounts = new[] { await _desk.LoadAccount(), await _desk.LoadAccount() };
        foreach (var account in accounts)
            await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = perpetual.SymbolSW, Quantity = -0.1m });
        var keys = accounts.Select(a => a.SWExchangeInfo.KeyDTO.UniqueId).ToList();
        // Waiting for both new positions stops the widget and the sum from matching before the
        // second position is counted.
        bool BothOpen() => funnel.GetNotionalRiskMetrics().Count(m => keys.Contains(m.ApiKeyUniqueId) && m.DerivativeNotional > 0) == 2;

        // Both sides are read again on each poll, so the check passes only once they agree.
        await TradingDesk.Eventually(() => BothOpen() && widget.DerivativeValue == AccountsTogether(),
            $"The widget shows {widget.DerivativeValue}, the accounts together {AccountsTogether()}.");
        await ((IDockableContent)widget).StopAsync();
    }
}
