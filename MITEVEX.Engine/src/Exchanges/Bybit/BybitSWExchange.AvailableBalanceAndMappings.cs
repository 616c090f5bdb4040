/*
 * Works out how much margin each open isolated position can gain or lose, and how much balance is
 * available for trading an instrument, picking the wallet by account type (classic or unified) and
 * by margin mode. GetAvailableBalanceForTrading dispatches on instrument kind to calculators that
 * each fetch one balance with GetBalanceForCurrency, copy it in through UpdateBalanceInfo and then
 * call CalculateNetModeBalances. The margin pass reads the shared _positions and _balances
 * dictionaries and ends by notifying position listeners. The rest maps exchange strings for order
 * type, order state, time-in-force and position index to engine enums, lists settlement currencies
 * from the instrument set, turns the permission lists in the account config into flags, and frees
 * the timer and margin buffer on dispose.
 */
using log4net.Plugin;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Enums;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Serialization;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Engine.Models.Private;
using System.Collections.Immutable;
using System.Data.Common;

namespace MITEVEX.Engine.Exchanges.Bybit;

public partial class BybitSWExchange : SWExchangeBase
{
    private async Task ProcessPositionMarginAdjustments(MITEVEX.Models.SubscriptionModels.EmptyBufferType type)
    {
        // Change the max allowable increase and decrease of margin for each position.

        int mathRounding = 4;

        // Only positions with a nonzero exchange quantity are considered; each one is first marked
        // not adjustable, so cross-margin positions publish false and only isolated ones are
        // switched back on below.
        var postions = _positions.Values.Where(x => Math.Abs(x.QuantityExchange) > 0).ToList();
        postions.ForEach(x => x.CanAdjustMargin = false);

        var isolatedPositions = postions.Where(x => x.MarginMode == MarginMode.Isolated).ToList();

        if (isolatedPositions.Count > 0)
        {
            // Balances are copied into a list once and then filtered separately for each isolated
            // position.
            var balances = _balances.Values.ToList();

            foreach (var posi in isolatedPositions)
            {
                posi.CanAdjustMargin = true;

                // This is the wallet that funds the margin: classic accounts use UnifiedNonSpot;
                // unified accounts use UnifiedSpot for linear positions and
                // UnifiedInverseDerivative for every other kind.
                ExchangeInstrumentKind ballanceKind = ExchangeInstrumentKind.UnifiedNonSpot;

                if (!_accountConfig.IsClassicAccount)
                {
                    if (posi.ExchangeInstrumentKind == ExchangeInstrumentKind.UnifiedLinearDerivative)
                    {
                        ballanceKind = ExchangeInstrumentKind.UnifiedSpot;
                    }
                    else
                    {
                        ballanceKind = ExchangeInstrumentKind.UnifiedInverseDerivative;
                    }
                }

                var balances1 = balances.Where(x => x.ExchangeInstrumentKind == ballanceKind && x.BaseCurrency == posi.SettlementCurrency).ToList();

                // Limits are recomputed only when exactly one balance matches the wallet kind and
                // settlement currency; with zero or several matches CanAdjustMargin stays true but
                // MaxMarginIncrease and MaxMarginDecrease keep their earlier values.
                if(balances1.Count == 1)
                {
                    decimal maxMarginIncrease = 0;
                    decimal maxMarginDecrease = 0;
                    decimal estimatedMarginDecrease;
                    bool valueSet;

                    // The increase limit is the smaller of the available balance and notional
                    // minus total margin, e.g. available 500, notional 1,200, margin 300 gives
                    // min(500, 900) = 500; it is not clamped at zero.
                    if(posi.ExchangeInstrumentKind == ExchangeInstrumentKind.UnifiedLinearDerivative)
                    {
                        valueSet = false;
                        if (!_accountConfig.IsClassicAccount)
                        {
                            // Need to use position value as EntryValue which just looks like "Qty" doesn't cut it as Qty is in Asset
                            if (posi.Tag is Bybit_Position pos)
                            {
                                // On unified accounts the exchange-reported PositionValue from the
                                // Bybit_Position tag is used as notional; if the tag is another
                                // type or the value is absent, the code falls back to
                                // EntryQuantityQuoteCurrency below.
                                if(pos.PositionValue.HasValue == true)
                                {
                                    valueSet = true;
                                    maxMarginIncrease = Math.Min(balances1[0].BaseCurrency_Available ?? 0, Math.Abs(pos.PositionValue.Value) - (posi.MarginTotalSettlementCurrency ?? 0));
                                }
                            }
                        }

                        if(valueSet == false)
                        {
                            maxMarginIncrease = Math.Min(balances1[0].BaseCurrency_Available ?? 0, Math.Abs(posi.EntryQuantityQuoteCurrency) - (posi.MarginTotalSettlementCurrency ?? 0));
                        }
                    }
                    else if(posi.ExchangeInstrumentKind == ExchangeInstrumentKind.UnifiedInverseDerivative)
                    {
                        // Inverse positions take EntryQuantityBaseCurrency as notional; any other
                        // kind leaves the increase limit at 0.
                        maxMarginIncrease = Math.Min(balances1[0].BaseCurrency_Available ?? 0, Math.Abs(posi.EntryQuantityBaseCurrency) - (posi.MarginTotalSettlementCurrency ?? 0));
                    }

                    // Rounding toward zero at four decimals never makes the magnitude larger, e.g.
                    // 12.34567 becomes 12.3456.
                    posi.MaxMarginIncrease = Math.Round(maxMarginIncrease, mathRounding, MidpointRounding.ToZero);

                    if (posi.ExchangeInstrumentKind == ExchangeInstrumentKind.UnifiedLinearDerivative)
                    {
                        if (!_accountConfig.IsClassicAccount)
                        {
                            // Unified linear positions use the initial margin the exchange
                            // reports.
                            estimatedMarginDecrease = posi.MarginInitialSettlementCurrency ?? 0;
                        }
                        else
                        {
                            // Classic linear positions estimate initial margin as |quantity| ×
                            // entry price / leverage, e.g. 2 × 30,000 / 10 = 6,000; a null
                            // leverage gives 0.
                            estimatedMarginDecrease = posi.Leverage != null ? Math.Abs(posi.QuantityExchange) * posi.EntryPriceQuoteCurrency / posi.Leverage ?? 0 : 0; // initial margin in settlement currency
                        }
                    }
                    else if (posi.ExchangeInstrumentKind == ExchangeInstrumentKind.UnifiedInverseDerivative)
                    {
                        // Inverse positions estimate initial margin in coin as |quantity| / (entry
                        // price × leverage), e.g. 1,000 / (50,000 × 5) = 0.004; a null leverage
                        // gives 0.
                        estimatedMarginDecrease = posi.Leverage != null ? Math.Abs(posi.QuantityExchange) / (posi.EntryPriceQuoteCurrency * posi.Leverage ?? 0) : 0; // initial margin in settlement currency
                    }
                    else
                    {
                        estimatedMarginDecrease = 0;
                    }

                    // Removable margin is total margin minus the estimated initial margin, floored
                    // at zero: 8,000 − 6,000 = 2,000, while a total of 5,000 against 6,000 gives
                    // 0.
                    maxMarginDecrease = Math.Max(0, (posi.MarginTotalSettlementCurrency ?? 0) - estimatedMarginDecrease);
                    posi.MaxMarginDecrease = Math.Round(maxMarginDecrease, mathRounding, MidpointRounding.ToZero);
                }
            }
        }

        // Listeners are notified even when no position is isolated, so the cleared CanAdjustMargin
        // flags still go out.
        await NotifyPositionsChanged();
    }

