/*
 * Runs account jobs on a local Bybit server app that listens on a free port, with the engine's
 * Bybit REST and websocket addresses pointed at it. xUnit builds one server for the class and a
 * new test object for each test. Each test makes a fresh account on the server, adds its key to
 * the key file and loads it, then drives a view model and checks the server's state. The desk is
 * shared across the collection, so grids are stopped and dialog answers are set back to a plain
 * Yes in finally blocks.
 */
using BybitExchange;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Engine.Exchanges.Bybit;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.Positions;
using MITEVEX.ViewModels.ViewModels.WalletTransfers;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The Bybit stand-in on a free port of this machine, with the engine's Bybit base addresses
/// pointed at it.
/// </summary>
public sealed class BybitStandIn : IAsyncLifetime
{
    /// <summary>
    /// Null until InitializeAsync builds and starts the app. State reads the app's registered
    /// BybitState from its services.
    /// </summary>
    public WebApplication App { get; private set; } = null!;
    public BybitState State => App.Services.GetRequiredService<BybitState>();

    public async Task InitializeAsync()
    {
        // The port argument of 0 lets a free port be chosen, and PointAt reads the bound address
        // from App.Urls once the app has started.
        App = BybitExchangeApp.Build(["--port", "0"]);
        await App.StartAsync();
    }

    public void PointAt(IEngineSettingsService settingsService)
    {
        // Works on a clone and writes it back with UpdateTo, so the new addresses reach the engine
        // through the settings service.
        var settings = settingsService.GetEngineSettingsClone();
        settings.BybitRestBaseAddress = App.Urls.First();
        settings.BybitWebSocketBaseAddress = App.Urls.First().Replace("http://", "ws://");
        settingsService.UpdateTo(settings);
    }

    public async Task DisposeAsync() => await App.DisposeAsync();
}

