/*
 * Mirrors Bybit order, position and fill data into the engine's shared order map and position
 * objects. Spot, linear and inverse orders each follow the same path. A polling method checks a
 * permission flag and fetches open orders, then hands them to an update method. That method
 * creates or refreshes SWOrders, can reconcile against order history by passing itself back as the
 * callback, and notifies listeners. Price and trade-metadata handlers copy mark price, last price
 * and open interest onto the positions of the matching instrument, and notify only when a value
 * changed. Fill methods fetch executions since shortly before the last successful recon and pass
 * them to OnExecutions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using static MITEVEX.Engine.Models.Private.SWOrderExtensions;
using SWInstrument = MITEVEX.Engine.Models.Public.SWInstrument;

namespace MITEVEX.Engine.Exchanges.Bybit;

public partial class BybitSWExchange : SWExchangeBase
{
    #region Update From Exchange

    /// <summary>
    /// Copies a Bybit position's settings onto the account instrument and returns true if any field
    /// changed, so the caller can decide whether to publish. The four checks (position mode,
    /// leverage, margin mode, risk limit) are independent of each other.
    /// </summary>
    private bool UpdateAccountInstrumentFromPosition(AccountInstrument accountInstrument, Bybit_Position position, PositionSide positionSide, MarginMode marginMode, string riskLimitCurrency)
    {
        // Stays false when every check finds the stored values already equal to the position's.
        var accountInstrumentUpdated = false;

        //position mode
        if (!string.Equals(position.PositionStatus, "inactive", StringComparison.OrdinalIgnoreCase) && positionSide != PositionSide.None)
        {
            // Only a position that is not inactive and has a known side decides the mode. A Flat
            // side means one-way mode and any other side means hedge mode. An inactive position or
            // side None leaves the mode untouched.
            var positionMode = positionSide == PositionSide.Flat
                ? PositionMode.OneWayMode
                : PositionMode.HedgeMode;
            if (accountInstrument.PositionMode != positionMode)
            {
                accountInstrument.PositionMode = positionMode;
                accountInstrumentUpdated = true;
            }
        }

        //leverage
        if (position.Leverage != null &&
            (accountInstrument.CrossMarginLeverage != position.Leverage || accountInstrument.IsolatedMarginLeverage != position.Leverage))
        {
            // If either stored leverage differs, both cross and isolated leverage are overwritten
            // with the position's single value, so after an update the two are always equal.
            accountInstrument.CrossMarginLeverage = position.Leverage;
            accountInstrument.IsolatedMarginLeverage = position.Leverage;
            accountInstrumentUpdated = true;
        }

        // Margin mode is taken from the caller only for classic accounts. On other accounts this
        // check is skipped and the stored mode stays as it was.
        if (_accountConfig.IsClassicAccount && accountInstrument.MarginMode != marginMode)
        {
            accountInstrument.MarginMode = marginMode;
            accountInstrumentUpdated = true;
        }

        // The limit value and its currency move together. For example, the same limit of 2,000,000
        // reported with a different riskLimitCurrency still rewrites both fields.
        if (position.RiskLimitValue != null &&
            (accountInstrument.MaxPositionValue != position.RiskLimitValue || accountInstrument.MaxPositionValueCurrency != riskLimitCurrency))
        {
            accountInstrument.MaxPositionValue = position.RiskLimitValue;
            accountInstrument.MaxPositionValueCurrency = riskLimitCurrency;
            accountInstrumentUpdated = true;
        }

        return accountInstrumentUpdated;
    }
    #endregion

    #region OnNext
    /// <summary>
    /// Pushes open interest from trade metadata onto every position of the matching instrument and
    /// kind. Symbols without an account instrument are ignored.
    /// </summary>
    private async Task OnSWTradeMetadata(SWTradeMetadatumDTO sWTradeMetadatum)
    {
        if (!TryGetAccountInstrumentInternal(sWTradeMetadatum.SymbolSW, out var accountInstrument))
            return;

        // One flag for the whole loop means listeners are notified at most once per message,
        // however many positions changed.
        var positionUpdated = false;
        foreach (var position in GetPositionsForSymbolAndKind(accountInstrument))
        {
            // A null open interest leaves positions alone rather than clearing them.
            if (sWTradeMetadatum.OpenInterestInDefaultCurrency != null &&
                position.InstrumentOpenInterest != sWTradeMetadatum.OpenInterestInDefaultCurrency.Value)
            {
                positionUpdated = true;
                position.InstrumentOpenInterest = sWTradeMetadatum.OpenInterestInDefaultCurrency.Value;
            }
        }
        if (positionUpdated)
            await NotifyPositionsChanged();
    }

    /// <summary>
    /// Follows the same pattern as the metadata handler, but for mark and last prices. Each price
    /// is checked separately, so a message carrying only a mark price updates just that field.
    /// </summary>
    private async Task OnSWPrice(SWPriceDTO swPrice)
    {
        if (!TryGetAccountInstrumentInternal(swPrice.SymbolSW, out var accountInstrument))
            return;

        var positionUpdated = false;
        foreach (var position in GetPositionsForSymbolAndKind(accountInstrument))
        {
            if (swPrice.MarkPrice != null &&
                position.MarkPriceQuoteCurrency != swPrice.MarkPrice.Value)
            {
                positionUpdated = true;
                position.MarkPriceQuoteCurrency = swPrice.MarkPrice.Value;
            }
            if (swPrice.LastPrice != null &&
                position.LastPriceQuoteCurrency != swPrice.LastPrice.Value)
            {
                positionUpdated = true;
                position.LastPriceQuoteCurrency = swPrice.LastPrice.Value;
            }
        }
        // Notifies only if at least one price actually moved; a repeated mark price of 100.5
        // causes no notification.
        if (positionUpdated)
            await NotifyPositionsChanged();
    }
    #endregion

    #region Orders - Update

    /// <summary>
    /// Polls spot open orders and feeds them through UpdateSpotOrders with reconciliation
    /// requested. Returns early once spot permission has been found missing.
    /// </summary>
    protected async Task GetSpotOrdersAndUpdate()
    {
        try
        {
            if (!_accountConfig.HasSpotTradingPermissions)
                return;

            var response = await _bybitPrivateExchange.GetSpotOpenOrders();
            await UpdateSpotOrders(response, true);
        }
        catch (ExchangeException ex)
        {
            // An authentication error code marks the key as lacking spot permission and logs once.
            // Later calls then return at the permission check without calling the exchange. Any
            // other exchange error propagates to the caller.
            if (_accountConfig.AuthenticationErrors.Contains(ex.ExchangeError.ExchangeErrorCode))
            {
                await Logger.LogWarningMessageOnce($"The API key you used to connect to {PrivateExchange.ExchangeName} is not permissioned for Spot orders. {GetMessageToAppendToAuthenticationFailure()}");
                _accountConfig.HasSpotTradingPermissions = false;
            }
            else
            {
                throw;
            }
        }
    }
    /// <summary>
    /// Merges a batch of Bybit spot orders into _orders, building an SWOrder for each unseen order
    /// ID and refreshing state, quantities, fills and fees. When enforceRecon is still true after
    /// the loop, it reconciles against spot order history. Listeners are notified after every
    /// batch, even an empty one.
    /// </summary>
    private async Task UpdateSpotOrders(List<Bybit_Order> orders, bool enforceRecon)
    {
        foreach (var order in orders)
        {
            // Orders without an ID can't be looked up or stored, so they are logged once and
            // skipped.
            if (string.IsNullOrEmpty(order.OrderId))
            {
                await Logger.LogWarningMessageOnce("Ixnoren encountered a null order ID for a spot order on Bybit.", order);
                continue;
            }

            // Lookup is by the exchange order ID. A miss means the order is new to the engine and
            // is built from instrument data below.
            if (!_orders.TryGetValue(order.OrderId, out var swOrder)) //new one 
            {
                var uniqueExchangeSymbol = new UniqueExchangeSymbol(order.Symbol, ExchangeInstrumentKind.Spot);
                // An order whose symbol maps to no known spot instrument is skipped entirely, so
                // it never enters _orders through this method.
                if (!Bob.GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out var swInstrument))
                {
                    await Logger.LogWarningMessageOnce($"Unable to retrieve SWInstrument from UniqueExchangeSymbol {uniqueExchangeSymbol} on Bybit. This order will not be shown.", order);
                    continue;
                }

                swOrder = GetNewSWOrder(order.OrderId);

                // An empty OrderLinkId leaves ClientOrderId as GetNewSWOrder produced it.
                if (!string.IsNullOrEmpty(order.OrderLinkId))
                {
                    swOrder.ClientOrderId = order.OrderLinkId;
                }

                swOrder.SWDisplayBaseCurrency = swInstrument.SWDisplayBaseCurrency;
                swOrder.InstrumentHashCode = swInstrument.HashCode;
                swOrder.SymbolExchange = order.Symbol;
                swOrder.SymbolSW = swInstrument.SymbolSW;
                // Spot orders are always recorded with a Flat position side.
                swOrder.PositionSide = PositionSide.Flat;
                swOrder.BaseCurrency = swInstrument.BaseCurrency;
                swOrder.QuoteCurrency = swInstrument.QuoteCurrency;
                swOrder.InstrumentKind = swInstrument.InstrumentKind;
                swOrder.ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind;
                swOrder.TriggerReferencePrice = TriggerReferencePrice.LastPrice;
                swOrder.QuantityExchangeUnit = swInstrument.GetDefaultQuantityCurrency();
                // Without a creation time from the exchange, both timestamps fall back to the
                // current time.
                swOrder.TimeReceivedAsReportedByExchange = order.CreatedTime != null
                    ? TimeUtils.DateTimeFromMilliseconds(order.CreatedTime.Value)
                    : SWDateTime.UTCNow;
                swOrder.ExchangeOrPOCOCreationTimeUTC = order.CreatedTime != null
                    ? TimeUtils.DateTimeFromMilliseconds(order.CreatedTime.Value)
                    : SWDateTime.UTCNow;
                // Called after ClientOrderId has been assigned, so it sees the exchange's link ID.
                AssignSourceGuidAndCreationSourceIfClientOrderIdExists(swOrder);
                // The order is stored before its state fields are filled, so a skip further down
                // still leaves it in _orders.
                _orders.TryAdd(swOrder.Id, swOrder);
            }

            // Reapplied on every update, so an order first stored with the current-time fallback
            // gets the exchange's creation time once a later message carries it.
            if (order.CreatedTime != null)
            {
                swOrder.TimeReceivedAsReportedByExchange = TimeUtils.DateTimeFromMilliseconds(order.CreatedTime.Value);
                swOrder.ExchangeOrPOCOCreationTimeUTC = TimeUtils.DateTimeFromMilliseconds(order.CreatedTime.Value);
            }

            // When this check returns false, the order keeps its current fields. enforceRecon is
            // also switched off for the whole batch, so a single such order suppresses the history
            // reconciliation after the loop.
            if (!await ShouldUpdateSWOrderBasedOnExchangeUpdateTime(order.UpdatedTime, swOrder))
            {
                enforceRecon = false;
                continue;
            }

            // Keeps the raw Bybit order on the SWOrder.
            swOrder.Tag = order;

            // Extraction is retried on every update while ExecutionAlgoOrder is still null. A null
            // bot flag becomes false, and the default branch sets both fields to their default
            // values.
            if (swOrder.ExecutionAlgoOrder == null)
            {
                (swOrder.ExecutionAlgoOrder, swOrder.BotOrder) = ExtractAlgoAndBotOrderFromClientOrderId(swOrder.ClientOrderId) is var (algo, bot) ? (algo, bot ?? false) : default;
            }

            swOrder.Price = order.Price;
            swOrder.OrderStateString = order.OrderStatus;
            swOrder.TimeInForceString = order.TimeInForce;
            // Type, state and time-in-force are mapped through awaited lookups, while the raw
            // status and time-in-force strings are kept alongside.
            swOrder.OrderType = await GetOrderType(order.OrderType, order.StopOrderType); //try to match from platform
            swOrder.OrderState = await GetOrderState(order.OrderStatus);
            swOrder.TimeInForce = await GetTimeInForce(order.TimeInForce);
            // Post-only is carried in the time-in-force string and compared case-insensitively
            // through ToLower.
            swOrder.PostOnly = order.TimeInForce.ToLower() == "postonly";
            // A null side yields false here, so such an order is signed as a buy in the quantity
            // updates below.
            bool isSell = order.Side?.ToLower() == "sell";

            //we need to know what the SizedQty is.

            var currentSizedQuantity = Math.Abs(swOrder.QuantityExchange);

            // The stored quantity may carry a sign, so its absolute value is compared with the
            // reported one. A null reported quantity leaves the stored quantity unchanged.
            if (order.Quantity != null)
            {
                //if there's any change we need to update the quantity
                if (order.Quantity != currentSizedQuantity)
                {
                    // For market buys the reported quantity is converted from quote to base
                    // currency before storing; 100 in quote at a rate of 0.00002 base per quote
                    // becomes 0.002 base. If the conversion returns no value, a warning is logged
                    // once and the previous quantity stays.
                    if (order.Side?.ToLower() == "buy" && swOrder.OrderType == OrderType.Market)
                    {
                        //swap to quote currency.
                        var newQtyBase = (await _exchangeServicePackage.TheCurrencyConverter
                            .ConvertCurrency(swOrder.QuoteCurrency, swOrder.BaseCurrency,
                                order.Quantity,
                                ExchangeName.Bybit, PrivateExchange.Requestor.Key.Site
                            )).ReturnedValue;
                        if (newQtyBase == null)
                        {
                            await Logger.LogWarningMessageOnce("Unable to convert from quote to base currency for a Bybit Spot order in symbolExchange " + swOrder.SymbolExchange);
                        }
                        else
                        {
                            swOrder.UpdateQuantity(isSell, newQtyBase.Value);
                        }

                    }
                    else
                    {
                        swOrder.UpdateQuantity(isSell, order.Quantity.Value);
                    }

                }

            }

            // Filled quantity is refreshed first. Filled quote value and average price are then
            // set from the cumulative executed value and average price, using Bob and the currency
            // converter.
            swOrder.UpdateFilledQuantity(isSell, order.CumulativeExecutedQuantity);
            await swOrder.UpdateFilledQuantityQuoteAndAveragePrice(Bob, isSell, order.CumulativeExecutedValue,
                order.AveragePrice, CurrencyConverter);

            // The fee currency is set only once, from the first update that carries one.
            if (string.IsNullOrEmpty(swOrder.ExchangeFeeCurrency) && !string.IsNullOrEmpty(order.FeeCurrency))
            {
                swOrder.ExchangeFeeCurrency = order.FeeCurrency;
            }
            // The cumulative fee replaces the stored value rather than adding to it, so repeated
            // updates for the same order don't double count.
            if (order.CumulativeExecutedFee != null)
            {
                swOrder.ExchangeFee = order.CumulativeExecutedFee.Value;
            }
        }

        if (enforceRecon)
        {
            // Reconciliation receives the IDs of the whole batch, including skipped orders, along
            // with spot as the only kind and the spot history query. This method is passed as the
            // callback, so orders found in history flow back through the same merge logic.
            await ReconcileOrdersAndUpdateIfNecessary(
                orders.Select(p => p.OrderId).ToHashSet(),
                [ExchangeInstrumentKind.Spot],
                _bybitPrivateExchange.QuerySpotOrderHistory,
                UpdateSpotOrders
            );
        }

        await NotifyOrdersChanged();
    }
    /// <summary>
    /// Linear derivatives share HasContractOrderPermissions with inverse orders, so an
    /// authentication failure here also stops inverse order polling.
    /// </summary>
    protected async Task GetLinearOrdersAndUpdate()
    {
        try
        {
            if (!_accountConfig.HasContractOrderPermissions)
                return;

            // Open orders are gathered through GetLinearPrivateDataBySettlementCurrency, which
            // wraps the linear open-orders call.
            var response = await GetLinearPrivateDataBySettlementCurrency(_bybitPrivateExchange.GetLinearDerivativesOpenOrders);
            await UpdateLinearOrders(response, true);
        }
        catch (ExchangeException ex)
        {
            if (_accountConfig.AuthenticationErrors.Contains(ex.ExchangeError.ExchangeErrorCode))
            {
                await Logger.LogWarningMessageOnce($"The API key you used to connect to {PrivateExchange.ExchangeName} is not permissioned for Linear Derivatives orders. {GetMessageToAppendToAuthenticationFailure()}");
                _accountConfig.HasContractOrderPermissions = false;
            }
            else
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Performs the same merge as the spot version, with these differences. The fee currency
    /// defaults to the quote currency at creation. Settlement currency and expiry are copied from
    /// the instrument. Position side comes from the position index, and reduce-only is read.
    /// Quantity is taken as reported, with no conversion or change check.
    /// </summary>
    private async Task UpdateLinearOrders(List<Bybit_Order> orders, bool enforceRecon)
    {
        foreach (var order in orders)
        {
            if (string.IsNullOrEmpty(order.OrderId))
            {
                await Logger.LogWarningMessageOnce("Ixnoren encountered a null order ID for a linear derivative order on Bybit.", order);
                continue;
            }

            if (!_orders.TryGetValue(order.OrderId, out var swOrder)) //new one 
            {
                var uniqueExchangeSymbol = new UniqueExchangeSymbol(order.Symbol, ExchangeInstrumentKind.LinearDerivative);
                if (!Bob.GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out var swInstrument))
                {
                    await Logger.LogWarningMessageOnce($"Unable to retrieve SWInstrument from UniqueExchangeSymbol {uniqueExchangeSymbol} on Bybit. This order will not be shown.", order);
                    continue;
                }

                swOrder = GetNewSWOrder(order.OrderId);

                if (!string.IsNullOrEmpty(order.OrderLinkId))
                {
                    swOrder.ClientOrderId = order.OrderLinkId;
                }

                swOrder.SWDisplayBaseCurrency = swInstrument.SWDisplayBaseCurrency;
                swOrder.InstrumentHashCode = swInstrument.HashCode;
                swOrder.SymbolExchange = order.Symbol;
                swOrder.SymbolSW = swInstrument.SymbolSW;
                swOrder.BaseCurrency = swInstrument.BaseCurrency;
                swOrder.QuoteCurrency = swInstrument.QuoteCurrency;
                swOrder.ExchangeFeeCurrency = swOrder.QuoteCurrency; //typically the quote currency for linear.
                swOrder.InstrumentKind = swInstrument.InstrumentKind;
                swOrder.ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind;
                swOrder.TriggerReferencePrice = TriggerReferencePrice.LastPrice;
                swOrder.QuantityExchangeUnit = swInstrument.GetDefaultQuantityCurrency();
                swOrder.TimeReceivedAsReportedByExchange = order.CreatedTime != null
                    ? TimeUtils.DateTimeFromMilliseconds(order.CreatedTime.Value)
                    : SWDateTime.UTCNow;
                swOrder.ExchangeOrPOCOCreationTimeUTC = order.CreatedTime != null
                    ? TimeUtils.DateTimeFromMilliseconds(order.CreatedTime.Value)
                    : SWDateTime.UTCNow;
                // Derivative orders also carry settlement currency and expiry from the instrument;
                // the spot path does not set these.
                swOrder.SettlementCurrency = swInstrument.SettlementCurrency;
                swOrder.ExpiryDateTime = swInstrument.ExpiryDateTime;
                AssignSourceGuidAndCreationSourceIfClientOrderIdExists(swOrder);
                _orders.TryAdd(swOrder.Id, swOrder);
            }

            if (order.CreatedTime != null)
            {
                swOrder.TimeReceivedAsReportedByExchange = TimeUtils.DateTimeFromMilliseconds(order.CreatedTime.Value);
                swOrder.ExchangeOrPOCOCreationTimeUTC = TimeUtils.DateTimeFromMilliseconds(order.CreatedTime.Value);
            }

            // As in the spot path, one order failing this check disables reconciliation for the
            // rest of the batch.
            if (!await ShouldUpdateSWOrderBasedOnExchangeUpdateTime(order.UpdatedTime, swOrder))
            {
                enforceRecon = false;
                continue;
            }

            swOrder.Tag = order;

            if (swOrder.ExecutionAlgoOrder == null)
            {
                (swOrder.ExecutionAlgoOrder, swOrder.BotOrder) = ExtractAlgoAndBotOrderFromClientOrderId(swOrder.ClientOrderId) is var (algo, bot) ? (algo, bot ?? false) : default;
            }

            swOrder.Price = order.Price;
            swOrder.OrderStateString = order.OrderStatus;
            swOrder.TimeInForceString = order.TimeInForce;
            swOrder.OrderType = await GetOrderType(order.OrderType, order.StopOrderType); //try to match from platform
            swOrder.OrderState = await GetOrderState(order.OrderStatus);
            swOrder.TimeInForce = await GetTimeInForce(order.TimeInForce);
            // Unlike spot, the side is derived on every update from PositionIndex through
            // GetPositionSide.
            swOrder.PositionSide = GetPositionSide(order.PositionIndex);
            swOrder.PostOnly = order.TimeInForce.ToLower() == "postonly";
            // Reduce-only arrives as a string and is true only for "true" in any letter case.
            swOrder.ReduceOnly = order.ReduceOnly.ToLower() == "true";
            bool isSell = order.Side.ToLower() == "sell";
            // Quantity is set on every accepted update without comparing it to the stored value.
            swOrder.UpdateQuantity(isSell, order.Quantity);
            swOrder.UpdateFilledQuantity(isSell, order.CumulativeExecutedQuantity);
            await swOrder.UpdateFilledQuantityQuoteAndAveragePrice(Bob, isSell, order.CumulativeExecutedValue,
                order.AveragePrice, CurrencyConverter);

            // Only the cumulative fee amount changes here; the fee currency stays as set when the
            // order was created.
            if (order.CumulativeExecutedFee != null)
            {
                swOrder.ExchangeFee = order.CumulativeExecutedFee.Value;
            }
        }

        if (enforceRecon)
        {
            // The linear history query and this method are passed in, so orders recovered from
            // history follow the same merge path.
            await ReconcileOrdersAndUpdateIfNecessary(
                orders.Select(p => p.OrderId).ToHashSet(),
                [ExchangeInstrumentKind.LinearDerivative],
                _bybitPrivateExchange.QueryLinearOrderHistory,
                UpdateLinearOrders
            );
        }

        await NotifyOrdersChanged();
    }
    /// <summary>
    /// Inverse polling checks and clears the same contract permission flag as linear polling. Open
    /// orders come from a single call rather than being split by settlement currency.
    /// </summary>
    protected async Task GetInverseOrdersAndUpdate()
    {
        try
        {
            if (!_accountConfig.HasContractOrderPermissions)
                return;

            var response = await _bybitPrivateExchange.GetInverseDerivativesOpenOrders();
            await UpdateInverseOrders(response, true);
        }
        catch (ExchangeException ex)
        {
            if (_accountConfig.AuthenticationErrors.Contains(ex.ExchangeError.ExchangeErrorCode))
            {
                await Logger.LogWarningMessageOnce($"The API key you used to connect to {PrivateExchange.ExchangeName} is not permissioned for Inverse Derivatives orders. {GetMessageToAppendToAuthenticationFailure()}");
                _accountConfig.HasContractOrderPermissions = false;
            }
            else
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Mirrors UpdateLinearOrders for inverse instruments. The main difference is that the fee
    /// currency defaults to the base currency when the order is created.
    /// </summary>
    private async Task UpdateInverseOrders(List<Bybit_Order> orders, bool enforceRecon)
    {
        foreach (var order in orders)
        {
            if (string.IsNullOrEmpty(order.OrderId))
            {
                await Logger.LogWarningMessageOnce("Ixnoren encountered a null order ID for an inverse derivative order on Bybit.", order);
                continue;
            }

            if (!_orders.TryGetValue(order.OrderId, out var swOrder)) //new one 
            {
                var uniqueExchangeSymbol = new UniqueExchangeSymbol(order.Symbol, ExchangeInstrumentKind.InverseDerivative);
                if (!Bob.GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out var swInstrument))
                {
                    await Logger.LogWarningMessageOnce($"Unable to retrieve SWInstrument from UniqueExchangeSymbol {uniqueExchangeSymbol} on Bybit. This order will not be shown.", order);
                    continue;
                }

                swOrder = GetNewSWOrder(order.OrderId);

                if (!string.IsNullOrEmpty(order.OrderLinkId))
                {
                    swOrder.ClientOrderId = order.OrderLinkId;
                }

                swOrder.SWDisplayBaseCurrency = swInstrument.SWDisplayBaseCurrency;
                swOrder.InstrumentHashCode = swInstrument.HashCode;
                swOrder.SymbolExchange = order.Symbol;
                swOrder.SymbolSW = swInstrument.SymbolSW;
                swOrder.BaseCurrency = swInstrument.BaseCurrency;
                swOrder.QuoteCurrency = swInstrument.QuoteCurrency;
                swOrder.ExchangeFeeCurrency = swOrder.BaseCurrency; //typically the base currency for inverse.
                swOrder.InstrumentKind = swInstrument.InstrumentKind;
                swOrder.ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind;
                swOrder.TriggerReferencePrice = TriggerReferencePrice.LastPrice;
                swOrder.QuantityExchangeUnit = swInstrument.GetDefaultQuantityCurrency();
                swOrder.TimeReceivedAsReportedByExchange = order.CreatedTime != null
                    ? TimeUtils.DateTimeFromMilliseconds(order.CreatedTime.Value)
                    : SWDateTime.UTCNow;
                swOrder.ExchangeOrPOCOCreationTimeUTC = order.CreatedTime != null
                    ? TimeUtils.DateTimeFromMilliseconds(order.CreatedTime.Value)
                    : SWDateTime.UTCNow;
                swOrder.SettlementCurrency = swInstrument.SettlementCurrency;
                swOrder.ExpiryDateTime = swInstrument.ExpiryDateTime;
                AssignSourceGuidAndCreationSourceIfClientOrderIdExists(swOrder);
                _orders.TryAdd(swOrder.Id, swOrder);
            }

            if (order.CreatedTime != null)
            {
                swOrder.TimeReceivedAsReportedByExchange = TimeUtils.DateTimeFromMilliseconds(order.CreatedTime.Value);
                swOrder.ExchangeOrPOCOCreationTimeUTC = TimeUtils.DateTimeFromMilliseconds(order.CreatedTime.Value);
            }

            // A single order failing this check turns off reconciliation for the whole inverse
            // batch.
            if (!await ShouldUpdateSWOrderBasedOnExchangeUpdateTime(order.UpdatedTime, swOrder))
            {
                enforceRecon = false;
                continue;
            }

            swOrder.Tag = order;

            if (swOrder.ExecutionAlgoOrder == null)
            {
                (swOrder.ExecutionAlgoOrder, swOrder.BotOrder) = ExtractAlgoAndBotOrderFromClientOrderId(swOrder.ClientOrderId) is var (algo, bot) ? (algo, bot ?? false) : default;
            }

            swOrder.Price = order.Price;
            swOrder.OrderStateString = order.OrderStatus;
            swOrder.TimeInForceString = order.TimeInForce;
            swOrder.OrderType = await GetOrderType(order.OrderType, order.StopOrderType); //try to match from platform
            swOrder.OrderState = await GetOrderState(order.OrderStatus);
            swOrder.TimeInForce = await GetTimeInForce(order.TimeInForce);
            swOrder.PositionSide = GetPositionSide(order.PositionIndex);
            swOrder.PostOnly = order.TimeInForce.ToLower() == "postonly";
            swOrder.ReduceOnly = order.ReduceOnly.ToLower() == "true";
            bool isSell = order.Side.ToLower() == "sell";
            swOrder.UpdateQuantity(isSell, order.Quantity);
            swOrder.UpdateFilledQuantity(isSell, order.CumulativeExecutedQuantity);
            await swOrder.UpdateFilledQuantityQuoteAndAveragePrice(Bob, isSell, order.CumulativeExecutedQuantity,
                order.AveragePrice, CurrencyConverter);

            if (order.CumulativeExecutedFee != null)
            {
                swOrder.ExchangeFee = order.CumulativeExecutedFee.Value;
            }
        }

        if (enforceRecon)
        {
            // Reconciles against inverse order history, with this method as the callback for any
            // orders found there.
            await ReconcileOrdersAndUpdateIfNecessary(
                orders.Select(p => p.OrderId).ToHashSet(),
                [ExchangeInstrumentKind.InverseDerivative],
                _bybitPrivateExchange.QueryInverseOrderHistory,
                UpdateInverseOrders
            );
        }

        await NotifyOrdersChanged();
    }
    #endregion

    #region Fills

    /// <summary>
    /// Fetches spot executions starting one recon interval before the last successful recon
    /// completed, and hands them to OnExecutions. Until a recon has completed, the timestamp is
    /// default and nothing is fetched. For example, a completion time T with
    /// _reconTimerIntervalSeconds of 30 asks for executions from T minus 30 seconds, overlapping
    /// the previous window by one interval.
    /// </summary>
    private async Task GetSpotFillsSinceLastReconAndUpdate()
    {
        if (_lastSuccessfulReconTimerCompletionTimeSWUTC == default)
        {
            return;
        }
        var executions = await _bybitPrivateExchange.GetHistoricalExecutions("spot", _lastSuccessfulReconTimerCompletionTimeSWUTC.AddSeconds(-_reconTimerIntervalSeconds));
        await OnExecutions(executions);
    }

    /// <summary>
    /// Same as the spot fill fetch but for the "linear" category, with the same start time and the
    /// same guard on a default timestamp.
    /// </summary>
    private async Task GetLinearFillsSinceLastReconAndUpdate()
    {
        if (_lastSuccessfulReconTimerCompletionTimeSWUTC == default)
        {
            return;
        }
        var executions = await _bybitPrivateExchange.GetHistoricalExecutions("linear", _lastSuccessfulReconTimerCompletionTimeSWUTC.AddSeconds(-_reconTimerIntervalSeconds));
        await OnExecutions(executions);
    }

    /// <summary>
    /// Same as the spot fill fetch but for the "inverse" category. Results also go through
    /// OnExecutions.
    /// </summary>
    private async Task GetInverseFillsSinceLastReconAndUpdate()
    {
        if (_lastSuccessfulReconTimerCompletionTimeSWUTC == default)
        {
            return;
        }
        var executions = await _bybitPrivateExchange.GetHistoricalExecutions("inverse", _lastSuccessfulReconTimerCompletionTimeSWUTC.AddSeconds(-_reconTimerIntervalSeconds));
        await OnExecutions(executions);
    }
    #endregion
}