    /// <summary>
    /// Returns a DTO with only the symbol set, and no amounts filled in, when the instrument can't
    /// be found or its kind has no calculator; otherwise the kind picks the calculator.
    /// </summary>
    public override async Task<AvailableBalanceDTO> GetAvailableBalanceForTrading(string symbolSW)
    {
        var ab = new AvailableBalanceDTO()
        {
            SymbolSW = symbolSW
        };

        if (TryGetAccountInstrumentInternal(symbolSW, out AccountInstrument instrument) == false)
        {
            await Logger.Error($"Could not look up AccountInstrument {symbolSW} on Exchange {Key.ExchangeName} to calculate available balance.", "GetAvailableBalanceForTrading");
            return ab; // nothing to do, leave as zero
        }

        // Set before dispatch, so kinds that reach the default branch still carry the exchange
        // symbol.
        ab.SymbolExchange = instrument.SymbolExchange;

        switch (instrument.ExchangeInstrumentKind)
        {
            case ExchangeInstrumentKind.Spot:
                return CalculateSpotAvailableBalances(ab, instrument.GetDTO());

            case ExchangeInstrumentKind.UnifiedLinearDerivative:
                return CalculateLinearDerivativeBalances(ab, instrument);

            case ExchangeInstrumentKind.UnifiedInverseDerivative:
                return CalculateInverseDerivativeBalances(ab, instrument);

            default:
                return ab;
        }
    }

