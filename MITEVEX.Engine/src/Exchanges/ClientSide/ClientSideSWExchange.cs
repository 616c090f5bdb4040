/*
 * Keeps local caches of balances, positions, orders, fills and account instruments for one
 * client-side exchange, and sends subscriptions and trading calls upstream through the
 * ClientSidePrivateExchange it gets by casting the base PrivateExchange. Each subscribe method
 * first registers the local callback in the SWExchangeBase override and then opens the matching
 * hub channel on the private exchange. For the account feeds that channel is opened only once,
 * guarded by a semaphore and a loaded flag in _swExchangeInfo. Channel data comes back through the
 * IClientSidePrivatePipeline handlers, which merge it into the shared caches and fire the base
 * notifications or feeds. Order, cancel, transfer and leverage or margin calls are mapped to DTOs
 * or forwarded unchanged.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.ClientSide;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static MITEVEX.Engine.Settings.EngineStatics;

namespace MITEVEX.Engine.Exchanges.ClientSide;

public class ClientSideSWExchange : SWExchangeBase, IClientSidePrivatePipeline
{
    /// <summary>
    /// The cast runs on every access, so the PrivateExchange given to the constructor has to be a
    /// ClientSidePrivateExchange, or any use of this property throws InvalidCastException.
    /// </summary>
    private ClientSidePrivateExchange ClientSidePrivateExchange => (ClientSidePrivateExchange)PrivateExchange;
    /// <summary>
    /// Starts with one free slot out of one, so it works as an async lock. It makes the subscriber
    /// check and the hub subscribe or unsubscribe in SubscribeToReconFeedback happen as one step.
    /// </summary>
    private readonly SemaphoreSlim _reconFeedbackSubscriptionSemaphore = new(1, 1);

    public ClientSideSWExchange(PrivateExchangeBase privateExchangeBase, ExchangeServicePackage exchangeServicePackage,
        SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel)
        : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
    {
    }

    /// <summary>
    /// Runs the shared base setup first and only then registers this instance as the private
    /// exchange's pipeline, so the handlers in the pipeline region become reachable once setup is
    /// done.
    /// </summary>
    protected override async Task Init_Internal()
    {
        await Init_Internal_Common();
        ClientSidePrivateExchange.RegisterClientSidePipeLine(this);
    }

    public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds()
    {
        throw new NotImplementedException("TODO ClientSideSWExchange SupportedExchangeInstrumentKinds");
    }

    /// <summary>Local semantics first via <see cref="SWExchangeBase.SubscribeToBalanceDeltas"/>, then hub
    /// <see cref="SWChannel.AccountBalanceChanges"/> once by delegating to the existing
    /// <see cref="ClientSidePrivateExchange.SubscribeToChannel"/>.</summary>
    public override async Task SubscribeToBalanceDeltas(SWSubscribeType subscribeType,
        Func<SWBalanceNotification, Task> callBack, bool includeSnapshot = false)
    {
        // Local callback registration always runs, even when the hub channel is already open, so
        // each caller's callback is recorded no matter what the flag below says.
        await base.SubscribeToBalanceDeltas(subscribeType, callBack, includeSnapshot);
        try
        {
            await _balancesSubscriptionSemaphore.WaitAsync();
            // BalancesLoaded makes the hub subscription a one-time step. The first caller
            // subscribes and sets the flag, and later callers see true and go straight to release.
            // The channel request is always Subscribe, whatever subscribeType was passed.
            if (!_swExchangeInfo.BalancesLoaded)
            {
                await ClientSidePrivateExchange.SubscribeToChannel(SWSubscribeType.Subscribe,
                    SWChannel.AccountBalanceChanges);
                // The flag is set only after the channel call returns, so a throwing call leaves
                // it false for the next caller. The info change notification then publishes the
                // new flag.
                _swExchangeInfo.BalancesLoaded = true;
                await NotifySWExchangeInfoChanged();
            }
        }
        finally
        {
            _balancesSubscriptionSemaphore.Release();
        }
    }

    public override async Task SubscribeToPositionsDeltas(SWSubscribeType subscribeType,
        Func<SWPositionNotification, Task> callBack, bool includeSnapshot = false)
    {
        await base.SubscribeToPositionsDeltas(subscribeType, callBack, includeSnapshot);
        try
        {
            await _positionsSubscriptionSemaphore.WaitAsync();
            // Same one-time pattern as balances, with PositionsLoaded and the position changes
            // channel.
            if (!_swExchangeInfo.PositionsLoaded)
            {
                await ClientSidePrivateExchange.SubscribeToChannel(SWSubscribeType.Subscribe,
                    SWChannel.AccountPositionChanges);
                _swExchangeInfo.PositionsLoaded = true;
                await NotifySWExchangeInfoChanged();
            }
        }
        finally
        {
            _positionsSubscriptionSemaphore.Release();
        }
    }

    public override async Task SubscribeToOrderDeltas(SWSubscribeType subscribeType,
        Func<SWOrderNotification, Task> callBack, bool includeSnapshot = false)
    {
        await base.SubscribeToOrderDeltas(subscribeType, callBack, includeSnapshot);
        try
        {
            await _ordersSubscriptionSemaphore.WaitAsync();
            // Same one-time pattern, with OrdersLoaded and the order changes channel.
            if (!_swExchangeInfo.OrdersLoaded)
            {
                await ClientSidePrivateExchange.SubscribeToChannel(SWSubscribeType.Subscribe,
                    SWChannel.AccountOrdersChanges);
                _swExchangeInfo.OrdersLoaded = true;
                await NotifySWExchangeInfoChanged();
            }
        }
        finally
        {
            _ordersSubscriptionSemaphore.Release();
        }
    }

    public override async Task SubscribeToFillDeltas(SWSubscribeType subscribeType,
        Func<SWFillNotification, Task> callBack, bool includeSnapshot = false)
    {
        await base.SubscribeToFillDeltas(subscribeType, callBack, includeSnapshot);
        try
        {
            await _fillSubscriptionSemaphore.WaitAsync();
            // Same one-time pattern, with FillsLoaded and the fill changes channel.
            if (!_swExchangeInfo.FillsLoaded)
            {
                await ClientSidePrivateExchange.SubscribeToChannel(SWSubscribeType.Subscribe,
                    SWChannel.AccountFillsChanges);
                _swExchangeInfo.FillsLoaded = true;
                await NotifySWExchangeInfoChanged();
            }
        }
        finally
        {
            _fillSubscriptionSemaphore.Release();
        }
    }

    public override async Task<bool> SubscribeToAccountInstrumentsUpdated(SWSubscribeType subscribeType,
        Func<AccountInstrumentsNotification, Task> callback, bool includeSnapshot = false)
    {
        await base.SubscribeToAccountInstrumentsUpdated(subscribeType, callback);
        try
        {
            // Unlike the other account feeds there is no loaded flag, so every call sends a
            // Subscribe for the instrument channel while holding the semaphore. The method returns
            // true once that call completes.
            await _accountInstrumentSubscriptionSemaphore.WaitAsync();
            await ClientSidePrivateExchange.SubscribeToChannel(SWSubscribeType.Subscribe,
                SWChannel.AccountInstrumentUpdated);
        }
        finally
        {
            _accountInstrumentSubscriptionSemaphore.Release();
        }
        return true;
    }

    public override async Task SubscribeToReconFeedback(SWSubscribeType subscribeType,
        Func<ReconTriesExceeded, Task> callBack)
    {
        try
        {
            await _reconFeedbackSubscriptionSemaphore.WaitAsync();
            // Records whether any local subscriber existed before the base call changes the set.
            // The hub channel is then toggled only on edges. Going from empty to non-empty
            // subscribes, going from non-empty to empty unsubscribes, and anything else sends
            // nothing, for example a second subscriber joining while one is already present.
            var hadLocalReconSubscribers = !_reconFeedbackSubscribers.IsEmpty;
            await base.SubscribeToReconFeedback(subscribeType, callBack);
            var hasLocalReconSubscribersAfter = !_reconFeedbackSubscribers.IsEmpty;

            if (!hadLocalReconSubscribers && hasLocalReconSubscribersAfter)
            {
                await ClientSidePrivateExchange.SubscribeToChannel(SWSubscribeType.Subscribe,
                    SWChannel.ReconFeedback);
                // Returning here still passes through finally, so the semaphore is released on
                // this path too.
                return;
            }

            if (hadLocalReconSubscribers && !hasLocalReconSubscribersAfter)
            {
                await ClientSidePrivateExchange.SubscribeToChannel(SWSubscribeType.Unsubscribe,
                    SWChannel.ReconFeedback);
            }
        }
        finally
        {
            _reconFeedbackSubscriptionSemaphore.Release();
        }
    }

    protected override Task SubscribeToSWExchangeInfoUpstream(SWSubscribeType subscribeType)
    {
        // These four upstream hooks each map onto one hub channel and forward the subscribe type
        // unchanged, so both subscribe and unsubscribe reach the hub.
        return ClientSidePrivateExchange.SubscribeToChannel(subscribeType, SWChannel.SWExchangeInfo);
    }

    protected override Task SubscribeToRequestorHealthUpdateUpstream(SWSubscribeType subscribeType)
    {
        return ClientSidePrivateExchange.SubscribeToChannel(subscribeType, SWChannel.RequestorHealth);
    }

    protected override Task SubscribeToRestRequestFeedbackUpstream(SWSubscribeType subscribeType)
    {
        return ClientSidePrivateExchange.SubscribeToChannel(subscribeType, SWChannel.RestRequestFeedback);
    }

    protected override Task SubscribeToRateLimitUpdatesUpstream(SWSubscribeType subscribeType)
    {
        return ClientSidePrivateExchange.SubscribeToChannel(subscribeType, SWChannel.RateLimitUpdated);
    }

    #region IClientSidePrivatePipeline Impl

    async Task IClientSidePrivatePipeline.HandleBalances(List<SWBalanceDTO> balances)
    {
        // Data that arrives after disposal is dropped without touching the caches or notifying
        // anyone.
        if (_swExchangeInfo.IsDisposed)
        {
            return;
        }
        foreach (var balance in balances)
        {
            // Balances are keyed by UniqueId turned into a string. A known key is updated in
            // place, and an unknown one gets a new SWBalance built from the DTO.
            if (_balances.TryGetValue(balance.UniqueId.ToString(), out var existing))
            {
                existing.Update(balance);
            }
            else
            {
                _balances.TryAdd(balance.UniqueId.ToString(), new SWBalance(balance));
            }
        }
        // Fires one notification per batch, after every entry has been merged, and does so even
        // when the list was empty.
        await NotifyBalancesChanged();
    }

    async Task IClientSidePrivatePipeline.HandlePositions(List<SWPositionAPIDTO> positions)
    {
        if (_swExchangeInfo.IsDisposed)
        {
            return;
        }
        foreach (var position in positions)
        {
            if (_positions.TryGetValue(position.UniqueId.ToString(), out var existing))
            {
                existing.Update(position);
            }
            else
            {
                // A new position starts from an empty SWPositionDTO that the API DTO is applied
                // to. Instrument details are then filled from Bob by SymbolSW; if that lookup
                // fails, those fields keep their defaults.
                SWPositionDTO swPositionDTO = new();
                swPositionDTO.Update(position);
                if (Bob.TryGetSWInstrument(position.SymbolSW, out var swInstrumentDTO))
                {
                    swPositionDTO.ExchangeName = swInstrumentDTO.ExchangeName;
                    swPositionDTO.ExchangeSite = swInstrumentDTO.ExchangeSite;
                    swPositionDTO.SymbolExchange = swInstrumentDTO.SymbolExchange;
                    swPositionDTO.ExchangeInstrumentKind = swInstrumentDTO.ExchangeInstrumentKind;
                    swPositionDTO.InstrumentKind = swInstrumentDTO.InstrumentKind;
                    swPositionDTO.BaseCurrency = swInstrumentDTO.BaseCurrency;
                    swPositionDTO.QuoteCurrency = swInstrumentDTO.QuoteCurrency;
                    swPositionDTO.SettlementCurrency = swInstrumentDTO.SettlementCurrency;
                    // A missing multiplier on the instrument becomes 1. For example, a null
                    // Multiplier gives a position multiplier of 1.
                    swPositionDTO.Multiplier = swInstrumentDTO.Multiplier ?? 1;
                    swPositionDTO.ExpiryDateTime = swInstrumentDTO.ExpiryDateTime;
                    swPositionDTO.OptionKind = swInstrumentDTO.OptionKind;
                }

                // Known positions are only updated through the branch above, so instrument details
                // are copied just once, when the entry is created.
                _positions.TryAdd(position.UniqueId.ToString(), new SWPosition(swPositionDTO));
            }
        }
        await NotifyPositionsChanged();
    }

    async Task IClientSidePrivatePipeline.HandleOrders(List<SWOrderAPIDTO> orders)
    {
        if (_swExchangeInfo.IsDisposed)
        {
            return;
        }
        foreach (var order in orders)
        {
            if (_orders.TryGetValue(order.UniqueId.ToString(), out var existing))
            {
                existing.Update(order);
            }
            else
            {
                // Built like a new position, but only the exchange, symbol, kind and currency
                // fields are copied from the instrument. Settlement currency, multiplier, expiry
                // and option kind are not set here.
                SWOrderDTO orderDTO = new();
                orderDTO.Update(order);
                if (Bob.TryGetSWInstrument(order.SymbolSW, out var swInstrumentDTO))
                {
                    orderDTO.ExchangeName = swInstrumentDTO.ExchangeName;
                    orderDTO.ExchangeSite = swInstrumentDTO.ExchangeSite;
                    orderDTO.SymbolExchange = swInstrumentDTO.SymbolExchange;
                    orderDTO.ExchangeInstrumentKind = swInstrumentDTO.ExchangeInstrumentKind;
                    orderDTO.InstrumentKind = swInstrumentDTO.InstrumentKind;
                    orderDTO.BaseCurrency = swInstrumentDTO.BaseCurrency;
                    orderDTO.QuoteCurrency = swInstrumentDTO.QuoteCurrency;
                }

                _orders.TryAdd(order.UniqueId.ToString(), new SWOrder(orderDTO));
            }
        }

        // One order notification per batch, after all entries are merged.
        await NotifyOrdersChanged();
    }

    async Task IClientSidePrivatePipeline.HandleFills(List<SWFillAPIDTO> fills)
    {
        if (_swExchangeInfo.IsDisposed)
        {
            return;
        }

        // Unlike the other handlers, this one collects every fill it touched, updated or new, and
        // passes exactly that list to NotifyFills. For example, a batch with one known fill and
        // one new fill notifies both.
        List<SWFill> fillsToNotify = [];
        foreach (var fill in fills)
        {
            // Fills are keyed by HashCode as a string rather than by UniqueId, so two incoming
            // fills with the same HashCode land on one cache entry.
            if (_fills.TryGetValue(fill.HashCode.ToString(), out var existing))
            {
                existing.Update(fill);
                fillsToNotify.Add(existing);
            }
            else
            {
                SWFillDTO fillDTO = new();
                fillDTO.Update(fill);
                if (Bob.TryGetSWInstrument(fill.SymbolSW, out var swInstrumentDTO))
                {
                    fillDTO.ExchangeName = swInstrumentDTO.ExchangeName;
                    fillDTO.ExchangeSite = swInstrumentDTO.ExchangeSite;
                    fillDTO.SymbolExchange = swInstrumentDTO.SymbolExchange;
                    // Only the exchange and symbol fields come from the instrument for a fill.
                    // Currencies and multiplier are left as the API DTO set them.
                    fillDTO.ExchangeInstrumentKind = swInstrumentDTO.ExchangeInstrumentKind;
                }
                var swFill = new SWFill(fillDTO);
                _fills.TryAdd(fill.HashCode.ToString(), swFill);
                fillsToNotify.Add(swFill);
            }
        }
        await NotifyFills(fillsToNotify);
    }

    /// <summary>
    /// Forwards straight to the base notification. No cache is kept for recon feedback, and this
    /// handler has no disposal check.
    /// </summary>
    Task IClientSidePrivatePipeline.HandleReconFeedback(ReconTriesExceeded reconTriesExceeded) =>
         NotifyReconFeedback(reconTriesExceeded);

    async Task IClientSidePrivatePipeline.HandleAccountInstruments(AccountInstrumentsNotification ain)
    {
        if (_swExchangeInfo.IsDisposed)
        {
            return;
        }

        // Only instruments that actually changed are passed on.
        AccountInstrumentsNotification ainToNotify = new();

        foreach (var incoming in ain.AddedOrUpdated)
        {
            // An incoming instrument whose SymbolSW is not already cached is skipped, so this
            // handler only updates and removes entries and never adds them.
            if (!TryGetAccountInstrumentInternal(incoming.SymbolSW, out var existing)) continue;
            existing.Update(incoming);
            // Only entries that Update marked dirty are reported. The flag is cleared right after
            // its DTO is taken, so the same change is not queued again.
            if (existing.IsDirty)
            {
                ainToNotify.AddedOrUpdated.Add(existing.GetDTO());
                existing.IsDirty = false;
            }
        }

        if (ain.Deleted.Count > 0)
        {
            foreach (var incoming in ain.Deleted)
            {
                // Deletions are matched by SymbolSW. The DTO of the removed cache entry is what
                // gets reported, and a symbol that is not cached is ignored.
                if (!_accountInstruments.TryRemove(incoming.SymbolSW, out var removed)) continue;
                ainToNotify.Deleted.Add(removed.GetDTO());
            }
        }

        // A result with nothing added, updated or deleted is not enqueued, so listeners see
        // nothing for a message that changed nothing.
        if (ainToNotify.AddedOrUpdated.Count > 0 || ainToNotify.Deleted.Count > 0)
        {
            await _accountInstrumentsNotificationBuffer.Enqueue(ainToNotify);
        }
    }

    async Task IClientSidePrivatePipeline.HandleRateLimit(RateLimitSnapshotDTO rateLimit)
    {
        if (_swExchangeInfo.IsDisposed) return;
        // Each snapshot is passed through Stamp with this node's NodeId before it is published to
        // the feed.
        await _rateLimitFeed.Publish(rateLimit.Stamp(NodeId));
    }

    async Task IClientSidePrivatePipeline.HandleSWExchangeInfo(SWExchangeInfoDTO swExchangeInfo)
    {
        if (_swExchangeInfo.IsDisposed) return;
        await _swExchangeInfoFeed.Publish(swExchangeInfo.Stamp(NodeId));
    }

    async Task IClientSidePrivatePipeline.HandleRequestorHealth(RequestorHealthDTO requestorHealth)
    {
        if (_swExchangeInfo.IsDisposed) return;
        await _requestorHealthFeed.Publish(requestorHealth.Stamp(NodeId));
    }

    async Task IClientSidePrivatePipeline.HandleRestRequestFeedback(List<RestRequestFeedbackDTO> feedback)
    {
        if (_swExchangeInfo.IsDisposed) return;
        // Feedback items are published one at a time, in list order, each awaited before the next;
        // an empty list publishes nothing.
        foreach (var response in feedback)
        {
            await _restRequestFeedbackFeed.Publish(response.Stamp(NodeId));
        }
    }

    #endregion
    public override async Task<SWTradeFeedback?> CancelOrder(SWCancelOrder order)
    {
        // A single cancel goes through the batch path as a one-item list. The result is the first
        // feedback, or null when the list comes back empty.
        var feedbackList = await CancelOrders([order]);
        return feedbackList.FirstOrDefault();
    }

    public override Task<List<SWTradeFeedback>> CancelOrders(List<SWCancelOrder> orders)
    {
        return ClientSidePrivateExchange.CancelOrders(orders);
    }

    internal override async Task<SWPlaceOrderFeedback?> PlaceOrder_Internal(SWPlaceOrder order, AccountInstrument accountInstrument)
    {
        // The common fields are set for every order type. ApiKeyUniqueId comes from the
        // requestor's key, and the accountInstrument argument is not used in the mapping.
        SWPlaceOrderDTO placeOrderDTO = new()
        {
            ApiKeyUniqueId = PrivateExchange.Requestor.Key.UniqueId,
            SymbolSW = order.SymbolSW,
            Quantity = order.Quantity,
            OrderSide = order.OrderSide,
            MarginMode = order.MarginMode,
            ReduceOnly = order.ReduceOnly,
        };

        // Limit orders also carry price, time in force, post-only and expiry, while market orders
        // set only the order type, so those fields stay unset. Any other SWPlaceOrder subtype
        // throws before anything is sent.
        switch (order)
        {
            case SWPlaceLimitOrder limitOrder:
                placeOrderDTO.Price = limitOrder.Price;
                placeOrderDTO.TimeInForce = limitOrder.TimeInForce;
                placeOrderDTO.PostOnly = limitOrder.PostOnly;
                placeOrderDTO.ExpiryDateTimeUTC = limitOrder.ExpiryDateTimeUTC;
                placeOrderDTO.OrderType = OrderType.Limit;
                break;
            case SWPlaceMarketOrder:
                placeOrderDTO.OrderType = OrderType.Market;
                break;
            default:
                throw new NotImplementedException("Only market and limit orders are currently supported. Please ask a developer to look at this.");
        }

        return await ClientSidePrivateExchange.PlaceOrder(placeOrderDTO);
    }

    protected override async Task<List<SWPlaceOrderFeedback>> PlaceBatchOrder_Internal(List<(SWPlaceOrder order, AccountInstrument accountInstrument)> ordersWithAccountInstruments)
    {
        List<SWPlaceOrderDTO> placeOrderDTOs = [];
        // Every DTO is built first, using the same mapping as PlaceOrder_Internal, and all are
        // sent in one call. One unsupported order type throws during the loop, so nothing from
        // that batch is sent.
        foreach (var (order, _) in ordersWithAccountInstruments)
        {
            SWPlaceOrderDTO placeOrderDTO = new()
            {
                ApiKeyUniqueId = PrivateExchange.Requestor.Key.UniqueId,
                SymbolSW = order.SymbolSW,
                Quantity = order.Quantity,
                OrderSide = order.OrderSide,
                MarginMode = order.MarginMode,
                ReduceOnly = order.ReduceOnly,
            };

            switch (order)
            {
                case SWPlaceLimitOrder limitOrder:
                    placeOrderDTO.Price = limitOrder.Price;
                    placeOrderDTO.TimeInForce = limitOrder.TimeInForce;
                    placeOrderDTO.PostOnly = limitOrder.PostOnly;
                    placeOrderDTO.ExpiryDateTimeUTC = limitOrder.ExpiryDateTimeUTC;
                    placeOrderDTO.OrderType = OrderType.Limit;
                    break;
                case SWPlaceMarketOrder:
                    placeOrderDTO.OrderType = OrderType.Market;
                    break;
                default:
                    throw new NotImplementedException("Only market and limit orders are currently supported. Please ask a developer to look at this.");
            }

            placeOrderDTOs.Add(placeOrderDTO);
        }
        return await ClientSidePrivateExchange.PlaceBatchOrder(placeOrderDTOs);
    }

    #region Transfers (Internal + Account)

    /// <summary>
    /// Both transfer kinds report support right away. Which transfers are allowed is fetched from
    /// the private exchange on each call, with no local caching.
    /// </summary>
    public override bool SupportsInternalTransfers() => true;

    public override async Task<ConcurrentHashSet<SupportedInternalTransfer>> GetSupportedInternalTransfers()
    {
        return await ClientSidePrivateExchange.GetSupportedInternalTransfers();
    }

    /// <summary>
    /// Transfer requests pass through unchanged, and the private exchange's feedback is returned as
    /// is.
    /// </summary>
    public override async Task<SWTransferFeedback> InternalTransfer(SWInternalTransfer transfer)
    {
        return await ClientSidePrivateExchange.InternalTransfer(transfer);
    }

    public override Task<bool> SupportsAccountTransfers() => Task.FromResult(true);

    public override async Task<ConcurrentHashSet<SupportedAccountTransfer>> GetSupportedAccountTransfers()
    {
        return await ClientSidePrivateExchange.GetSupportedAccountTransfers();
    }

    public override async Task<SWTransferFeedback> AccountTransfer(SWAccountTransfer transfer)
    {
        return await ClientSidePrivateExchange.AccountTransfer(transfer);
    }

    #endregion

    #region Leverage and Margin Mode

    /// <summary>
    /// Leverage and margin calls forward their arguments unchanged to the private exchange and
    /// return its feedback; nothing is validated or cached here.
    /// </summary>
    public override async Task<SWMarginAndLeverageFeedback> AdjustAccountInstrumentLeverage(string symbolSW, decimal leverage)
    {
        return await ClientSidePrivateExchange.AdjustAccountInstrumentLeverage(symbolSW, leverage);
    }

    public override async Task<SWMarginAndLeverageFeedback> AdjustAccountInstrumentMarginMode(string symbolSW, MarginMode newMarginMode)
    {
        return await ClientSidePrivateExchange.AdjustAccountInstrumentMarginMode(symbolSW, newMarginMode);
    }

    public override async Task<SWMarginAndLeverageFeedback> AdjustPositionMarginMode(string positionId, MarginMode newMarginMode)
    {
        return await ClientSidePrivateExchange.AdjustPositionMarginMode(positionId, newMarginMode);
    }

    public override async Task<SWMarginAndLeverageFeedback> AdjustPositionLeverage(string positionId, decimal leverage)
    {
        return await ClientSidePrivateExchange.AdjustPositionLeverage(positionId, leverage);
    }

    public override async Task<SWMarginAndLeverageFeedback> TransferPositionMargin(string positionId, decimal amount)
    {
        return await ClientSidePrivateExchange.TransferPositionMargin(positionId, amount);
    }

    /// <summary>
    /// exchangeInstrumentKindWide defaults to true and is forwarded exactly as given.
    /// </summary>
    public override async Task<SWPositionModeFeedback> ChangePositionMode(string symbolSW, PositionMode newPositionMode, bool exchangeInstrumentKindWide = true)
    {
        return await ClientSidePrivateExchange.ChangePositionMode(symbolSW, newPositionMode, exchangeInstrumentKindWide);
    }

    #endregion

    protected override Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback? sWPlaceOrderFeedback)
    {
        throw new NotImplementedException();
    }
}
