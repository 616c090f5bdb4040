/*
 * Tests closing a short perpetual position through the positions grid's close menu. The test opens
 * the position by a market sell and waits until the registered positions source lists it. It then
 * runs the menu's "Market" item and waits for the position to reach zero. The fixture's Dialogs
 * records every dialog shown, which lets the test confirm that a confirmation came first.
 */
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Positions;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// A position on the perpetual, listed by the positions source the program registers and closed
/// through the positions grid's "Market" close menu item after the close confirmation.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class PositionsTests
{
    private readonly TradingDesk _desk;

    public PositionsTests(TradingDesk desk)
    {
        _desk = desk;
    }

    [Fact]
    public async Task A_perpetual_position_is_closed_at_market_after_confirmation()
    {
        var (bob, _) = await _desk.GetSpot();
        // The perpetual comes from the same simulated exchange as the spot pair and is matched on
        // its exchange symbol.
        var perpetual = bob.GetSWInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP");
        var account = await _desk.LoadAccount();
        var positions = _desk.Get<PositionsDTOSource>();
        var grid = _desk.Get<PositionsGridViewModel>();
        await grid.InitializeAsync();
        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = perpetual.SymbolSW, Quantity = -0.1m });
        // The source lists positions for every account, so this filters by this account's key and
        // by the perpetual's symbol.
        SWPositionDTO? Listed() => positions.Cache.Items.SingleOrDefault(p => p.ApiKeyUniqueId == account.SWExchangeInfo.KeyDTO.UniqueId && p.SymbolSW == perpetual.SymbolSW);
        await TradingDesk.Eventually(() => Listed() is { QuantityExchange: -0.1m }, "The position was not listed.");

        // The menu's position provider returns only this account's listed position.
        var close = (MenuItemViewModel)grid.CreateClosePositionsMenuItem("Selected", () => Task.FromResult(new List<SWPositionDTO> { Listed()! }), [], useAutomation: false);
        var market = close.MenuItems!.OfType<MenuItemViewModel>().Single(x => Equals(x.Header, "Market"));
        // Counting the dialogs first means the check below looks only at dialogs this command
        // shows.
        var shownBefore = _desk.Dialogs.Shown.Count;
        market.Command!.Execute(market.CommandParameter);

        // Closed means no position on the perpetual is left, or that position's quantity is zero.
        await TradingDesk.Eventually(() => account.GetPositions().All(p => p.SymbolSW != perpetual.SymbolSW || p.QuantityExchange == 0m), "The position was not closed.");
        // Exactly one new dialog must have been shown, and it must be the close confirmation.
        Assert.IsType<ClosePositionsConfirmationViewModel>(_desk.Dialogs.Shown.Skip(shownBefore).Single().Content);
        await grid.StopAsync();
    }
}