    /// <summary>
    /// On unified accounts spot instruments are relabelled UnifiedSpot so the base calculation
    /// looks in the unified wallet; the with expression leaves the caller's DTO unchanged.
    /// </summary>
    protected override AvailableBalanceDTO CalculateSpotAvailableBalances(AvailableBalanceDTO ab, MITEVEX.Models.DTO.Private.AccountInstrumentDTO instrument)
    {
        ExchangeInstrumentKind kind = _accountConfig.IsClassicAccount ? ExchangeInstrumentKind.Spot : ExchangeInstrumentKind.UnifiedSpot;
        var inst = instrument with { ExchangeInstrumentKind = kind };
        return base.CalculateSpotAvailableBalances(ab, inst);
    }

    /// <summary>
    /// Linear routing: classic accounts use the settlement currency in UnifiedNonSpot, unified
    /// cross margin uses the pooled USD balance, and unified isolated margin uses the settlement
    /// currency in UnifiedSpot.
    /// </summary>
    private AvailableBalanceDTO CalculateLinearDerivativeBalances(AvailableBalanceDTO ab, AccountInstrument instrument)
    {
        if (_accountConfig.IsClassicAccount)
        {
            return CalculateClassicDerivativeBalances(ab, instrument);
        }
        else if (!_accountConfig.IsIsolatedMarginMode)
        {
            return CalculateCrossMarginBalances(ab, instrument);
        }
        else
        {
            return CalculateIsolatedMarginBalances(ab, instrument, ExchangeInstrumentKind.UnifiedSpot);
        }
    }

    private AvailableBalanceDTO CalculateInverseDerivativeBalances(AvailableBalanceDTO ab, AccountInstrument instrument)
    {
        // Inverse routing checks IsUnifiedAccount2 rather than IsClassicAccount; when that flag is
        // off, the classic inverse path is taken.
        if (_accountConfig.IsUnifiedAccount2)
        {
            if (!_accountConfig.IsIsolatedMarginMode)
            {
                return CalculateCrossMarginBalances(ab, instrument);
            }
            else
            {
                return CalculateIsolatedMarginBalances(ab, instrument, ExchangeInstrumentKind.UnifiedSpot);
            }
        }
        else
        {
            return CalculateClassicInverseBalances(ab, instrument);
        }
    }

    private AvailableBalanceDTO CalculateCrossMarginBalances(AvailableBalanceDTO ab, AccountInstrument instrument)
    {
        // Cross margin reads the account-wide USD balance whatever the instrument settles in, and
        // passes a null kind to GetBalanceForCurrency.
        const string marginCurrency = "USD";
        ab.AvailableBalance1Currency = marginCurrency;

        var balance = GetBalanceForCurrency(marginCurrency, null);
        // With no matching balance the DTO comes back with its currency set and its amounts
        // untouched; the other calculators below follow the same pattern.
        if (balance != null)
        {
            UpdateBalanceInfo(ab, balance, false);
            CalculateNetModeBalances(ab, instrument, balance);
        }

        return ab;
    }

    private AvailableBalanceDTO CalculateIsolatedMarginBalances(AvailableBalanceDTO ab, AccountInstrument instrument, ExchangeInstrumentKind balanceKind)
    {
        ab.AvailableBalance1Currency = instrument.SettlementCurrency;

        var balance = GetBalanceForCurrency(instrument.SettlementCurrency, balanceKind);
        if (balance != null)
        {
            UpdateBalanceInfo(ab, balance, false);
            CalculateNetModeBalances(ab, instrument, balance);
        }

        return ab;
    }

