/*
 * A quick-trade order ticket that places orders from its own buttons rather than through the
 * shared trade-action flow. Each button command picks a side, and for limit orders a price,
 * time-in-force and post-only flag, then builds an order through TryGetMarketOrderTradeAction or
 * TryGetLimitOrderTradeAction. Those helpers check the account instrument, the account and the
 * quantity, and return null when a check fails. ConfirmAndPlaceOrder may show a confirmation
 * dialog, depending on the UI settings, and then sends one order or a batch through the selected
 * account. The constructor wires observables for instrument minimums and order-side labels and
 * subscribes to UI settings changes, which Dispose undoes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using ReactiveUI.Binding;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

public partial class QuickTradeTicketViewModel : OrderTicketViewModelBase
{
    /// <summary>
    /// Starts as true, but the constructor overwrites it at once from the current UI settings
    /// through OnSettingsChanged.
    /// </summary>
    [ObservableProperty]
    private bool isSimpleQuickTrade = true;
    /// <summary>
    /// Holds the label for the buy side, which is TicketData.GetOrderSide(BuySell.Buy) split on
    /// capital letters and recomputed each time _orderSideObservable emits.
    /// </summary>
    [ObservableProperty]
    public partial string BuyOrderSideText { get; private set; }
    [ObservableProperty]
    public partial string SellOrderSideText { get; private set; }

    public override TradeTicketType TicketType => TradeTicketType.QuickTrade;
    public override OrderCreationSource? TicketCreationSource => OrderCreationSource.QuickTrade;
    /// <summary>
    /// The ticket has its own trade buttons, so the SetupFromTradeAction and TryGetTradeAction
    /// overrides below throw rather than take part in the shared flow.
    /// </summary>
    public override bool HasOwnTradeButtons => true;
    /// <summary>
    /// Set once in the constructor from GetInfoMessage and never changed afterwards.
    /// </summary>
    public override string TicketDescription { get; }

    public QuickTradeTicketViewModel(TicketDataViewModel ticketData, TicketsPurpose purpose) : base(ticketData, purpose)
    {
        TicketDescription = GetInfoMessage();

        // The ticket is enabled only for the Order purpose.
        IsTicketEnabledForPurpose = purpose == TicketsPurpose.Order;

        // WhereNotNull drops a null ticket data or a null instrument, so the previous minimum
        // value and quantity stay in place until a real instrument arrives.
        this.WhenAnyValue(x => x.TicketData)
            .Select(x => x?.SelectedInstrument?.Instrument)
            .WhereNotNull()
            .Do(x =>
            {
                MinOrderValue = x.MinValue;
                MinOrderQuantity = x.MinQuantity;
            })
            .Subscribe()
            .DisposeWith(_disposable);

        // The emitted value is ignored; each emission recomputes both side labels from TicketData.
        _orderSideObservable.Do(x =>
        {
            BuyOrderSideText = TicketData.GetOrderSide(BuySell.Buy).SeparateOnCapitalLetters();
            SellOrderSideText = TicketData.GetOrderSide(BuySell.Sell).SeparateOnCapitalLetters();
        })
        .Subscribe().DisposeWith(_disposable);

        // The settings are applied from a clone before subscribing, so IsSimpleQuickTrade matches
        // the current settings straight away. The subscription must be removed in Dispose.
        UISettingsDTO uiSettingsDTO = DesktopServices.UISettingsService.GetUISettingsClone();
        OnSettingsChanged(uiSettingsDTO);
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, OnSettingsChanged);
    }

    public override void SetupFromTradeAction(TradeAction tradeAction)
    {
        throw new NotImplementedException("\"SetupFromTradeAction\" shouldn't be called as quick trade ticket has its own trading buttons");
    }

    public override Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction()
    {
        throw new NotImplementedException("\"TryGetTradeAction\" shouldn't be called as quick trade ticket has its own trading buttons");
    }

    private string GetInfoMessage()
    {
        string message = "\"Lift Offer\" is to enter an immediate-or-cancel BUY limit order at a price level equivalent to the prevailing best offer price."
            + Environment.NewLine + Environment.NewLine +
            "\"Place Bid\" is to enter a post-only BUY limit order at a price level equivalent to the prevailing best bid price." + Environment.NewLine + Environment.NewLine +
            "\"Hit Bid\" is to enter an immediate-or-cancel SELL limit order at a price level equivalent to the prevailing best bid price." + Environment.NewLine + Environment.NewLine +
            "\"Place Offer\" is to enter a post-only SELL limit order at a price level equivalent to the prevailing best offer price.";
        return message;
    }

    [RelayCommand]
    private async Task MarketBuy()
    {
        try
        {
            // A null result means the account instrument, the account or the quantity check
            // failed, and nothing is placed.
            var tradeAction = await TryGetMarketOrderTradeAction(BuySell.Buy);
            if (tradeAction == null)
                return;

            await ConfirmAndPlaceOrder(tradeAction);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown, so the command itself completes normally.
            await GlobalServices.Logger.Error_UI(ex, nameof(MarketBuy));
        }
    }

    [RelayCommand]
    private async Task MarketSell()
    {
        try
        {
            var tradeAction = await TryGetMarketOrderTradeAction(BuySell.Sell);
            if (tradeAction == null)
                return;

            await ConfirmAndPlaceOrder(tradeAction);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(MarketSell));
        }
    }

    [RelayCommand]
    private async Task HitBid(int offset)
    {
        try
        {
            // The price is the best bid moved by offset price increments. For example, a best bid
            // of 100.5, an increment of 0.5 and an offset of -2 give 99.5. When BestBid is null,
            // GetValueOrDefault makes the base 0.
            var price = TicketData.BestBid.GetValueOrDefault() + offset * TicketData.IncrementsSizePrice;
            // Hitting the bid is an immediate-or-cancel sell that is not post-only.
            var tradeAction = await TryGetLimitOrderTradeAction(BuySell.Sell, price, TimeInForce.Immediate_Or_Cancel, false);
            if (tradeAction == null)
                return;

            await ConfirmAndPlaceOrder(tradeAction);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(HitBid));
        }
    }

    [RelayCommand]
    private async Task LiftOffer(int offset)
    {
        try
        {
            // The same price arithmetic applies on the offer side. For example, a best offer of
            // 101, an increment of 0.5 and an offset of 1 give 101.5, sent as an
            // immediate-or-cancel buy.
            var price = TicketData.BestOffer.GetValueOrDefault() + offset * TicketData.IncrementsSizePrice;
            var tradeAction = await TryGetLimitOrderTradeAction(BuySell.Buy, price, TimeInForce.Immediate_Or_Cancel, false);
            if (tradeAction == null)
                return;

            await ConfirmAndPlaceOrder(tradeAction);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(LiftOffer));
        }
    }

    [RelayCommand]
    private async Task PlaceBid(int offset)
    {
        try
        {
            // The price is the unadjusted best bid, sent as a post-only buy with TimeInForce.Post.
            var tradeAction = await TryGetLimitOrderTradeAction(BuySell.Buy, TicketData.BestBid.GetValueOrDefault(), TimeInForce.Post, true);
            if (tradeAction == null)
                return;

            await ConfirmAndPlaceOrder(tradeAction);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(PlaceBid));
        }
    }

    [RelayCommand]
    private async Task PlaceOffer(int offset)
    {
        try
        {
            // The price is the unadjusted best offer, sent as a post-only sell with
            // TimeInForce.Post.
            var tradeAction = await TryGetLimitOrderTradeAction(BuySell.Sell, TicketData.BestOffer.GetValueOrDefault(), TimeInForce.Post, true);
            if (tradeAction == null)
                return;

            await ConfirmAndPlaceOrder(tradeAction);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(PlaceOffer));
        }
    }

    private async Task ConfirmAndPlaceOrder(PlaceOrderTradeActionWithCorrectlySizedOrders placeOrderTradeAction)
    {
        // The settings are read fresh on every trade, so turning the confirmation off in the
        // dialog takes effect on the next click.
        var showConfirmationMessage = DesktopServices.UISettingsService.GetUISettingsClone().ConfirmQuickTrade;
        if (showConfirmationMessage)
        {
            // When no overlay dialog service is available, the order goes out without
            // confirmation.
            var overlayDialogService = GetService<IOverlayDialogService>(OverlayScope.Order);

            if (overlayDialogService != null)
            {
                TradeConfirmationViewModel confirmTradeAction = new(placeOrderTradeAction);
                // The settings property name is passed so the dialog's "don't show again" option
                // can turn off ConfirmQuickTrade. Any result other than Yes cancels the order.
                var result = await overlayDialogService.ShowOptionalConfirmationDialog(null, confirmTradeAction, nameof(UISettingsDTO.ConfirmQuickTrade), "Don't show on quick trade again");
                // The confirmation view model is disposed as soon as the dialog returns, before
                // the result is checked.
                confirmTradeAction.Dispose();
                if (result != DialogResult.Yes) return;
            }
        }

        // The correctly sized orders are sent here, not the order built by the helper.
        await PlaceOrders(placeOrderTradeAction.CorrectlySizedOrders);
    }

    private Task PlaceOrders(List<SWPlaceOrder> placeOrders)
    {
        // With no selected account, nothing is sent and a completed task is returned.
        if (TicketData?.SelectedAccount is null)
            return Task.CompletedTask;

        // Exactly one order goes through PlaceOrder; any other count, including zero, goes to
        // PlaceBatchOrder.
        if (placeOrders.Count == 1)
            return TicketData.SelectedAccount.PlaceOrder(placeOrders.First());

        return TicketData.SelectedAccount.PlaceBatchOrder(placeOrders);
    }

    /// <summary>
    /// Returns a task only to fit the settings-change callback; the update itself is synchronous.
    /// </summary>
    private Task OnSettingsChanged(UISettingsDTO dto)
    {
        IsSimpleQuickTrade = dto.IsSimpleQuickTradingView;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The checks run in order: account instrument, then account, then quantity. The first failure
    /// returns null before any order is built.
    /// </summary>
    private async Task<PlaceOrderTradeActionWithCorrectlySizedOrders?> TryGetMarketOrderTradeAction(BuySell buySell)
    {
        var instrumentsAccount = await TryGetAccountInstrument();

        if (instrumentsAccount is null)
            return null;

        var account = await TryGetAccount();

        if (account is null)
            return null;

        var quantity = GetQuantityToTrade(buySell);

        if (!ValidateQuantity(quantity))
            return null;

        var orderSide = TicketData.GetOrderSide(buySell);

        // The margin mode is the account instrument's own only when it is required; otherwise it
        // is Isolated.
        var marketOrder = new SWPlaceMarketOrder
        {
            Quantity = quantity,
            SymbolSW = instrumentsAccount.SymbolSW,
            OrderSide = orderSide,
            MarginMode = instrumentsAccount.MarginModeRequired ? instrumentsAccount.MarginMode : MarginMode.Isolated
        };

        marketOrder.AddOrderCreationSource(OrderCreationSource.OrderTicket_QuickTrade);

        // The sized orders are kept together with the original order in the trade action, and
        // ConfirmAndPlaceOrder sends only the sized ones.
        var correctlySizedOrders = await TicketData.GetCorrectlySizedOrders(marketOrder);

        return new PlaceOrderTradeActionWithCorrectlySizedOrders(account.SWExchangeInfo.KeyDTO, instrumentsAccount, marketOrder, correctlySizedOrders);
    }

    /// <summary>
    /// Follows the same checks and order of steps as the market version, and also sets the price,
    /// time-in-force and post-only flag from the caller.
    /// </summary>
    private async Task<PlaceOrderTradeActionWithCorrectlySizedOrders?> TryGetLimitOrderTradeAction(BuySell buySell, decimal price, TimeInForce tif, bool postOnly)
    {
        var instrumentsAccount = await TryGetAccountInstrument();

        if (instrumentsAccount is null)
            return null;

        var account = await TryGetAccount();

        if (account is null)
            return null;

        var quantity = GetQuantityToTrade(buySell);

        if (!ValidateQuantity(quantity))
            return null;

        var orderSide = TicketData.GetOrderSide(buySell);

        var limitOrder = new SWPlaceLimitOrder
        {
            Quantity = quantity,
            SymbolSW = instrumentsAccount.SymbolSW,
            OrderSide = orderSide,
            MarginMode = instrumentsAccount.MarginModeRequired ? instrumentsAccount.MarginMode : MarginMode.Isolated,
            Price = price,
            TimeInForce = tif,
            PostOnly = postOnly
        };

        limitOrder.AddOrderCreationSource(OrderCreationSource.OrderTicket_QuickTrade);

        var correctlySizedOrders = await TicketData.GetCorrectlySizedOrders(limitOrder);

        return new PlaceOrderTradeActionWithCorrectlySizedOrders(account.SWExchangeInfo.KeyDTO, instrumentsAccount, limitOrder, correctlySizedOrders);
    }

    public override void Dispose()
    {
        // Removes the same OnSettingsChanged delegate that the constructor registered, before the
        // base class disposes its subscriptions.
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnSettingsChanged);
        base.Dispose();
    }
}