/// <summary>
/// The jobs the simulated exchange has no part in, on a Bybit account of the stand-in: a
/// position's margin, transfers between wallets and to a sub-account, and the funding history;
/// and the trading jobs on a venue's own account instruments: the ticket and closing a position.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class BybitAccountTests : IClassFixture<BybitStandIn>
{
    private readonly TradingDesk _desk;
    private readonly BybitStandIn _bybit;

    public BybitAccountTests(TradingDesk desk, BybitStandIn bybit)
    {
        _desk = desk;
        _bybit = bybit;
        // Runs for every test, since each test gets a new object, and it writes the same addresses
        // again each time.
        bybit.PointAt(desk.Get<IEngineSettingsService>());
    }

    /// <summary>
    /// A new account on the stand-in, its key added to the key file and loaded through SubWay.
    /// </summary>
    private async Task<(BybitState.Account Account, BybitSWExchange Exchange)> LoadAccount(string marginMode = "REGULAR_MARGIN", int unifiedMarginStatus = 5)
    {
        // The mode and status are set on the server account before the key is loaded, so the desk
        // finds the account already in them.
        var apiKey = _bybit.State.AddAccount("job");
        (apiKey.Account.MarginMode, apiKey.Account.UnifiedMarginStatus) = (marginMode, unifiedMarginStatus);
        // The account uid in the name keeps each test's key distinct in the shared key file.
        var key = await _desk.Keys.AddKey(new ApiKeyFullDTO { ExchangeName = ExchangeName.Bybit, Site = TradingDesk.Site, AccountName = $"Bybit {apiKey.Account.Uid}", Id = apiKey.Key, Secret = apiKey.Secret });
        await _desk.SubWay.LoadKey(key);
        Assert.True(_desk.SubWay.TryGetSWExchangeInternal(key.UniqueId, out var exchange), "The Bybit key did not load.");
        // The tests read instruments and balances only once the exchange reports that it is fully
        // loaded, not as soon as LoadKey returns.
        await TradingDesk.Eventually(() => exchange.SWExchangeInfo.IsFullyLoadedAndReady, "The Bybit account did not finish loading.");
        return (apiKey.Account, (BybitSWExchange)exchange);
    }

    [Fact]
    public async Task Margin_is_added_to_an_isolated_position_through_the_positions_grids_adjust_margin_dialog()
    {
        // An account in isolated margin mode, as the user set it on the exchange.
        var (standIn, account) = await LoadAccount(marginMode: "ISOLATED_MARGIN");
        // From LoadAccount's tuple, standIn is the server's own account and account is the loaded
        // exchange. linear is the server's BTCUSDT instrument, used below to find the server-side
        // position.
        var linear = _bybit.State.FindInstrument("linear", "BTCUSDT")!;
        var perpetual = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT" && i.InstrumentKind == InstrumentKind.Perpetual);
        var grid = _desk.Get<PositionsGridViewModel>();
        await grid.InitializeAsync();
        var placed = await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = perpetual.SymbolSW, Quantity = 0.1m });
        // Looked up afresh on each call and matched by key and symbol, so rows from other tests'
        // accounts in the shared grid are passed over.
        SWPositionDTOViewModel? Row() => grid.DataGrid.Rows.FirstOrDefault(r => r.ApiKeyUniqueId == account.SWExchangeInfo.KeyDTO.UniqueId && r.SymbolSW.SymbolSW == perpetual.SymbolSW);
        await TradingDesk.Eventually(() => Row() is { CanAdjustMargin: true }, "The isolated position was not listed as adjustable.");

        // Other dialogs are answered Yes. The margin dialog is filled in and confirmed through its
        // own Yes command, as a user would, and null is returned.
        _desk.Dialogs.Answer = async dialog =>
        {
            if (dialog.Content is not AdjustPositionMarginViewModel margin)
                return DialogResult.Yes;
            // The user adds 100 USDT and confirms.
            (margin.IsIncreaseMarginSelected, margin.MarginAdjustmentAmount) = (true, 100m);
            await dialog.YesCommand.ExecuteAsync(null);
            return null;
        };
        try
        {
            grid.DataGrid.SelectSingle(Row()!);
            var adjust = (MenuItemViewModel)Row()!.BuildMenuItems(null!).Single(x => Equals(x.Header, "Adjust Margin"));
            // Dialogs shown by earlier tests stay in Shown, so only those after this count are
            // checked.
            var shownBefore = _desk.Dialogs.Shown.Count;
            adjust.Command!.Execute(null);

            var position = standIn.Positions.Values.Single(p => p.Instrument == linear);
            // The server records 100 of added margin on the isolated position once the dialog's
            // request arrives.
            await TradingDesk.Eventually(() => position.AddedMargin == 100m, "The margin was not added to the position.");
            Assert.Single(_desk.Dialogs.Shown.Skip(shownBefore), d => d.Content is AdjustPositionMarginViewModel);
        }
        finally
        {
            _desk.Dialogs.Answer = _ => Task.FromResult<DialogResult?>(DialogResult.Yes);
            await grid.StopAsync();
        }
    }

    [Fact]
    public async Task A_limit_ticket_on_the_Bybit_perpetual_can_trade_and_places_its_order_after_confirmation()
    {
        var (standIn, account) = await LoadAccount();
        // Taken from the venue-wide instrument list rather than the account's own. The assertion
        // below checks that the ticket still treats it as tradeable on the account.
        var perpetual = (await _desk.SubWay.GetBob(ExchangeName.Bybit, TradingDesk.Site)).GetSWInstruments().Single(i => i.SymbolExchange == "BTCUSDT" && i.InstrumentKind == InstrumentKind.Perpetual);
        var (window, ticket) = await _desk.OpenTicket(perpetual, account);
        using var _ = window;
        // The ticket's trade button shows only for an instrument the account can trade.
        Assert.Equal((true, false), (ticket.Tickets.TicketData!.SelectedInstrument!.IsAccountInstrument, ticket.Tickets.TicketData.SelectedInstrument.IsNotTradeableOnAccount));
        ticket.Tickets.SelectedTradeTicket = ticket.Tickets.TradeTickets.OfType<LimitOrderTicketViewModel>().Single();
        (ticket.Tickets.TicketData.SelectedBuySell, ticket.Tickets.TicketData.QuantityDefault, ticket.Tickets.TicketData.LimitPrice) = (BuySell.Buy, 0.01m, 50_000m);

        await ticket.TradeCommand.ExecuteAsync(null);

        // Passes once the server holds a linear order with exactly that price and quantity.
        await TradingDesk.Eventually(() => _bybit.State.Read(() => standIn.Orders.Any(o => o.Instrument.Category == "linear" && o.Price == 50_000m && o.Qty == 0.01m)), "The order did not reach the exchange.");
    }

    [Fact]
    public async Task A_Bybit_position_is_closed_at_market_from_the_positions_header()
    {
        var (standIn, account) = await LoadAccount();
        var perpetual = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT" && i.InstrumentKind == InstrumentKind.Perpetual);
        var grid = _desk.Get<PositionsGridViewModel>();
        await grid.InitializeAsync();
        // Places a 0.1 market order so the account has a position to close.
        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = perpetual.SymbolSW, Quantity = 0.1m });
        SWPositionDTOViewModel? Row() => grid.DataGrid.Rows.FirstOrDefault(r => r.ApiKeyUniqueId == account.SWExchangeInfo.KeyDTO.UniqueId && r.SymbolSW.SymbolSW == perpetual.SymbolSW);
        await TradingDesk.Eventually(() => Row() is not null, "The position was not listed.");
        try
        {
            // The header's Close Positions menu: Selected, then Market.
            grid.DataGrid.SelectSingle(Row()!);
            var header = Assert.IsType<PositionsTableHeaderViewModel>(grid.DataGrid.HeaderContent);
            var selected = (MenuItemViewModel)header.ClosePositions.ClosePositionsMenu.Single(x => Equals(x.Header, "Selected"));
            // Selected, then its Market sub-item, whose command runs with the item's own
            // parameter.
            var market = selected.MenuItems!.OfType<MenuItemViewModel>().Single(x => Equals(x.Header, "Market"));
            market.Command!.Execute(market.CommandParameter);

            // All is also true when no linear position is left, so a removed position and one of
            // size 0 both count as closed.
            await TradingDesk.Eventually(() => _bybit.State.Read(() => standIn.Positions.Values.All(p => p.Instrument.Category != "linear" || p.Size == 0m)), "The position was not closed.");
        }
        finally
        {
            await grid.StopAsync();
        }
    }

    [Fact]
    public async Task The_sub_account_transfer_dialog_moves_a_coin_from_the_main_account_to_a_sub_account()
    {
        var (standIn, account) = await LoadAccount();
        // A sub-member whose uid is 500,000 above the main account's, parsed as a number and
        // stored as a string. For example, a main uid of 1000 gives 501000.
        var sub = new BybitState.Account { Uid = (long.Parse(standIn.Uid) + 500_000).ToString(), Username = "sub" };
        standIn.SubMembers.Add(sub);

        // As the balances grid's "Sub-Account Transfer" item opens it for the USDT row.
        var transfer = new SubAccountTransferViewModel(_desk.Get<ITheCurrencyConverter>());
        ((IServiceTarget)transfer).RegisterService(typeof(IOverlayDialogService), _desk.Dialogs, null);
        // Opens the dialog for this key's unified USDT balance. The settle step waits for the from
        // account, the to account and the coin to be filled in, and puts ErrorText in the failure
        // message.
        transfer.SetSpecificDetails(account.SWExchangeInfo.KeyDTO.UniqueId, ExchangeInstrumentKind.Unified, "USDT");
        await TradingDesk.Settled(transfer, () => transfer.FromAccount?.SelectedInstrumentKind != null && transfer.ToAccount?.SelectedInstrumentKind != null && transfer.Coin?.Name == "USDT",
            () => $"No transfer was offered: {transfer.ErrorText}");
        Assert.Equal(("Main Account", $"sub | {sub.Uid}"), (transfer.FromAccount!.AccountName, transfer.ToAccount!.AccountName));

        transfer.TransferAmount = 250m;
        await transfer.TransferCommand.ExecuteAsync(null);

        Assert.Equal("Transfer Successful", transfer.TransferStatus);
        var wallets = _bybit.State.Read(() => (standIn.Unified["USDT"], sub.Fund.GetValueOrDefault("USDT") + sub.Unified.GetValueOrDefault("USDT")));
        // Starting from the 100,000 USDT the assertion takes as the main unified balance, moving
        // 250 leaves 99,750. The sub's fund and unified balances are summed, so either wallet may
        // receive the 250.
        Assert.Equal((100_000m - 250m, 250m), wallets);
        transfer.Dispose();
    }

    [Fact]
    public async Task The_internal_transfer_dialog_moves_a_coin_from_the_unified_wallet_to_the_contract_wallet()
    {
        // A unified 1.0 account, which keeps a contract wallet beside its unified one.
        var (standIn, account) = await LoadAccount(unifiedMarginStatus: 3);

        // As the balances grid's "Internal Transfer" item opens it for the BTC row.
        var transfer = new InternalTransferViewModel(_desk.Get<ITheCurrencyConverter>());
        ((IServiceTarget)transfer).RegisterService(typeof(IOverlayDialogService), _desk.Dialogs, null);
        transfer.SetSpecificDetails(account.SWExchangeInfo.KeyDTO.UniqueId, ExchangeInstrumentKind.Unified, "BTC");
        await TradingDesk.Settled(transfer, () => (transfer.FromInstrument, transfer.ToInstrument, transfer.Coin?.Name) == (ExchangeInstrumentKind.Unified, ExchangeInstrumentKind.InverseDerivative, "BTC"),
            () => $"No transfer was offered: {transfer.ErrorText}");

        transfer.TransferAmount = 0.25m;
        await transfer.TransferCommand.ExecuteAsync(null);

        Assert.Equal(("Transfer Successful", ""), (transfer.TransferStatus, transfer.TransferErrorMessage));
        // From the 1.0 BTC the assertion implies, moving 0.25 leaves 0.75 in unified and 0.25 in
        // contract.
        Assert.Equal((0.75m, 0.25m), _bybit.State.Read(() => (standIn.Unified["BTC"], standIn.Contract["BTC"])));
        transfer.Dispose();
    }

    [Fact]
    public async Task The_funding_history_lists_the_rate_the_perpetual_settled()
    {
        var bob = await _desk.SubWay.GetBob(ExchangeName.Bybit, TradingDesk.Site);
        var perpetual = bob.GetSWInstruments().Single(i => i.SymbolExchange == "BTCUSDT" && i.InstrumentKind == InstrumentKind.Perpetual);
        // Settles funding on the server's BTCUSDT linear instrument and returns its time in Unix
        // milliseconds together with the rate.
        var (time, rate) = _bybit.State.SettleFunding(_bybit.State.FindInstrument("linear", "BTCUSDT")!);

        // As the DMA window's ticker header opens it for its instrument.
        using var history = new HistoricalFundingViewModel(new InstrumentViewModel(perpetual, _desk.Get<IFavouriteInstrumentsService>()));

        await TradingDesk.Eventually(() => history.DataGrid.Rows.Any(), "The settled rate was not listed.");
        var row = Assert.Single(history.DataGrid.Rows.OfType<VirtualGrid.Common.IRowViewModel>().Select(r => r.Model).OfType<SWHistoricalFundingRateDTO>());
        // The row's time is a UTC DateTime, so the milliseconds are converted before comparing.
        Assert.Equal((rate, DateTimeOffset.FromUnixTimeMilliseconds(time).UtcDateTime), (row.FundingRate, row.TimestampUTC));
        // Last is waited on by itself rather than assumed from the rows.
        await TradingDesk.Eventually(() => history.Last.FundingRate == rate, "The last rate was not shown.");
    }
}