    private AvailableBalanceDTO CalculateClassicDerivativeBalances(AvailableBalanceDTO ab, AccountInstrument instrument)
    {
        ab.AvailableBalance1Currency = instrument.SettlementCurrency;

        // Classic linear balances always come from the UnifiedNonSpot wallet, the same kind the
        // margin pass uses for classic accounts.
        var balance = GetBalanceForCurrency(instrument.SettlementCurrency, ExchangeInstrumentKind.UnifiedNonSpot);
        if (balance != null)
        {
            UpdateBalanceInfo(ab, balance, false);
            CalculateNetModeBalances(ab, instrument, balance);
        }

        return ab;
    }

    private AvailableBalanceDTO CalculateClassicInverseBalances(AvailableBalanceDTO ab, AccountInstrument instrument)
    {
        ab.AvailableBalance1Currency = instrument.SettlementCurrency;

        // The wallet kind for classic inverse contracts comes from account configuration, not a
        // fixed value.
        var balance = GetBalanceForCurrency(instrument.SettlementCurrency, _accountConfig.ContractWalletKind);
        if (balance != null)
        {
            UpdateBalanceInfo(ab, balance, false);
            CalculateNetModeBalances(ab, instrument, balance);
        }

        return ab;
    }

    /// <summary>
    /// Calls privateMethod one at a time for each distinct settlement currency of the linear
    /// instruments and joins the results, e.g. USDT and USDC give two calls on a unified account
    /// but one on a classic account; an exception from any call discards what was collected.
    /// </summary>
    private async Task<List<T>> GetLinearPrivateDataBySettlementCurrency<T>(Func<string, Task<List<T>>> privateMethod)
    {
        var settlementCurrencies = Bob.GetSWInstruments().ToList()
            .Where(x => (x.ExchangeInstrumentKind == ExchangeInstrumentKind.UnifiedLinearDerivative))
            .Select(x => x.SettlementCurrency).Distinct().ToList();

        if(_accountConfig.IsClassicAccount)
        {
            // The classic account is fundamentally a USDT only account (and COIN if using inverse contracts).
            // USDC is not available.

            settlementCurrencies = settlementCurrencies.Where(c => c != "USDC").ToList();
        }

        var results = new List<T>();

        foreach (var currency in settlementCurrencies)
        {
            var data = await privateMethod(currency);
            results.AddRange(data);
        }

        return results;
    }

    /// <summary>
    /// Applies the same currency filter as GetLinearPrivateDataBySettlementCurrency to instruments
    /// of any kind, without making requests.
    /// </summary>
    private List<string> GetSettlementCurrenciesForExchangeInstrumentKind(ExchangeInstrumentKind kind)
    {
        var settlementCurrencies = Bob.GetSWInstruments().ToList()
            .Where(x => (x.ExchangeInstrumentKind == kind))
            .Select(x => x.SettlementCurrency).Distinct().ToList();

        if (_accountConfig.IsClassicAccount)
        {
            // The classic account is fundamentally a USDT only account (and COIN if using inverse contracts).
            // USDC is not available.

            return settlementCurrencies.Where(c => c != "USDC").ToList();
        }
        else
        {
            return settlementCurrencies;
        }
    }

