/*
 * Each test drives the DMA window's trade ticket on the shared TradingDesk fixture. It loads the
 * halted simulated BTC/USDT pair and a new account, opens the ticket in its own window scope,
 * picks a sub-ticket, fills in its fields and runs its command. Dialogs shown go into the
 * fixture's Dialogs.Shown, so a test counts Shown before the command and inspects only what was
 * added after it. Orders and algos appear from engine threads, so results are polled with
 * TradingDesk.Eventually. Tests that change settings restore the earlier clone in finally, because
 * DesktopServices is static and shared by every test.
 */
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The DMA window's trade ticket, made in the window's own scope with its overlay dialogs: its
/// order tickets (limit, market, quick trade) placing their orders after the trade confirmation,
/// and each algo ticket starting its algo after the algo confirmation.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class TradeTicketTests
{
    /// <summary>
    /// One TradingDesk is built for the whole TradingDeskCollection and handed to each test class
    /// in it, so its services and loaded accounts outlive a single test.
    /// </summary>
    private readonly TradingDesk _desk;

    public TradeTicketTests(TradingDesk desk)
    {
        _desk = desk;
    }

    [Fact]
    public async Task A_limit_ticket_places_its_order_after_confirmation_and_it_shows_in_open_orders()
    {
        // GetSpot halts simulation trading on every simulated instrument, so only the market
        // maker's resting quotes and the tests' own accounts trade.
        var (_, spot) = await _desk.GetSpot();
        // Each call makes a new account with its own key, so order and algo lookups filtered by
        // that key's UniqueId never match earlier tests' activity.
        var account = await _desk.LoadAccount();
        var orders = _desk.Get<OrdersDTOSource>();
        var (window, ticket) = await _desk.OpenTicket(spot, account);
        // Disposing the scope at the end of the test releases the window's scoped services and
        // what it resolved for this ticket.
        using var _ = window;
        ticket.Tickets.SelectedTradeTicket = ticket.Tickets.TradeTickets.OfType<LimitOrderTicketViewModel>().Single();
        ticket.Tickets.TicketData!.SelectedBuySell = BuySell.Buy;
        ticket.Tickets.TicketData.QuantityDefault = 0.01m;
        ticket.Tickets.TicketData.LimitPrice = 1000m;

        // Only dialogs added after this count are checked, so Assert.Single requires the command
        // to show exactly one dialog.
        var shownBefore = _desk.Dialogs.Shown.Count;
        await ticket.TradeCommand.ExecuteAsync(null);

        Assert.Single(_desk.Dialogs.Shown.Skip(shownBefore));
        // IsActive with the exact price and quantity picks out the resting limit order of this
        // account among every account's open orders.
        await TradingDesk.Eventually(() => orders.Cache.Items.Any(o => o.ApiKeyUniqueId == account.SWExchangeInfo.KeyDTO.UniqueId
            && o is { IsActive: true, Price: 1000m, QuantityExchange: 0.01m }), "The placed order was not in open orders.");
    }

    [Fact]
    public async Task A_market_ticket_buys_at_the_market_makers_offer_after_confirmation()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        var (window, ticket) = await _desk.OpenTicket(spot, account);
        using var _ = window;
        ticket.Tickets.SelectedTradeTicket = ticket.Tickets.TradeTickets.OfType<MarketOrderTicketViewModel>().Single();
        ticket.Tickets.TicketData!.SelectedBuySell = BuySell.Buy;
        ticket.Tickets.TicketData.QuantityDefault = 0.01m;

        var shownBefore = _desk.Dialogs.Shown.Count;
        await ticket.TradeCommand.ExecuteAsync(null);

        Assert.Single(_desk.Dialogs.Shown.Skip(shownBefore));
        // The failure message is built when Eventually is called, so it lists the account's orders
        // as they stood then, not at the timeout.
        await TradingDesk.Eventually(() => account.GetOrders().Any(o => o is { OrderType: OrderType.Market, OrderState: OrderState.Filled, QuantityExchange: 0.01m }),
            "The market order did not fill: " + string.Join(" | ", account.GetOrders().Select(o => $"{o.OrderType} {o.OrderState} {o.QuantityExchange} {o.Price}")));
    }

    [Fact]
    public async Task The_quick_trade_ticket_places_a_post_only_bid_at_the_best_bid_after_confirmation()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        var (window, ticket) = await _desk.OpenTicket(spot, account);
        using var _ = window;
        var quick = ticket.Tickets.TradeTickets.OfType<QuickTradeTicketViewModel>().Single();
        ticket.Tickets.SelectedTradeTicket = quick;
        ((IServiceTarget)quick).RegisterService(typeof(IOverlayDialogService), _desk.Dialogs, OverlayScope.Order);
        ticket.Tickets.TicketData!.QuantityDefault = 0.01m;
        // BestBid arrives from the book feed after the ticket opens, and reading .Value before
        // that would throw on null.
        await TradingDesk.Eventually(() => ticket.Tickets.TicketData.BestBid is > 0, "The ticket has no best bid.");
        decimal bid = ticket.Tickets.TicketData.BestBid!.Value;

        var shownBefore = _desk.Dialogs.Shown.Count;
        await quick.PlaceBidCommand.ExecuteAsync(0);

        Assert.Single(_desk.Dialogs.Shown.Skip(shownBefore));
        // The order must rest Open at exactly the bid read before placing, so a bid that crossed
        // and filled, or was repriced, fails.
        await TradingDesk.Eventually(() => account.GetOrders().Any(o => o is { OrderState: OrderState.Open, QuantityExchange: 0.01m } && o.Price == bid),
            $"The bid does not rest at the best bid {bid}: " + string.Join(" | ", account.GetOrders().Select(o => $"{o.OrderType} {o.OrderState} {o.QuantityExchange} {o.Price}")));
    }

    [Fact]
    public async Task The_limit_tickets_price_picker_drops_the_row_of_a_pricing_increment_removed_in_settings()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        var (window, ticket) = await _desk.OpenTicket(spot, account);
        using var _ = window;
        var limit = ticket.Tickets.TradeTickets.OfType<LimitOrderTicketViewModel>().Single();
        // The clone is the baseline that finally writes back, whatever the steps in between did.
        var before = DesktopServices.UISettingsService.GetUISettingsClone();
        try
        {
            // The with expression copies the settings record and changes only the increment list.
            await DesktopServices.UISettingsService.UpdateTo(before with { PricingWidgetIncrement = [0.001m, 0.002m, 0.005m] });
            // The picker keeps one bid row per increment, so three increments give three rows.
            await TradingDesk.Eventually(() => limit.LimitPriceViewModel.Bids.Count == 3, "The picker did not show the three increments.");

            await DesktopServices.UISettingsService.UpdateTo(before with { PricingWidgetIncrement = [0.001m, 0.002m] });
            // Both sides must shrink, so a stale offer row for the removed 0.005 increment also
            // fails the test.
            await TradingDesk.Eventually(() => limit.LimitPriceViewModel is { Bids.Count: 2, Offers.Count: 2 }, "The picker kept the removed increment's row.");
        }
        finally
        {
            await DesktopServices.UISettingsService.UpdateTo(before);
        }
    }

    /// <summary>
    /// The theory runs once per listed algo, each on a new account and a new window.
    /// </summary>
    [Theory]
    [InlineData(ExecutionAlgoName.SmartTWAP)]
    [InlineData(ExecutionAlgoName.AdaptiveChase)]
    [InlineData(ExecutionAlgoName.LimitChase)]
    [InlineData(ExecutionAlgoName.TimeSlice)]
    [InlineData(ExecutionAlgoName.WickCatcher)]
    [InlineData(ExecutionAlgoName.Iceberg)]
    [InlineData(ExecutionAlgoName.Swarm)]
    [InlineData(ExecutionAlgoName.Scale)]
    [InlineData(ExecutionAlgoName.POV)]
    public async Task An_algo_ticket_starts_its_algo_after_confirmation(ExecutionAlgoName algoName)
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        var (window, ticket) = await _desk.OpenTicket(spot, account);
        using var _ = window;
        // The limit price and the scale bounds below are derived from this bid, so it must be
        // known first.
        await TradingDesk.Eventually(() => ticket.Tickets.TicketData!.BestBid is > 0, "The ticket has no best bid.");
        var data = ticket.Tickets.TicketData!;
        decimal bid = data.BestBid!.Value;
        // The default arm matches POVTicketViewModel, and POV is the only listed name left for it.
        ticket.Tickets.SelectedTradeTicket = ticket.Tickets.TradeTickets.Single(t => algoName switch
        {
            ExecutionAlgoName.SmartTWAP => t is SmartTWAPTicketViewModel,
            ExecutionAlgoName.AdaptiveChase => t is AdaptiveChaseTicketViewModel,
            ExecutionAlgoName.LimitChase => t is LimitChaseTicketViewModel,
            ExecutionAlgoName.TimeSlice => t is TimeSliceTicketViewModel,
            ExecutionAlgoName.WickCatcher => t is WickCatcherTicketViewModel,
            ExecutionAlgoName.Iceberg => t is IcebergTicketViewModel,
            ExecutionAlgoName.Swarm => t is SwarmTicketViewModel,
            ExecutionAlgoName.Scale => t is ScaleTicketViewModel,
            _ => t is POVTicketViewModel,
        });
        // As the ticket's view registers the window's overlay for it.
        ((IServiceTarget)ticket.Tickets.SelectedTradeTicket).RegisterService(typeof(IOverlayDialogService), _desk.Dialogs, null);
        data.SelectedBuySell = BuySell.Buy;
        data.QuantityDefault = 0.2m;
        // Math.Round to whole units with banker's rounding, e.g. a bid of 61234.5 gives 55111.05
        // and then 55111.
        data.LimitPrice = Math.Round(bid * 0.9m);
        // Only the sub-ticket picked above is given its own fields; the shared quantity, side and
        // limit price are already set.
        switch (ticket.Tickets.SelectedTradeTicket)
        {
            case IcebergTicketViewModel iceberg:
                iceberg.ClipHelper.NumberOfClips = 2;
                break;
            case SwarmTicketViewModel swarm:
                swarm.ClipHelper.NumberOfClips = 2;
                break;
            case TimeSliceTicketViewModel timeSlice:
                timeSlice.ClipHelper.NumberOfClips = 2;
                timeSlice.TotalTimeSpan = TimeSpan.FromMinutes(10);
                break;
            case SmartTWAPTicketViewModel twap:
                twap.TotalTimeSpan = TimeSpan.FromMinutes(10);
                break;
            case AdaptiveChaseTicketViewModel adaptiveChase:
                // The preset distance is converted from the bid after the ticket opens, as the user sees it filled in.
                await TradingDesk.Eventually(() => adaptiveChase.ChaseDistance?.ValueInDefaultCurrency is > 0, "The chase distance was not filled in.");
                break;
            case WickCatcherTicketViewModel wickCatcher:
                (wickCatcher.StalkDistance, wickCatcher.StalkSpeed) = (0.01m, 5m);
                break;
            case LimitChaseTicketViewModel limitChase:
                // 1 % in the ticket's (0-5%) box.
                (limitChase.ChaseDistance, limitChase.ChaseSpeed) = (0.01m, 5m);
                break;
            case POVTicketViewModel pov:
                (pov.ParticipationRate, pov.Candence) = (0.1m, 10m);
                break;
            case ScaleTicketViewModel scale:
                scale.ClipHelper.NumberOfClips = 2;
                // For a bid of 60000 the bounds are 57000 and 54000, so the upper bound stays
                // above the lower.
                scale.UpperPriceBound = Math.Round(bid * 0.95m);
                scale.LowerPriceBound = Math.Round(bid * 0.9m);
                break;
        }

        var manager = _desk.Get<IExecutionAlgoManager>();
        var shownBefore = _desk.Dialogs.Shown.Count;
        await ticket.TradeCommand.ExecuteAsync(null);

        // SingleOrDefault throws InvalidOperationException if two algos carry this key, which
        // Eventually counts as not yet true rather than a failure.
        ISessionAlgo? Started() => manager.GetSessionAlgos().SingleOrDefault(a => a.GetParamsBase().ApiKeyDTO?.UniqueId == account.SWExchangeInfo.KeyDTO.UniqueId);
        // The message names the ticket's validation error and each new dialog's title and text, as
        // they stood when the wait began.
        await TradingDesk.Eventually(() => Started()?.GetAlgoInfo() is { State: AlgorithmState.Running } info && info.AlgoName == algoName,
            $"No {algoName} algo runs: {ticket.Tickets.SelectedTradeTicket.ValidationErrorMessage} {string.Join(" | ", _desk.Dialogs.Shown.Skip(shownBefore).Select(d => d.Title + ": " + (d.Content as TextMessageViewModel)?.TextMessage))}");
        // One tuple comparison checks side, total quantity and symbol together.
        Assert.Equal((OrderSide.Buy, 0.2m, spot.SymbolSW), (Started()!.GetParamsBase().OrderSide, Started()!.GetParamsBase().TotalOrderQuantity, Started()!.GetParamsBase().SymbolSW));
        Assert.Contains(_desk.Dialogs.Shown.Skip(shownBefore), d => d.Content is ViewModels.DMA.TradeConfirmation.TradeConfirmationViewModel);
        // Stopping it ends the running algo before the next test uses the same shared fixture.
        await Started()!.Stop(AlgorithmStopReason.StoppedByManual);
    }

    [Fact]
    public async Task The_smart_twap_descriptions_clock_stops_when_its_dialog_closes()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        var (window, ticket) = await _desk.OpenTicket(spot, account);
        using var _ = window;
        ticket.Tickets.SelectedTradeTicket = ticket.Tickets.TradeTickets.OfType<SmartTWAPTicketViewModel>().Single();

        // The dialog stand-in closes the description at once.
        await ticket.Tickets.ShowTicketDescriptionCommand.ExecuteAsync(null);
        // The cast throws if the last shown dialog holds anything but the SmartTWAP description.
        var info = (AlgoInfoSmartTWAPViewModel)_desk.Dialogs.Shown.Last().Content;
        var shown = info.Tn;
        // Tn is read after the dialog has closed; 1.5 seconds is longer than a one-second tick, so
        // a clock still running would have moved it.
        await Task.Delay(1500);

        Assert.Equal(shown, info.Tn);
    }

    [Fact]
    public async Task A_wick_catcher_ticket_closed_with_a_clip_size_change_pending_does_not_take_it()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        var (window, ticket) = await _desk.OpenTicket(spot, account);
        using var _ = window;
        var wickCatcher = ticket.Tickets.TradeTickets.OfType<WickCatcherTicketViewModel>().Single();
        var service = DesktopServices.TradingDefaultsSettingsService;
        var before = service.GetTradingDefaultsClone();
        // RunContinuationsAsynchronously keeps the waiting test from running inline inside the
        // settings service's notification callback.
        var notified = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task OnChanged(TradingDefaultsSettingsDTO settings)
        {
            notified.TrySetResult();
            return Task.CompletedTask;
        }
        service.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, OnChanged);
        try
        {
            // The ticket applies settings once a second, and closes before it does.
            await service.UpdateTo(before with { WickCatcherMinClipSize = before.WickCatcherMinClipSize + 0.1m });
            // The notification shows the new minimum clip size was published; the 20 ms pause
            // stays well inside the ticket's one-second apply interval, so disposal comes first.
            await notified.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await Task.Delay(20);
            wickCatcher.Dispose();
            // The value right after disposal is the baseline; a ticket that still applied the
            // pending change would differ from it 1.5 seconds later.
            var shown = wickCatcher.MinClipSize.PercentageOfTotalQuantity;
            await Task.Delay(1500);

            Assert.Equal(shown, wickCatcher.MinClipSize.PercentageOfTotalQuantity);
        }
        finally
        {
            // Unsubscribing before restoring keeps the restore from calling OnChanged, and later
            // tests see the original defaults.
            service.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnChanged);
            await service.UpdateTo(before);
        }
    }

    [Fact]
    public async Task A_limit_chase_ticket_refuses_a_distance_beyond_its_five_percent_range()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        var (window, ticket) = await _desk.OpenTicket(spot, account);
        using var _ = window;
        var limitChase = ticket.Tickets.TradeTickets.OfType<LimitChaseTicketViewModel>().Single();
        ticket.Tickets.SelectedTradeTicket = limitChase;
        ticket.Tickets.TicketData!.SelectedBuySell = BuySell.Buy;
        ticket.Tickets.TicketData.QuantityDefault = 0.2m;
        (limitChase.ChaseDistance, limitChase.ChaseSpeed) = (0.06m, 5m);

        // A 0.06 distance is 6 %, above the 0-5 % range, so the ticket yields no action and marks
        // the distance invalid.
        var (isValid, action) = await limitChase.TryGetTradeAction();

        Assert.False(isValid);
        Assert.Null(action);
        Assert.False(limitChase.IsChaseDistanceValid);
    }
}
