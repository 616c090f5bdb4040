/*
 * Keeps a limit-order ticket in step with the selected instrument, and turns the ticket's inputs
 * into a limit order ready to submit. The constructor sets up reactive subscriptions, each
 * disposed with _disposable. A change of instrument rebuilds the price picker and the
 * time-in-force list. The instrument and the chosen time in force together set the size limits and
 * whether post-only and reduce-only are offered. The first best bid fills an empty limit price,
 * and the order side plus the price make up the trade button text. TryGetTradeAction validates the
 * inputs and wraps the order together with its split, correctly sized orders.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UIModels;
using MITEVEX.ViewModels.ViewModels.PriceNVC;
using MITEVEX.WebService.Models;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

public partial class LimitOrderTicketViewModel : OrderTicketViewModelBase
{
    public override TradeTicketType TicketType => TradeTicketType.LimitOrder;

    public override OrderCreationSource? TicketCreationSource => default;

    [ObservableProperty] private bool _isPostOnly;
    public string PostOnlyInformation { get; } = "Places a post only order.";

    [ObservableProperty] public partial PricePickerViewModel LimitPriceViewModel { get; private set; }
    [ObservableProperty] public partial bool IsLimitPriceValid { get; private set; }

    [ObservableProperty] public partial TimeInForce SelectedTimeInForce { get; set; }
    public ObservableCollection<TimeInForce> TimeInForces { get; } = new();

    public override bool HasOwnTradeButtons => false;

    public override string TicketDescription => "Place a limit order";

    public LimitOrderTicketViewModel(TicketDataViewModel ticketData, TicketsPurpose purpose) : base(ticketData, purpose)
    {
        // Tickets opened to settle an order are disabled.
        IsTicketEnabledForPurpose = purpose != TicketsPurpose.SETTLE_ORDER;

        this.WhenAnyValue(x => x.TicketData)
            .Select(x => x.SelectedInstrument?.Instrument)
            .Do(_ =>
            {
                // The old picker is disposed before it is replaced; this step and the next run
                // before the null filter, so a picker is built even when the instrument is null.
                LimitPriceViewModel?.Dispose();
            })
            .Do(x =>
            {
                LimitPriceViewModel = new PricePickerViewModel(x);
            })
            .WhereNotNull()
            .Subscribe(x =>
            {
                //remove any tifs that are not supporedt om the new instrument
                for (int i = TimeInForces.Count - 1; i >= 0; i--)
                {
                    // The loop walks backwards so that RemoveAt never shifts entries it has not
                    // yet checked.
                    if (!x.SupportedTimeInForce.Contains(TimeInForces[i]))
                        TimeInForces.RemoveAt(i);
                }

                //insert in correct order
                foreach (var tif in x.SupportedTimeInForce)
                {
                    // Entries that survive keep their place, and new ones are appended after them
                    // in the instrument's order; for example, [GTC, IOC] with a new instrument
                    // supporting [FOK, GTC] becomes [GTC, FOK].
                    if (!TimeInForces.Contains(tif))
                        TimeInForces.Add(tif);
                }
                
                // A selection that is still supported is kept; otherwise GTC is preferred, then
                // the first entry. An empty list leaves the selection unchanged.
                if (TimeInForces.Any() && !TimeInForces.Contains(SelectedTimeInForce))
                {
                    if(TimeInForces.Contains(TimeInForce.GTC))
                        SelectedTimeInForce = TimeInForce.GTC;
                    else
                        SelectedTimeInForce = TimeInForces.FirstOrDefault();
                }
            }).DisposeWith(_disposable);

        this.WhenAnyValue(x => x.TicketData.SelectedInstrument.Instrument)
            .Do(x =>
            {
                // The minimums depend only on the instrument, so they are set before it is
                // combined with the time in force.
                MinOrderValue = x.MinValue;
                MinOrderQuantity = x.MinQuantity;
            })
            .CombineLatest(
                this.WhenAnyValue(x=>x.SelectedTimeInForce),
                (instrument, tif) => (instrument, tif))
            .Subscribe(x =>
            {
                // CombineLatest fires only once both sources have a value, and then again on any
                // change to either, refreshing all three settings together.
                UpdateMaxOrderQuantityAndValue(x.instrument, x.tif);
                UpdateReduceOnlySupported(x.instrument, x.tif);
                UpdatePostOnlySupported(x.instrument, x.tif);
            }).DisposeWith(_disposable);
        
        // watch for changes to the ticket data. When it it first set, set all the input controls as per the data in the symbol/ticket
        Observable.Switch(this.WhenAnyValue(x => x.TicketData)
            .WhereNotNull()
            .Select(x => x.WhenAnyValue(e => e.BestBid).Where(e => e.HasValue).Take(1)))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(SetLimitPriceIfNotSet)
            .DisposeWith(_disposable);
        
        //watch for changes to valid prices and set validation accordingly
        this.WhenAnyValue(x => x.IsLimitPriceValid)
            .Do(x => IsTicketParametersValid = x)
            .Subscribe().DisposeWith(_disposable);
        
        //watch for changes to the limit price and remove any error we are showing
        this.WhenAnyValue(x => x.TicketData.LimitPrice)
            .Do(_ =>
            {
                // Any edit to the limit price clears a price error, and through the previous
                // subscription this also marks the ticket parameters valid again.
                IsLimitPriceValid = true;
            })
            .Subscribe().DisposeWith(_disposable);
        
        //Set the text we show on the trade button
        _orderSideObservable
            .CombineLatest(this.WhenAnyValue(x => x.TicketData.LimitPrice), (x, y) =>
                "Place " + x.SeparateOnCapitalLetters() + " Order @ " + y.ToNiceNumber())
            .BindTo(this, x => x.TradeText)
            .DisposeWith(_disposable);
    }

    public override void SetupFromTradeAction(TradeAction tradeAction)
    {
        // Trade actions of any other kind are ignored without error.
        if (tradeAction is not PlaceOrderTradeAction placeOrderTradeAction) return;
        if (placeOrderTradeAction.Order is not SWPlaceLimitOrder placeLimitOrder) return;

        // Post-only is copied to both this flag and TicketData; TryGetTradeAction reads the
        // TicketData copy.
        IsPostOnly = placeLimitOrder.PostOnly;
        TicketData.LimitPrice = placeLimitOrder.Price;
        
        TicketData.IsPostOnly = placeLimitOrder.PostOnly;
    }

    public override async Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction()
    {
        // Quantity and price are both checked before returning, so the count can reach two and
        // both problems are reported in one pass.
        var errorCount = 0;
        var errorMessage = string.Empty;
        //process instrument
        AccountInstrumentDTO accountInstrument = await TryGetAccountInstrument();
        // A missing instrument or account returns here without setting any validation message.
        if (accountInstrument == null) return (false, null);

        //get account
        ISWExchange account = await TryGetAccount();
        if (account == null)
            return (false, null);

        //process order
        var limitOrder = new SWPlaceLimitOrder();
        limitOrder.Quantity = GetQuantityToTrade(TicketData.SelectedBuySell);

        //process quantity
        if (!ValidateQuantity(limitOrder.Quantity))
        {
             errorMessage = UpdateValidationMessage("Quantity","");
             errorCount++;
        }

        // A zero price counts as missing. Marking it invalid also clears IsTicketParametersValid
        // until the price is edited.
        if (!TicketData.LimitPrice.HasValue || TicketData.LimitPrice.Value == 0)
        {
            IsLimitPriceValid = false;
            errorMessage = UpdateValidationMessage("Price", "");
            errorCount++;
        }
        else
        {
            limitOrder.Price = TicketData.LimitPrice.Value;
        }

        if (errorCount > 0)
        {
            SetValidationErrorMessage(errorMessage, errorCount);
            return (false, null);
        }
        
        //validate order side (buy/sell)
        OrderSide orderSide = TicketData.GetOrderSide(TicketData.SelectedBuySell);
        // The order side is checked only after quantity and price have passed.
        if (!await ValidateOrderSide(orderSide)) return (false, null);
        
        //process post & reduce only
        limitOrder.PostOnly = TicketData.IsPostOnly;
        limitOrder.TimeInForce = SelectedTimeInForce;
        limitOrder.OrderSide = orderSide;
        limitOrder.SymbolSW = accountInstrument.SymbolSW;
        // In hedge mode the reduce-only flag is left at its default instead of taking the ticket's
        // value.
        if (!accountInstrument.HedgeMode)
            limitOrder.ReduceOnly = TicketData.IsReduceOnly;
        
        //process margin mode
        if (accountInstrument.MarginModeRequired)
            limitOrder.MarginMode = accountInstrument.MarginMode;

        //check if this order will get split
        var correctlySizedOrders = await TicketData.GetCorrectlySizedOrders(limitOrder);
        
        // The split orders travel with the original order, so whoever runs the action can submit
        // the correctly sized pieces.
        var tradeAction = new PlaceOrderTradeActionWithCorrectlySizedOrders(
            account.SWExchangeInfo.KeyDTO, accountInstrument, limitOrder, correctlySizedOrders);
        
        return (true, tradeAction);
    }

    private void SetLimitPriceIfNotSet(decimal? bestBid)
    {
        if (bestBid == null) return;
        // An existing price is never overwritten. Because of Take(1) and Switch, only the first
        // bid seen for each TicketData gets this far.
        if (TicketData.LimitPrice.HasValue) return;

        TicketData.LimitPrice = bestBid;
    }

    private void UpdateMaxOrderQuantityAndValue(SWInstrumentDTO instrument, TimeInForce tif)
    {
        // Both limits are worked out for a Limit order under the current time in force, so
        // changing the time in force can change them.
        this.MaxOrderQuantity = InstrumentHelper.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(
            instrument, OrderType.Limit, tif);

        MaxOrderValue = InstrumentHelper.GetMaxValueWithSafetyMarginBasedOnOrderTypeInMaxValueCurrency(instrument,
            OrderType.Limit, tif);
    }
    
    private void UpdateReduceOnlySupported(SWInstrumentDTO instrument, TimeInForce tif)
    {
        // Hedge-mode accounts always allow reduce-only, whatever the time in force.
        if (instrument is AccountInstrumentDTO accountInstrument && accountInstrument.HedgeMode)
        {
            IsReduceOnlySupported = true;
            return;
        }
        IsReduceOnlySupported = instrument.ReduceOnlyTIFSupported.Contains(tif);
    }

    private void UpdatePostOnlySupported(SWInstrumentDTO instrumentDTO, TimeInForce tif)
    {
        // Post-only needs both instrument support and GTC; for example, IOC gives false even on an
        // instrument that supports post-only.
        IsPostOnlySupported = instrumentDTO.PostOnlySupported && tif == TimeInForce.GTC;
    }

    public override void Dispose()
    {
        // The picker is owned here and is not disposed by the base class, so it is released before
        // base cleanup runs.
        LimitPriceViewModel?.Dispose();
        base.Dispose();
    }
}
