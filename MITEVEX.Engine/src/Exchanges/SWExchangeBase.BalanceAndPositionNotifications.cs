/*
 * Part of the exchange base class: it decodes order flags from the end of a client order id,
 * attaches a pending creation source to an order, and pushes balance and position deltas to
 * subscriber buffers. In a change notification, the code converts currency values first, except on
 * client-side exchanges. It then collects entries flagged IsDirty, clears the flag, turns them
 * into DTOs and enqueues one notification per subscriber. Removal notifications instead carry a
 * Deleted list and an empty AddedOrUpdated list. A failure for one subscriber is logged and the
 * loop moves on to the next.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.ClientSide;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;
using System.Net.WebSockets;

namespace MITEVEX.Engine.Exchanges;

public abstract partial class SWExchangeBase : ISWExchange
{
    /// <summary>
    /// Reads the version from the last character and sends only version '0' on to the decoder; any
    /// other version gives (null, null). Example: "abc110" ends in '0', so it decodes to algo true
    /// and bot true.
    /// </summary>
    protected virtual (bool? isAlgoOrder, bool? isBotOrder) ExtractAlgoAndBotOrderFromClientOrderId(string clientOrderId)
    {
        if (clientOrderId == null)
        {
            return (null, null);
        }

        // Three characters are the minimum the version-0 layout indexes from the end, so this
        // check keeps [^3] in range.
        if (clientOrderId.Length < 3)
        {
            return (null, null);
        }

        var version = clientOrderId[^1];
        if (version == '0')
        {
            return ExtractAlgoAndBotOrderFromClientOrderIdVersion0(clientOrderId);
        }

        return (null,null);
    }

    /// <summary>
    /// Version-0 layout from the end is version, then algo flag, then bot flag, and any character
    /// other than '1' reads as false. Example: "xy010" gives algo from '1' = true and bot from '0'
    /// = false, returning (true, false).
    /// </summary>
    private (bool? isAlgoOrder, bool? isBotOrder) ExtractAlgoAndBotOrderFromClientOrderIdVersion0(string clientOrderId)
    {
        var algoChar = clientOrderId[^2];
        var botChar = clientOrderId[^3];
        var bot = botChar == '1';
        var algo = algoChar == '1';
        return (algo, bot);
    }

    /// <summary>
    /// Uses TryRemove, so a stored creation source is consumed once; a second order with the same
    /// ClientOrderId finds nothing and is left unchanged.
    /// </summary>
    protected void AssignSourceGuidAndCreationSourceIfClientOrderIdExists(SWOrder swOrder)
    {
        if (swOrder.ClientOrderId.IsNullOrEmpty())
        {
            return;
        }

        if (_orderCreationSource.TryRemove(swOrder.ClientOrderId, out var result))
        {
            swOrder.OrderCreationSource = result.Item1;
            // Guid.Empty means no source guid was stored, so the order keeps whatever SourceGuid
            // it already had.
            if (result.Item2 != Guid.Empty)
            {
                swOrder.SourceGuid = result.Item2;
            }
        }
    }

    /// <summary>
    /// Reports the given balances as deleted to every subscriber. It does not check disposal and
    /// does not touch _balances itself.
    /// </summary>
    protected async Task NotifyBalancesRemoved(List<SWBalance> balances)
    {
        foreach (var subscriber in _balanceDeltaSubscribers)
        {
            try
            {
                // Subscribers with a null key are skipped rather than treated as an error.
                if (subscriber.Key == null)
                {
                    continue;
                }

                var buffer = subscriber.Value;
                // The Deleted list is rebuilt for each subscriber, so each notification gets its
                // own DTO list.
                var notification = new SWBalanceNotification
                {
                    ApiKeyUniqueId = Key.UniqueId,
                    AddedOrUpdated = new List<SWBalanceDTO>(),
                    Deleted = balances.Select(x => x.GetDTO()).ToList()
                };

                await buffer.Enqueue(notification);
            }
            catch (Exception e)
            {
                await Logger.Error(e, "NotifyBalancesRemoved");
            }
        }
    }

    /// <summary>
    /// Reads _balances at send time, so calling it after the dictionary has been cleared would send
    /// an empty Deleted list.
    /// </summary>
    protected async Task NotifyAllBalancesRemoved()
    {
        foreach (var subscriber in _balanceDeltaSubscribers)
        {
            try
            {
                if (subscriber.Key == null)
                {
                    continue;
                }

                var buffer = subscriber.Value;
                var notification = new SWBalanceNotification
                {
                    ApiKeyUniqueId = Key.UniqueId,
                    AddedOrUpdated = new List<SWBalanceDTO>(),
                    Deleted = _balances.Select(x => x.Value.GetDTO()).ToList()
                };

                await buffer.Enqueue(notification);
            }
            catch (Exception e)
            {
                await Logger.Error(e, "NotifyAllBalancesRemoved");
            }
        }
    }

    #region METHODS
    /// <summary>
    /// Sends only balances that changed since the last call, and sends nothing at all once the
    /// exchange info is disposed.
    /// </summary>
    protected async Task NotifyBalancesChanged()
    {
        if (_swExchangeInfo.IsDisposed)
        {
            return;
        }

        var allBalances = _balances.ValuesList;
        if (this is not ClientSideSWExchange)
        {
            // Conversion runs before the dirty scan so the DTOs built below carry the freshly
            // converted values; client-side exchanges skip it.
            await UpdateCustomCurrencyValuesOnBalances(allBalances);
        }

        var balancesToSend = new List<SWBalance>();
        foreach (var balance in allBalances)
        {
            if (balance.IsDirty)
            {
                balancesToSend.Add(balance);
                // The flag is cleared as soon as the balance is collected, before any enqueue. If
                // enqueueing fails, the balance is not sent again until something marks it dirty
                // again.
                balance.IsDirty = false;
            }
        }

        if (balancesToSend.Count > 0)
        {
            // One DTO list is built once and shared by every subscriber's notification.
            var balancesToSendAsDTOs = balancesToSend.Select(x => x.GetDTO()).ToList();
            foreach (var subscriber in _balanceDeltaSubscribers)
            {
                try
                {
                    if (subscriber.Key == null)
                    {
                        continue;
                    }

                    var buffer = subscriber.Value;
                    var notification = new SWBalanceNotification
                    {
                        ApiKeyUniqueId = Key.UniqueId,
                        AddedOrUpdated = balancesToSendAsDTOs,
                    };

                    await buffer.Enqueue(notification);
                }
                catch (Exception e)
                {
                    await Logger.Error(e, "NotifyBalancesChanged");
                }
            }
        }
    }

    /// <summary>
    /// Fills the BTC and user-currency fields of each balance through the per-balance conversion
    /// cache. The branch is chosen in this order: USD_NAV present, Unknown classification,
    /// CoinGecko id present, otherwise the exchange's own base currency code.
    /// </summary>
    internal virtual async Task UpdateCustomCurrencyValuesOnBalances(List<SWBalance> balances)
    {
        foreach (var balance in balances)
        {
            // UserCurrency is refreshed on every pass, even for balances the throttle below then
            // skips.
            balance.UserCurrency = _exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency();
            // Throttle example: with a 10-second minimum, a balance converted 4 s ago and not
            // flagged is skipped, while one converted 12 s ago is converted again.
            if (SWDateTime.UTCNow - balance.LastCurrencyConversionTime < TimeSpan.FromSeconds(_minSecondsBetweenCurrencyConversions) && !balance.IsDirtyForCurrencyConversion)
            {
                continue;
            }

            // When a USD NAV exists, NAV is converted from USD, wallet balance is set equal to
            // that NAV, and UPnl is zero. UserCurrency_Available is not set in this branch.
            if (balance.USD_NAV != null)
            {
                balance.BTC_NAV = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"BTC_NAV", "USD", "BTC", balance.USD_NAV, Key.ExchangeName, Key.Site);
                balance.BTC_UPnl = 0;

                balance.UserCurrency_NAV = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"UserCurrency_NAV", "USD", balance.UserCurrency, balance.USD_NAV, Key.ExchangeName, Key.Site);
                balance.UserCurrency_WalletBalance = balance.UserCurrency_NAV;
                balance.UserCurrency_UPnl = 0;
            }
            else if (balance.Classification == CoinClassification.Unknown)
            {
                // Unknown coins get their converted values cleared to null, while the UPnl fields
                // are set to 0 rather than null.
                balance.BTC_NAV = null;
                balance.BTC_UPnl = 0;

                balance.UserCurrency_WalletBalance = null;
                balance.UserCurrency_NAV = null;
                balance.UserCurrency_UPnl = 0;
                balance.UserCurrency_Available = null;
            }
            else if (!string.IsNullOrEmpty(balance.CoinGeckoId))
            {
                // Each figure is first looked up by CoinGecko id and, if that gives null, looked
                // up again by CoinGecko symbol under the same cache key.
                balance.BTC_UPnl = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"BTC_UPnl", balance.CoinGeckoId, "BTC", balance.BaseCurrency_UPnl, Key.ExchangeName, Key.Site);
                if (balance.BTC_UPnl == null)
                {
                    balance.BTC_UPnl = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"BTC_UPnl", balance.CoinGeckoSymbol, "BTC", balance.BaseCurrency_UPnl, Key.ExchangeName, Key.Site);
                }

                balance.BTC_NAV = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"BTC_NAV", balance.CoinGeckoId, "BTC", balance.BaseCurrency_NAV, Key.ExchangeName, Key.Site);
                if (balance.BTC_NAV == null)
                {
                    balance.BTC_NAV = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"BTC_NAV", balance.CoinGeckoSymbol, "BTC", balance.BaseCurrency_NAV, Key.ExchangeName, Key.Site);
                }

                balance.UserCurrency_WalletBalance = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"UserCurrency_WalletBalance", balance.CoinGeckoId, balance.UserCurrency, balance.BaseCurrency_WalletBalance, Key.ExchangeName, Key.Site);
                if (balance.UserCurrency_WalletBalance == null)
                {
                    balance.UserCurrency_WalletBalance = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"UserCurrency_WalletBalance", balance.CoinGeckoSymbol, balance.UserCurrency, balance.BaseCurrency_WalletBalance, Key.ExchangeName, Key.Site);
                }

                balance.UserCurrency_UPnl = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"UserCurrency_UPnl", balance.CoinGeckoId, balance.UserCurrency, balance.BaseCurrency_UPnl, Key.ExchangeName, Key.Site);
                if (balance.UserCurrency_UPnl == null)
                {
                    balance.UserCurrency_UPnl = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"UserCurrency_UPnl", balance.CoinGeckoSymbol, balance.UserCurrency, balance.BaseCurrency_UPnl, Key.ExchangeName, Key.Site);
                }

                balance.UserCurrency_NAV = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"UserCurrency_NAV", balance.CoinGeckoId, balance.UserCurrency, balance.BaseCurrency_NAV, Key.ExchangeName, Key.Site);
                if (balance.UserCurrency_NAV == null)
                {
                    balance.UserCurrency_NAV = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"UserCurrency_NAV", balance.CoinGeckoSymbol, balance.UserCurrency, balance.BaseCurrency_NAV, Key.ExchangeName, Key.Site);
                }

                balance.UserCurrency_Available = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"UserCurrency_Available", balance.CoinGeckoId, balance.UserCurrency, balance.BaseCurrency_Available, Key.ExchangeName, Key.Site);
                if (balance.UserCurrency_Available == null)
                {
                    balance.UserCurrency_Available = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"UserCurrency_Available", balance.CoinGeckoSymbol, balance.UserCurrency, balance.BaseCurrency_Available, Key.ExchangeName, Key.Site);
                }
            }
            else
            {
                // No fallback is used here; each figure is converted straight from the exchange's
                // base currency code and may stay null.
                balance.BTC_UPnl = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"BTC_UPnl", balance.BaseCurrency, "BTC", balance.BaseCurrency_UPnl, Key.ExchangeName, Key.Site);
                balance.BTC_NAV = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"BTC_NAV", balance.BaseCurrency, "BTC", balance.BaseCurrency_NAV, Key.ExchangeName, Key.Site);
                balance.UserCurrency_WalletBalance = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"UserCurrency_WalletBalance", balance.BaseCurrency,  balance.UserCurrency, balance.BaseCurrency_WalletBalance, Key.ExchangeName, Key.Site);
                balance.UserCurrency_UPnl = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"UserCurrency_UPnl", balance.BaseCurrency,  balance.UserCurrency, balance.BaseCurrency_UPnl, Key.ExchangeName, Key.Site);
                balance.UserCurrency_NAV = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"UserCurrency_NAV", balance.BaseCurrency,  balance.UserCurrency, balance.BaseCurrency_NAV, Key.ExchangeName, Key.Site);
                balance.UserCurrency_Available = await balance.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, $"UserCurrency_Available", balance.BaseCurrency,  balance.UserCurrency, balance.BaseCurrency_Available, Key.ExchangeName, Key.Site);
            }
            // One coin's price in the user currency is the NAV conversion's rate: 2 BTC worth 120,000 give 60,000.
            balance.PriceInUserCurrency = balance.BaseCurrency_NAV is decimal nav && nav != 0 ? balance.UserCurrency_NAV / nav : null;

            // Reached by every branch that was not throttled, including the Unknown branch, so the
            // throttle window restarts from now.
            balance.LastCurrencyConversionTime = SWDateTime.UTCNow;
            balance.IsDirtyForCurrencyConversion = false;
        }
        
    }

    /// <summary>
    /// Reports every position currently in _positions as deleted to each subscriber, without a
    /// disposal check.
    /// </summary>
    protected async Task NotifyAllPositionsRemoved()
    {
        foreach (var subscriber in _positionDeltasSubscribers)
        {
            try
            {
                if (subscriber.Key == null)
                {
                    continue;
                }

                var buffer = subscriber.Value;
                var notification = new SWPositionNotification
                {
                    ApiKeyUniqueId = Key.UniqueId,
                    AddedOrUpdated = new List<SWPositionDTO>(),
                    Deleted = _positions.Select(x => x.Value.GetDTO()).ToList()
                };

                await buffer.Enqueue(notification);
            }
            catch (Exception e)
            {
                await Logger.Error(e, "NotifyAllPositionsRemoved");
            }
        }
    }

    /// <summary>
    /// The exchange info is updated and announced on every call, even when no position turns out to
    /// be dirty.
    /// </summary>
    protected async Task NotifyPositionsChanged()
    {
        if (_swExchangeInfo.IsDisposed)
        {
            return;
        }

        var positionList = _positions.ValuesList;
        // Counts open positions only. Example: exchange quantities 0, 1.5 and -2 give a count of
        // 2.
        _swExchangeInfo.PositionsCount = positionList.Where(x => x.QuantityExchange != 0).Count();

        await NotifySWExchangeInfoChanged();

        if (this is not ClientSideSWExchange)
        {
            // Currency values are updated before the custom calculations run, so those
            // calculations see converted figures; client-side exchanges skip both.
            await UpdateCustomCurrencyValuesOnPositions(positionList);
            await PerformCustomCalcsOnPositions(positionList);
        }

        var positionsToSend = new List<SWPosition>();
        foreach (var position in positionList)
        {
            if (position.IsDirty)
            {
                positionsToSend.Add(position);
                // As with balances, the dirty flag is cleared before sending, so a failed enqueue
                // does not cause a resend.
                position.IsDirty = false;
            }
        }

        if (positionsToSend.Count > 0)
        {
            // A single DTO list is shared by all subscriber notifications.
            var positionsToSendAsDTOs = positionsToSend.Select(x => x.GetDTO()).ToList();
            foreach (var subscriber in _positionDeltasSubscribers)
            {
                try
                {
                    if (subscriber.Key == null)
                    {
                        continue;
                    }

                    var buffer = subscriber.Value;
                    var notification = new SWPositionNotification
                    {
                        ApiKeyUniqueId = Key.UniqueId,
                        AddedOrUpdated = positionsToSendAsDTOs,
                    };

                    await buffer.Enqueue(notification);
                }
                catch (Exception e)
                {
                    await Logger.Error(e, "NotifyPositionsChanged");
                }
            }
        }

       
    }
    #endregion
}