    /// <summary>
    /// Matching ignores case. A missing or "unknown" stop type means a plain order decided by
    /// orderType alone; otherwise the stop type picks the family and orderType picks limit or
    /// market, e.g. ("Limit", "TakeProfit") gives TakeProfitLimit and ("Market", "StopLoss") gives
    /// StopLossMarket.
    /// </summary>
    protected async Task<OrderType> GetOrderType(string orderType, string stopOrderType)
    {
        if (string.IsNullOrEmpty(stopOrderType) || stopOrderType.ToLower() == "unknown")
        {
            switch (orderType.ToLower())
            {
                case "market":
                    return OrderType.Market;

                case "limit":
                    return OrderType.Limit;

                default:
                    await Logger.LogWarningMessageOnce("Could not determine OrderType for an order on " + Key.ExchangeName.ToString() + " from the string " + orderType);
                    return OrderType.Unknown;
            }
        }
        else
        {
            switch (stopOrderType.ToLower())
            {
                case "takeprofit":
                    return orderType.ToLower() == "limit" ? OrderType.TakeProfitLimit : OrderType.TakeProfitMarket;

                case "stoploss":
                    return orderType.ToLower() == "limit" ? OrderType.StopLossLimit : OrderType.StopLossMarket;

                case "trailingstop":
                    return OrderType.TrailingStop;

                // "Stop" always maps to StopLossMarket, even when orderType is limit.
                case "stop":
                    return OrderType.StopLossMarket;

                // Linked take-profit/stop-loss orders attached to a position get their own type
                // rather than being split into take-profit or stop-loss.
                case "tpslorder": 
                    // This is a linked order (has to be a Take profit or stoploss and can apply to positions): https://bybit-exchange.github.io/docs/v5/order/open-order#take-profit%2Fstop-loss-order-types
                    // Can reset these in the UI: https://www.bybit.com/en/help-center/article/FAQ-Modification-of-TP-SL-Orders-via-Trigger-Order
                    return OrderType.TpSlOrder;

                default:
                    await Logger.LogWarningMessageOnce("Could not determine StopOrderType for an order on " + Key.ExchangeName.ToString() + " from the string " + stopOrderType);
                    return OrderType.Unknown;
            }
        }
    }

    /// <summary>
    /// Several exchange states collapse into one: "new", "triggered" and "active" become Active,
    /// "deactivated" becomes Cancelled, and both "filled" and "partiallyfilledcanceled" become
    /// Filled; any unmatched string is logged and returns Unknown.
    /// </summary>
    protected async Task<OrderState> GetOrderState(string orderState)
    {
        switch (orderState.ToLower())
        {
            case "created":
                return OrderState.Created;

            case "new":
                return OrderState.Active;

            case "rejected":
                return OrderState.Rejected;

            case "partiallyfilled":
                return OrderState.PartiallyFilled;

            case "partiallyfilledcanceled":
                return OrderState.Filled;

            case "filled":
                return OrderState.Filled;

            case "cancelled":
                return OrderState.Cancelled;

            case "untriggered":
                return OrderState.Untriggered;

            case "triggered":
                return OrderState.Active;

            case "deactivated":
                return OrderState.Cancelled;

            case "active":
                return OrderState.Active;

            default:
                await Logger.LogWarningMessageOnce("Could not determine OrderState for an order on " + Key.ExchangeName.ToString() + " from the string " + orderState);
                return OrderState.Unknown;
        }
    }

    protected async Task<MITEVEX.Models.EngineModels.TimeInForce> GetTimeInForce(string timeInForce)
    {
        switch (timeInForce.ToLower())
        {
            case "gtc":
                return MITEVEX.Models.EngineModels.TimeInForce.GoodTillCancel;

            case "ioc":
                return MITEVEX.Models.EngineModels.TimeInForce.ImmediateOrCancel;

            case "fok":
                return MITEVEX.Models.EngineModels.TimeInForce.FillOrKill;

            // Post-only orders are reported as GoodTillCancel, so the post-only flag is not
            // carried in this value.
            case "postonly":
                return MITEVEX.Models.EngineModels.TimeInForce.GoodTillCancel;

            default:
                await Logger.LogWarningMessageOnce("Could not determine TimeInForce for an order on " + Key.ExchangeName.ToString() + " from the string " + timeInForce);
                return MITEVEX.Models.EngineModels.TimeInForce.Unknown;
        }
    }

