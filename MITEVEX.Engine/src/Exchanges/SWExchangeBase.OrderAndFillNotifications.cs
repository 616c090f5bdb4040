/*
 * Turns changes in one exchange account's orders and fills into notifications and puts them into
 * each subscriber's buffer, and builds new balance, position, order and fill records stamped with
 * the account key. Before order or fill deltas are sent, fees and filled quantities are converted
 * into the user's base currency, so the DTOs carry fresh converted values. Only items flagged
 * dirty are sent, and the flag is cleared once the DTO is taken. Once the exchange info is
 * disposed, order, fill and recon notifications stop. Recon feedback goes into its own buffer, and
 * PassAlongReconFeedback hands each item to every registered callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.Exchanges;

public abstract partial class SWExchangeBase
{
    /// <summary>
    /// Builds a separate notification for each subscriber, with an empty AddedOrUpdated list and
    /// every order now in _orders listed as Deleted. _orders itself is not cleared, and unlike the
    /// delta methods there is no disposal check.
    /// </summary>
    protected async Task NotifyAllOrdersRemoved()
    {
        foreach (KeyValuePair<Func<SWOrderNotification, Task>, SWBuffer<SWOrderNotification>> subscriberPair in _orderDeltaSubscribers)
        {
            try
            {
                // Entries with a null callback are skipped, so they get nothing enqueued.
                if (subscriberPair.Key == null)
                    continue;

                var orderBuffer = subscriberPair.Value;
                var notification = new SWOrderNotification
                {
                    ApiKeyUniqueId = Key.UniqueId,
                    AddedOrUpdated = new List<SWOrderDTO>(),
                    Deleted = _orders.Select(x => x.Value.GetDTO()).ToList()
                };

                await orderBuffer.Enqueue(notification);
            }
            catch (Exception e)
            {
                // A failure for one subscriber is logged and the loop goes on to the rest.
                await Logger.Error(e, "NotifyAllOrdersRemoved");
            }
        }
    }

    /// <summary>
    /// Recounts active orders, publishes the updated exchange info, converts currency on dirty
    /// orders, then sends their DTOs to every subscriber.
    /// </summary>
    protected async Task NotifyOrdersChanged()
    {
        if (_swExchangeInfo.IsDisposed)
            return;

        var ordersList = _orders.ValuesList;
        
        var tempActiveCount = 0;
        var dirtyOrders = new List<SWOrder>();
        foreach (var o in ordersList)
        {
            if (o.IsActive())
                tempActiveCount++;
            
            if(o.IsDirty)
                dirtyOrders.Add(o);
        }
        
        // Both counts are set before NotifySWExchangeInfoChanged, so the info notification carries
        // the new values.
        _swExchangeInfo.ActiveOrdersCount = tempActiveCount;
        _swExchangeInfo.RemovedCompletedOrdersCount = _removedCompletedUnfilledOrderIds.Count;
        
        // Exchange info is published on every call, even when no order turns out to be dirty.
        await NotifySWExchangeInfoChanged();

        // Client-side exchanges skip conversion, so their dirty orders are sent with fee fields as
        // they stand.
        if (this is not MITEVEX.Engine.Exchanges.ClientSide.ClientSideSWExchange)
        {
            // Conversion has to finish before GetDTO below, or the DTOs would carry stale fee
            // values.
            await UpdateCustomCurrencyValuesOnOrders(dirtyOrders);
        }
        
        
        var dirtyDTOs = new List<SWOrderDTO>(dirtyOrders.Count);
        foreach (var order in dirtyOrders)
        {
            dirtyDTOs.Add(order.GetDTO());
            // The flag is cleared right after the DTO is taken, so a later call won't resend this
            // order unless it is flagged dirty again.
            order.IsDirty = false;
        }

        if (dirtyDTOs.Count > 0)
        {
            foreach (KeyValuePair<Func<SWOrderNotification, Task>, SWBuffer<SWOrderNotification>> subscriberPair in _orderDeltaSubscribers)
            {
                try
                {
                    if (subscriberPair.Key == null)
                        continue;

                    var orderBuffer = subscriberPair.Value;
                    // Every subscriber receives the same dirtyDTOs list instance. Deleted is left
                    // unset.
                    var notification = new SWOrderNotification
                    {
                        ApiKeyUniqueId = Key.UniqueId,
                        AddedOrUpdated = dirtyDTOs,
                    };

                    await orderBuffer.Enqueue(notification);
                }
                catch (Exception e)
                {
                    await Logger.Error(e, "NotifyOrdersChanged");
                }
            }
        }
    }

    private async Task UpdateCustomCurrencyValuesOnOrders(List<SWOrder> orders)
    {
        // Starts the update for every order at once and awaits them all together.
        await Task.WhenAll(orders.Select(o => UpdateCustomCurrencyValueOnSingleOrder(o)).ToList()).WithAggregatedExceptions();
    }

    private async Task UpdateCustomCurrencyValueOnSingleOrder(SWOrder order)
    {
        var userCurrency = _exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency();

        // When the user's base currency differs from the one stored on the order, a fee
        // reconversion is forced. For example, an order stored with "USD" while settings now say
        // "EUR" is flagged. An empty stored currency (never converted) forces nothing.
        if (!string.IsNullOrEmpty(order.UserCurrency) && userCurrency != order.UserCurrency)
        {
            order.FeeToBeConverted = true;
        }

        order.UserCurrency = userCurrency;

        // A zero fee skips conversion entirely, but FeeToBeConverted is still cleared further
        // down.
        if (order.FeeToBeConverted && order.ExchangeFee != 0)
        {

            // The first branch whose currency matches the fee currency copies the raw fee into
            // that column and converts it into the other two. The inequality check means that if
            // base already holds this fee, this branch is passed over. When base, quote and user
            // currencies all differ, control then reaches the final else, which converts from the
            // fee currency into all three.
            if (order.ExchangeFeeCurrency == order.BaseCurrency && order.ExchangeFee != order.FeesBaseCurrency)
            {
                order.FeesBaseCurrency = order.ExchangeFee;
                // Each call passes a label naming the target field, the source and target
                // currencies, the amount, and the exchange name and site.
                order.FeesQuoteCurrency = await order.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter,
                    "FeesQuoteCurrency", order.BaseCurrency, order.QuoteCurrency, order.FeesBaseCurrency, Key.ExchangeName, Key.Site);
                order.FeesUserCurrency = await order.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter,
                    "FeesUserCurrency",order.BaseCurrency, order.UserCurrency, order.FeesBaseCurrency, Key.ExchangeName, Key.Site);
            }
            else if (order.ExchangeFeeCurrency == order.QuoteCurrency && order.ExchangeFee != order.FeesQuoteCurrency)
            {
                order.FeesQuoteCurrency = order.ExchangeFee;
                order.FeesBaseCurrency = await order.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter,
                    "FeesBaseCurrency",order.QuoteCurrency, order.BaseCurrency, order.FeesQuoteCurrency, Key.ExchangeName, Key.Site);
                order.FeesUserCurrency = await order.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter,
                    "FeesUserCurrency",order.QuoteCurrency, order.UserCurrency, order.FeesQuoteCurrency, Key.ExchangeName, Key.Site);
            }
            else if (order.ExchangeFeeCurrency == order.UserCurrency && order.ExchangeFee != order.FeesUserCurrency)
            {
                order.FeesUserCurrency = order.ExchangeFee;
                order.FeesBaseCurrency = await order.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter,
                    "FeesBaseCurrency", order.UserCurrency, order.BaseCurrency, order.FeesUserCurrency, Key.ExchangeName, Key.Site);
                order.FeesQuoteCurrency = await order.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter,
                    "FeesQuoteCurrency", order.UserCurrency, order.QuoteCurrency, order.FeesUserCurrency, Key.ExchangeName, Key.Site);
            }
            else
            {
                order.FeesBaseCurrency = await order.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter,
                    "FeesBaseCurrency", order.ExchangeFeeCurrency, order.BaseCurrency, order.ExchangeFee, Key.ExchangeName, Key.Site);
                order.FeesQuoteCurrency = await order.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter,
                    "FeesQuoteCurrency", order.ExchangeFeeCurrency, order.QuoteCurrency, order.ExchangeFee, Key.ExchangeName, Key.Site);
                order.FeesUserCurrency = await order.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter,
                    "FeesUserCurrency", order.ExchangeFeeCurrency, order.UserCurrency, order.ExchangeFee, Key.ExchangeName, Key.Site);
            }

            // Set only when fee conversion actually ran.
            order.LastCurrencyConversionTime = DateTime.UtcNow;
        }

        order.FeeToBeConverted = false;
        
        
        // Filled-quantity conversion runs whenever FilledQuantity has a value, whether or not fees
        // were converted.
        if (order.FilledQuantity != null)
        {
            if (!TryGetAccountInstrumentInternal(order.SymbolSW, out var accountInstrument))
            {
                // On a failed lookup FilledQuantityUserCurrency keeps its previous value.
                await Logger.LogWarningMessageOnce( $"Could not look up AccountInstrument {order.SymbolSW} on Exchange {Key.ExchangeName} to calculate Filled Quantity in user Currency. This can have a significant impact if the user is running bots.");
            }
            else
            {
                 // Multiplier-type instruments are priced in their multiplier currency; all others
                 // in their default quantity currency.
                 var currency = accountInstrument.DefaultQuantityCurrencyType == CurrencyType.Multiplier
                    ? accountInstrument.GetMultiplierCurrency()
                    : accountInstrument.GetDefaultQuantityCurrency();

                // Converts one unit to get a rate, which is then scaled by the filled quantity.
                var conversion =
                    await _exchangeServicePackage.TheCurrencyConverter.ConvertCurrency(currency, order.UserCurrency, 1, Key.ExchangeName, Key.Site);

            if (conversion.ReturnedValue == null)
            {
                await Logger.LogWarningMessageOnce(
                    $"Could not perform a currency conversion on an order for {order.SymbolSW} on Exchange {Key.ExchangeName} to calculate available Filled Quantity in User Currency. This can have a significant impact if you are running bots.");
            }
            else
            {
                var basePriceOrDefaultQtyInUserCurrency = conversion.ReturnedValue.Value;

                // A missing multiplier counts as 1, leaving the rate unchanged.
                var multiplier = accountInstrument.Multiplier ?? 1M;

                // Worked example: a multiplier instrument whose currency converts at 2 with
                // multiplier 0.01 gives a rate of 0.02, so a filled quantity of 50 gives 1.0. A
                // non-multiplier instrument at rate 2 with 3 filled gives 6.
                var finalMultiplierInUserCurrency = accountInstrument.DefaultQuantityCurrencyType == CurrencyType.Multiplier
                    ? basePriceOrDefaultQtyInUserCurrency * multiplier
                    : basePriceOrDefaultQtyInUserCurrency;

                    order.FilledQuantityUserCurrency = order.FilledQuantity.Value * finalMultiplierInUserCurrency;

                }
            }

            // The timestamp is set even when the lookup or the conversion failed.
            order.LastCurrencyConversionTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Same as NotifyAllOrdersRemoved, but for fills: every fill in _fills is listed as Deleted in
    /// a per-subscriber notification, and _fills is not cleared.
    /// </summary>
    protected async Task NotifyAllFillsRemoved()
    {
        foreach (KeyValuePair<Func<SWFillNotification, Task>, SWBuffer<SWFillNotification>> subscriberPair in _fillDeltaSubscribers)
        {
            try
            {
                if (subscriberPair.Key == null)
                    continue;

                var fillBuffer = subscriberPair.Value;
                var notification = new SWFillNotification
                {
                    ApiKeyUniqueId = Key.UniqueId,
                    AddedOrUpdated = new List<SWFillDTO>(),
                    Deleted = _fills.Select(x => x.Value.GetDTO()).ToList()
                };

                await fillBuffer.Enqueue(notification);
            }
            catch (Exception e)
            {
                await Logger.Error(e, "NotifyAllFillsRemoved");
            }
        }
    }

    /// <summary>
    /// Works only on the fills passed in, not on all stored fills, and unlike orders it keeps no
    /// counts and publishes no exchange info.
    /// </summary>
    protected async Task NotifyFills(List<SWFill> fills)
    {
        if (_swExchangeInfo.IsDisposed)
            return;

        var dirtyFills = new List<SWFill>();
        foreach (var f in fills)
        {
            if (!f.IsDirty)
                continue;

            dirtyFills.Add(f);
        }

        // Runs for every exchange type, including client-side, and must finish before the DTOs are
        // taken.
        await UpdateCustomCurrencyValuesOnFills(dirtyFills);
        
        var dirtyDTOs = new List<SWFillDTO>(dirtyFills.Count);
        foreach (var fill in dirtyFills)
        {
            dirtyDTOs.Add(fill.GetDTO());
            // Clearing the flag here keeps a fill from being resent until it is flagged dirty
            // again.
            fill.IsDirty = false;
        }
        
        // Nothing is sent when no fill was dirty.
        if (dirtyDTOs.Count == 0)
            return;

        // One notification object is shared by all subscribers.
        var fn = new SWFillNotification
        {
            ApiKeyUniqueId = Key.UniqueId,
            AddedOrUpdated = dirtyDTOs,
        };

        foreach (KeyValuePair<Func<SWFillNotification, Task>, SWBuffer<SWFillNotification>> subscriberPair in _fillDeltaSubscribers)
        {
            try
            {
                if (subscriberPair.Key == null)
                    continue;

                await subscriberPair.Value.Enqueue(fn);
            }
            catch (Exception e)
            {
                await Logger.Error(e, "NotifyFills");
            }
        }
    }

    private async Task UpdateCustomCurrencyValuesOnFills(List<SWFill> fills)
    {
        await Task.WhenAll(fills.Select(f => UpdateCustomCurrencyValueOnSingleFill(f)).ToList()).WithAggregatedExceptions();
    }

    /// <summary>
    /// Converts only the filled quantity. Fills carry no fee conversion here, and no conversion
    /// timestamp is set.
    /// </summary>
    private async Task UpdateCustomCurrencyValueOnSingleFill(SWFill fill)
    {
        var userCurrency = _exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency();
        fill.UserCurrency = userCurrency;

        // A zero quantity converts to zero directly, with no instrument lookup or conversion call.
        if(fill.FilledQuantity == 0)
        {
            fill.FilledQuantityUserCurrency = 0;
            return;
        }

        // On a failed lookup or conversion, FilledQuantityUserCurrency keeps its earlier value and
        // a warning is logged once.
        if (!TryGetAccountInstrumentInternal(fill.SymbolSW, out var accountInstrument))
        {
            Logger?.LogWarningMessageOnce( $"Could not look up AccountInstrument {fill.SymbolSW} on Exchange {Key.ExchangeName} to calculate Filled Quantity in user Currency. This can have a significant impact if the user is running bots.");
        }
        else
        {
            var currency = accountInstrument.DefaultQuantityCurrencyType == CurrencyType.Multiplier
                ? accountInstrument.GetMultiplierCurrency()
                : accountInstrument.GetDefaultQuantityCurrency();

            var conversion =
                await _exchangeServicePackage.TheCurrencyConverter.ConvertCurrency(currency, fill.UserCurrency, 1, Key.ExchangeName, Key.Site);

            if (conversion.ReturnedValue == null)
            {
                Logger?.LogWarningMessageOnce(
                    $"Could not perform a currency conversion on a fill for {fill.SymbolSW} on Exchange {Key.ExchangeName} to calculate Filled Quantity in User Currency. This can have a significant impact if the user is running bots.");
            }
            else
            {
                var basePriceOrDefaultQtyInUserCurrency = conversion.ReturnedValue.Value;

                var multiplier = accountInstrument.Multiplier ?? 1M;

                var finalMultiplierInUserCurrency = accountInstrument.DefaultQuantityCurrencyType == CurrencyType.Multiplier
                    ? basePriceOrDefaultQtyInUserCurrency * multiplier
                    : basePriceOrDefaultQtyInUserCurrency;

                // Same rate formula as for orders: quantity times the one-unit rate, scaled by the
                // multiplier for multiplier-type instruments.
                fill.FilledQuantityUserCurrency = fill.FilledQuantity * finalMultiplierInUserCurrency;
            }
        }
    }

    /// <summary>
    /// Wraps a single exchange order id in a ReconTriesExceeded message for this key and sends it
    /// through the recon buffer.
    /// </summary>
    private Task NotifyOrderReconTriesExceeded(string exchangeOrderId)
    {
        var reconsTriesExceeded = new ReconTriesExceeded
        {
            ApiKeyUniqueId = Key.UniqueId
        };
        reconsTriesExceeded.ExchangeOrderIds.Add(exchangeOrderId);

        return NotifyReconFeedback(reconsTriesExceeded);
    }

    protected async Task NotifyReconFeedback(ReconTriesExceeded reconTriesExceeded)
    {
        if (_swExchangeInfo.IsDisposed)
            return;

        // Feedback is queued rather than delivered directly. Subscribers get it when
        // PassAlongReconFeedback runs for the item.
        await _reconFeedbackBuffer.Enqueue(reconTriesExceeded);
    }

    private async Task PassAlongReconFeedback(ReconTriesExceeded reconTriesExceeded)
    {
        // Callbacks are awaited one after another, so a slow subscriber delays those after it. An
        // exception is logged and the next callback still runs.
        foreach (var sub in _reconFeedbackSubscribers)
        {
            try
            {
                await sub(reconTriesExceeded);
            }
            catch (Exception e)
            {
                await Logger.Error(e, "PassAlongReconFeedback");
            }
        }
    }

    /// <summary>
    /// Sets the display currency to the raw base currency first, so it stays there when Bob is null
    /// or no prefix yields a mapping.
    /// </summary>
    protected async Task SetSWBalanceDisplayBaseCurrency(SWBalance balance, bool logMessage = false)
    {
        balance.SWDisplayBaseCurrency = balance.BaseCurrency;

        if (Bob == null)
        {
            await Logger.LogDebugMessageOnce($"Null Bob encountered on {balance.ExchangeName}. Display base currency cannot be mapped. Please ask a developer to look at this.");
            return;
        }

        var prefixes = Bob.MultiplierPrefixesForDisplay;

        // Prefixes are tried in descending order of their values, and the first one that both
        // matches and has a mapping wins.
        foreach (var pair in prefixes.OrderByDescending(x => x.Value))
        {
            var prefix = pair.Key.ToUpper();
            var baseCurrency = balance.BaseCurrency.ToUpper();

            // Matching ignores case, because both sides are upper-cased.
            if(baseCurrency.StartsWith(prefix))
            {
                // The mapping is looked up by the whole upper-cased base currency, not by the
                // prefix. If "XABC" starts with prefix "X" but the mapping has no "XABC" entry,
                // the loop moves on to the next prefix.
                if (Bob.BaseToDisplayBaseCurrencyMapping.TryGetValue(baseCurrency, out var displayCurrency))
                {
                    balance.SWDisplayBaseCurrency = displayCurrency;
                    
                    if (logMessage)
                    {
                        await Logger.LogInfoMessageOnce($"Set spot base currency for display to {displayCurrency} for {balance.BaseCurrency} on {Bob.ExchangeName}");
                        // Whether it returns after logging or breaks without logging, the loop
                        // ends after the first mapping found.
                        return;
                    }

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Stamps the new balance with the account key fields and the current user base currency.
    /// </summary>
    protected SWBalance GetNewSWBalance(string? uniqueId)
    {
        var r = new SWBalance
        {
            ExchangeBalanceKey = uniqueId,
            ExchangeName = Key.ExchangeName,
            ExchangeSite = Key.Site,
            AccountName = Key.AccountName,
            ApiKeyUniqueId = Key.UniqueId,
            UserCurrency = _exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency()
        };

        // The hash is computed only after the object initializer has assigned the key fields.
        r.SetBalanceHash();
        return r;
    }

    protected SWPosition GetNewSWPosition(string? uniqueId)
    {
        // Positions get the key fields but no user currency, unlike balances, orders and fills.
        var r = new SWPosition
        {
            Id = uniqueId,
            ExchangeName = Key.ExchangeName,
            ExchangeSite = Key.Site,
            AccountName = Key.AccountName,
            ApiKeyUniqueId = Key.UniqueId
        };

        r.SetPositionHash();
        return r;
    }

    protected SWOrder GetNewSWOrder(string? orderId)
    {
        // Orders and fills receive the user base currency through their constructor, while
        // balances get it as a property.
        var r = new SWOrder(_exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency())
        {
            Id = orderId,
            ExchangeName = Key.ExchangeName,
            ExchangeSite = Key.Site,
            AccountName = Key.AccountName,
            ApiKeyUniqueId = Key.UniqueId
        };

        r.SetOrderHash();
        return r;
    }

    protected SWFill GetNewSWFill(string? uniqueId)
    {
        var r = new SWFill(_exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency()){
            Id = uniqueId,
            ExchangeName = Key.ExchangeName,
            ExchangeSite = Key.Site,
            AccountName = Key.AccountName,
            ApiKeyUniqueId = Key.UniqueId
        };

        r.SetFillHash();
        return r;
    }
}
