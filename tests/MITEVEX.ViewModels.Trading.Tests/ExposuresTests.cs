/*
 * Tests the exposures grid, taken fresh from the container for each test because it is registered
 * transient. The grid is initialised before any orders, so it follows the fills as they stream in.
 * Each test stops the grid when it finishes.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.Exposures;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The exposures grid as the program creates it, following an account's fills, with each row's
/// share of the exposure of all accounts together.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class ExposuresTests
{
    private readonly TradingDesk _desk;

    public ExposuresTests(TradingDesk desk)
    {
        _desk = desk;
    }

    [Fact]
    public async Task Bought_coins_show_as_the_accounts_exposure()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        var grid = _desk.Get<ExposuresGridViewModel>();
        await grid.InitializeAsync();

        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = spot.SymbolSW, Quantity = 0.01m });
        // The account is new, so its only order is this buy, and that order carries the account's
        // key id.
        string key = account.GetOrders().Single().ApiKeyUniqueId;
        // Reads the rows again on every call, so each poll sees the grid's current state.
        SWExposureDTOViewModel? Btc() => grid.DataGrid.Rows.FirstOrDefault(x => x.ApiKeyUniqueId == key && x.Coin == "BTC");
        await TradingDesk.Eventually(() => Btc() is not null, "The bought coin was not shown as an exposure.");
        // A buy of 0.01 BTC shows as an effective exposure of exactly 0.01.
        Assert.Equal(0.01m, Btc()!.EffectiveExposure.Value);
        await grid.StopAsync();
    }

    [Fact]
    public async Task The_rows_shares_of_effective_exposure_add_up_to_the_whole_over_all_accounts()
    {
        var (_, spot) = await _desk.GetSpot();
        var grid = _desk.Get<ExposuresGridViewModel>();
        await grid.InitializeAsync();

        // Two new accounts each buy 0.01, so the shares are spread over more than one account.
        foreach (var account in new[] { await _desk.LoadAccount(), await _desk.LoadAccount() })
            await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = spot.SymbolSW, Quantity = 0.01m });

        // As the widgets' coin, exchange and classification groups add them up.
        decimal Total() => grid.DataGrid.Rows.Sum(x => Math.Abs(x.Perc_EE ?? 0m));
        // Absolute shares are summed, so short rows also count, and the total must come within
        // 0.0001 of 1.
        await TradingDesk.Eventually(() => Math.Abs(Total() - 1m) < 0.0001m, $"The shares add up to {Total()}.");
        await grid.StopAsync();
    }
}