    /// <summary>
    /// Copies the instrument's static fields onto a new position from GetNewSWPosition; quantity,
    /// price and margin fields keep whatever GetNewSWPosition set.
    /// </summary>
    protected MITEVEX.Engine.Models.Private.SWPosition SetupSWPositionStaticInformation(string key, MITEVEX.Engine.Models.Private.AccountInstrument accountInstrument)
    {
        var position = GetNewSWPosition(key);

        position.InstrumentHashCode = accountInstrument.HashCode;
        position.ExchangeInstrumentKind = accountInstrument.ExchangeInstrumentKind;
        position.SymbolExchange = accountInstrument.SymbolExchange;
        position.SymbolSW = accountInstrument.SymbolSW;
        position.InstrumentKind = accountInstrument.InstrumentKind;
        position.BaseCurrency = accountInstrument.BaseCurrency;
        position.SWDisplayBaseCurrency = accountInstrument.SWDisplayBaseCurrency;
        position.QuoteCurrency = accountInstrument.QuoteCurrency;
        position.SettlementCurrency = accountInstrument.SettlementCurrency;
        position.ExposureCurrency = accountInstrument.GetExposureCurrency();
        position.ExpiryDateTime = accountInstrument.ExpiryDateTime;

        return position;
    }

    /// <summary>
    /// Maps the position index string: "0" to Net, "1" to Long, "2" to Short; anything else,
    /// including null, gives Unknown.
    /// </summary>
    protected PositionSide GetPositionSide(string position_idx)
    {
        switch (position_idx)
        {
            case "0":
                return PositionSide.Net;

            case "1":
                return PositionSide.Long;

            case "2":
                return PositionSide.Short;

            default: 
                return PositionSide.Unknown;
        }
    }

    /// <summary>
    /// The reverse of GetPositionSide, except that Unknown and any other value are sent as "0", so
    /// Unknown round-trips to Net.
    /// </summary>
    protected string GetPositionIdx(PositionSide positionSide)
    {
        switch (positionSide)
        {
            case PositionSide.Net:
                return "0";

            case PositionSide.Long:
                return "1";

            case PositionSide.Short:
                return "2";

            case PositionSide.Unknown:
                return "0";

            default:
                return "0";
        }
    }

    /// <summary>
    /// Advice text added to authentication failure messages.
    /// </summary>
    protected string GetMessageToAppendToAuthenticationFailure()
    {
        return "Bybit permissions are often intertwined. For the best experience, Ixnoren recommends that you enable as many of the permissions on your API key as you are comfortable with, barring withdrawal permissions.";
    }

    /// <summary>
    /// Turns the permission lists into capability flags; when Permissions is null it logs and
    /// returns, leaving earlier flags as they were.
    /// </summary>
    private async Task SetPermissions()
    {
        try
        {
            if(_accountConfig.Permissions == null)
            {
                await Logger.Error($"Bybit permissions have not yet been set. Private calls to authenticated endpoints will not be made until permissions are known.", nameof(SetPermissions));
                return;
            }

            // Each flag requires the named entry to be present in its list; an exception such as a
            // null list is logged and not rethrown, and flags assigned before the failure keep
            // their new values.
            _accountConfig.HasSpotTradingPermissions = _accountConfig.Permissions.Spot.Contains("SpotTrade");
            _accountConfig.HasContractOrderPermissions = _accountConfig.Permissions.ContractTrade.Contains("Order");
            _accountConfig.HasContractPositionPermissions = _accountConfig.Permissions.ContractTrade.Contains("Position");

            // Ixnoren requires the API key that was used to create a connection to be configured with permission to initiate internal wallet transfers (e.g. funding to unified accounts).
            _accountConfig.IsAuthorisedForInternalTransfers = _accountConfig.Permissions.Wallet.Contains("AccountTransfer");

            // If using sub account, the parent would need to grant the sub permission for SubMemberTransfer.
            _accountConfig.IsAuthorisedForAccountTransfers = _accountConfig.IsMainAccount && _accountConfig.Permissions.Wallet.Contains("SubMemberTransfer");
        }
        catch(Exception ex)
        {
            await Logger.Error($"Error while setting permissions in BybitSWExchange: {ex}", nameof(SetPermissions));
        }
    }

    /// <summary>
    /// Marks the exchange info disposed first, then disposes the timer and nulls it so a later
    /// Dispose skips it, releases the margin-adjustment buffer and finally runs the base disposal.
    /// </summary>
    public override void Dispose()
    {
        _swExchangeInfo.IsDisposed = true;
        _accountConfigurationTimer?.Dispose();
        _accountConfigurationTimer = null;
        _exchangeServicePackage.BufferManager.DisposeOfBuffer(_bufferMarginAdjustments);
        base.Dispose();
    }
}
