/*
 * Checks the DMA window's instrument and account selection and the widgets that follow it. Each
 * test uses the shared TradingDesk fixture's BTC/USDT spot pair, and most also open a new
 * simulated account. The first two tests resolve their objects from a new service scope, as one
 * DMA window would. Calls to Select only start a change, so every check polls with Eventually
 * until the state arrives or the wait times out.
 */
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.Header;
using MITEVEX.ViewModels.ViewModels.DMA.RecentTrades;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The DMA window's instrument and account selection, in the selection service of the window's
/// own scope, and the recent trades widget following it.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class DmaSelectionTests
{
    private readonly TradingDesk _desk;

    public DmaSelectionTests(TradingDesk desk)
    {
        _desk = desk;
    }

    [Fact]
    public async Task Choosing_an_account_keeps_the_chosen_instrument_on_that_account()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        // InstrumentSelectionService is registered scoped, so this scope gets its own selection
        // that no other test shares, and disposing the scope releases it.
        using var window = _desk.CreateScope();
        var selection = window.ServiceProvider.GetRequiredService<InstrumentSelectionService>();

        await selection.Select(new InstrumentViewModel(spot, _desk.Get<IFavouriteInstrumentsService>()));
        // The instrument must be in place before the account is chosen, or the account would have
        // no chosen instrument to keep.
        await TradingDesk.Eventually(() => selection.SelectedInstrument?.SymbolSW == spot.SymbolSW, "The instrument was not selected.");
        await selection.Select(account.SWExchangeInfo.KeyDTO);

        // Both must hold: the account is selected, and the selected instrument now carries that
        // account's key.
        await TradingDesk.Eventually(() => selection.SelectedExchangeAccount?.apiKey?.UniqueId == account.SWExchangeInfo.KeyDTO.UniqueId
            && selection.SelectedInstrument?.ApiKey?.UniqueId == account.SWExchangeInfo.KeyDTO.UniqueId, "The account was not selected.");
        // The symbol stays the spot pair's, and the selected account's exchange is the simulated
        // one.
        Assert.Equal((spot.SymbolSW, ExchangeName.SimExchange), (selection.SelectedInstrument!.SymbolSW, selection.SelectedExchangeAccount!.Value.exchange));
    }

    [Fact]
    public async Task Recent_trades_show_a_trade_on_the_selected_instrument()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        using var window = _desk.CreateScope();
        var selection = window.ServiceProvider.GetRequiredService<InstrumentSelectionService>();
        var recentTrades = window.ServiceProvider.GetRequiredService<RecentTradesViewModel>();
        // The widget follows the selection only while started, and it is stopped again at the end.
        await ((IDockableContent)recentTrades).StartAsync();

        await selection.Select(new InstrumentViewModel(spot, _desk.Get<IFavouriteInstrumentsService>()));
        await TradingDesk.Eventually(() => recentTrades.RecentTradesData?.SelectedInstrument?.SymbolSW == spot.SymbolSW, "The widget did not follow the selection.");
        // A positive quantity buys, which is why the trade looked for below is a Buy of 0.003.
        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = spot.SymbolSW, Quantity = 0.003m });

        await TradingDesk.Eventually(() => recentTrades.RecentTradesData!.Trades.Any(x => x is { Quantity: 0.003m, Side: BuySell.Buy }), "The trade was not shown.");
        await ((IDockableContent)recentTrades).StopAsync();
    }

    [Fact]
    public async Task The_header_ticker_shows_the_simulated_instruments_24h_change()
    {
        var (_, spot) = await _desk.GetSpot();
        // The ticker is built directly from the instrument rather than taken from the container.
        var ticker = new TickerInformationViewModel(new InstrumentViewModel(spot, _desk.Get<IFavouriteInstrumentsService>()));

        await TradingDesk.Eventually(() => ticker.PriceChange is not null, "The ticker showed no 24h change.");
        await ticker.DisposeAsync();
    }
}
