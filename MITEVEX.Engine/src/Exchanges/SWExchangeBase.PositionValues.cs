/*
 * Converts each position's money figures (entry quantity, exposure, margins and profit and loss)
 * between its settlement, base and quote currencies and the user's chosen currency, then derives
 * ratios from them: liquidation distance, share of open interest, exchange ROI, return on margin
 * and return on entry notional. Conversions go through the position's own CurrencyConversions
 * store, keyed by the name of the field being filled. A time gate and a dirty flag on the position
 * decide when the full set of conversions reruns. PerformCustomCalcsOnPositions reads fields that
 * the conversion pass fills, so its results reflect the latest conversions only when it runs after
 * that pass. Order-deletion notices are pushed separately to every order-delta subscriber queue.
 */
using log4net.Core;


using Microsoft.Extensions.DependencyInjection;

using MySqlConnector;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Bitget;
using MITEVEX.Engine.Exchanges.HyperLiquid;
using MITEVEX.Engine.Exchanges.Lighter;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using System.Net.Mime;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Models.Private;
using Microsoft.Extensions.Logging;
using MITEVEX.WebService.Models;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.EngineModels;
using MITEVEX.Engine.Services;
using MITEVEX.Models.DTO.Private;
using System.Reflection.Metadata;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.Time;

namespace MITEVEX.Engine.Exchanges
{
    public abstract partial class SWExchangeBase : ISWExchange
    {
        /// <summary>
        /// Only the entry-quantity conversion runs on every call. Exposure, margin and PnL
        /// conversions are throttled per position, and the position's timestamp and dirty flag are
        /// reset only after all of them finish.
        /// </summary>
        private async Task UpdateCustomCurrencyValueOnSinglePosition(SWPosition p)
        {
            // The user currency is re-read on each call, so a change of user currency reaches the
            // entry quantity immediately. The other user-currency fields follow on the next
            // unthrottled pass. It may be null, and it is passed on unchanged.
            string? userCurrency = _exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency();//refresh it always
            p.UserCurrency = userCurrency;

            // This sits before the throttle check, so the entry value in user currency updates on
            // every call even when the rest is skipped. The key string names the target field, and
            // the same key scheme is used for the TryRemove calls further down.
            p.EntryQuantityInCurrentUserCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "EntryQuantityInCurrentUserCurrency", p.QuoteCurrency, userCurrency, p.EntryQuantityQuoteCurrency, Key.ExchangeName, Key.Site);

            // Example: if the minimum gap were 5 seconds and the last full conversion happened 3
            // seconds ago, the method returns here unless IsDirtyForCurrencyConversion is set. The
            // dirty flag bypasses the time gate.
            if (SWDateTime.UTCNow - p.LastCurrencyConversionTime < TimeSpan.FromSeconds(_minSecondsBetweenCurrencyConversions) && !p.IsDirtyForCurrencyConversion)
            {
                return;
            }

            // Exposure is supplied in either the base or the quote currency, and ExposureCurrency
            // says which. The other side is derived from it. If neither matches, the exposure
            // fields keep whatever values they already had.
            if (p.ExposureCurrency == p.BaseCurrency)
            {
                if (p.ExposureBaseCurrency == null)
                {
                    await Logger.LogWarningMessageOnce($"Exposure in Base Currency was not set for a position in SymbolSW {p.SymbolSW} on Exchange " + Key.ExchangeName + ". Exposures for this instrument could not be calculated. Please navigate to Help -> Report an Issue and send the logs to the development team.");
                }
                else
                {
                    // The converted amount is negated, so the quote-side exposure carries the
                    // opposite sign to the base exposure. The user-currency exposure keeps the
                    // base sign.
                    p.ExposureQuoteCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "ExposureQuoteCurrency", p.BaseCurrency, p.QuoteCurrency, -1.0m * p.ExposureBaseCurrency, Key.ExchangeName, Key.Site);
                    p.ExposureUserCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "ExposureUserCurrency", p.BaseCurrency, userCurrency, p.ExposureBaseCurrency, Key.ExchangeName, Key.Site);
                }
            }
            else if (p.ExposureCurrency == p.QuoteCurrency)
            {
                if (p.ExposureQuoteCurrency == null)
                {
                    await Logger.LogWarningMessageOnce($"Exposure in Quote Currency was not set for a position in SymbolSW {p.SymbolSW} on Exchange " + Key.ExchangeName + ". Exposures for this instrument could not be calculated. Please navigate to Help -> Report an Issue and send the logs to the development team.");
                }
                else
                {
                    // Mirror of the base case: the derived base exposure is the negated conversion
                    // of the quote exposure, and the user-currency value keeps the quote sign.
                    p.ExposureBaseCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "ExposureBaseCurrency", p.QuoteCurrency, p.BaseCurrency, -1.0m * p.ExposureQuoteCurrency, Key.ExchangeName, Key.Site);
                    p.ExposureUserCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "ExposureUserCurrency", p.QuoteCurrency, userCurrency, p.ExposureQuoteCurrency, Key.ExchangeName, Key.Site);
                }
            }
            else
            {
                // Neither base nor quote matches ExposureCurrency. The method still goes on to
                // convert margins and PnL.
                await Logger.LogWarningMessageOnce($"ExposureCurrency was not set for a position in SymbolSW {p.SymbolSW} on Exchange " + Key.ExchangeName + ". Exposures for this instrument could not be calculated. Please navigate to Help -> Report an Issue and send the logs to the development team.");
            }

            // The three margin figures all start in the settlement currency and are converted into
            // quote, base and user currency. That makes nine conversions, each awaited in turn.
            p.MarginInitialQuoteCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "MarginInitialQuoteCurrency", p.SettlementCurrency, p.QuoteCurrency, p.MarginInitialSettlementCurrency, Key.ExchangeName, Key.Site);
            p.MarginMaintenanceQuoteCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "MarginMaintenanceQuoteCurrency", p.SettlementCurrency, p.QuoteCurrency, p.MarginMaintenanceSettlementCurrency, Key.ExchangeName, Key.Site);
            p.MarginTotalQuoteCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "MarginTotalQuoteCurrency", p.SettlementCurrency, p.QuoteCurrency, p.MarginTotalSettlementCurrency, Key.ExchangeName, Key.Site);
            p.MarginInitialBaseCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "MarginInitialBaseCurrency", p.SettlementCurrency, p.BaseCurrency, p.MarginInitialSettlementCurrency, Key.ExchangeName, Key.Site);
            p.MarginMaintenanceBaseCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "MarginMaintenanceBaseCurrency", p.SettlementCurrency, p.BaseCurrency, p.MarginMaintenanceSettlementCurrency, Key.ExchangeName, Key.Site);
            p.MarginTotalBaseCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "MarginTotalBaseCurrency", p.SettlementCurrency, p.BaseCurrency, p.MarginTotalSettlementCurrency, Key.ExchangeName, Key.Site);
            p.MarginInitialUserCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "MarginInitialUserCurrency", p.SettlementCurrency, userCurrency, p.MarginInitialSettlementCurrency, Key.ExchangeName, Key.Site);
            p.MarginMaintenanceUserCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "MarginMaintenanceUserCurrency", p.SettlementCurrency, userCurrency, p.MarginMaintenanceSettlementCurrency, Key.ExchangeName, Key.Site);
            p.MarginTotalUserCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "MarginTotalUserCurrency", p.SettlementCurrency, userCurrency, p.MarginTotalSettlementCurrency, Key.ExchangeName, Key.Site);

            // PnL is converted only while the position is open. When the position is flat, all
            // nine PnL fields are set to null instead.
            if (p.QuantityExchange != 0)
            {
                p.UnrealisedPnLQuoteCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "UnrealisedPnLQuoteCurrency", p.SettlementCurrency, p.QuoteCurrency, p.UnrealisedPnLSettlementCurrency, Key.ExchangeName, Key.Site);
                p.RealisedPnLQuoteCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "RealisedPnLQuoteCurrency", p.SettlementCurrency, p.QuoteCurrency, p.RealisedPnLSettlementCurrency, Key.ExchangeName, Key.Site);
                p.TotalPnLQuoteCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "TotalPnLQuoteCurrency", p.SettlementCurrency, p.QuoteCurrency, p.TotalPnLSettlementCurrency, Key.ExchangeName, Key.Site);
                p.UnrealisedPnLBaseCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "UnrealisedPnLBaseCurrency", p.SettlementCurrency, p.BaseCurrency, p.UnrealisedPnLSettlementCurrency, Key.ExchangeName, Key.Site);
                p.RealisedPnLBaseCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "RealisedPnLBaseCurrency", p.SettlementCurrency, p.BaseCurrency, p.RealisedPnLSettlementCurrency, Key.ExchangeName, Key.Site);
                p.TotalPnLBaseCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "TotalPnLBaseCurrency", p.SettlementCurrency, p.BaseCurrency, p.TotalPnLSettlementCurrency, Key.ExchangeName, Key.Site);
                p.UnrealisedPnLUserCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "UnrealisedPnLUserCurrency", p.SettlementCurrency, userCurrency,p.UnrealisedPnLSettlementCurrency, Key.ExchangeName, Key.Site);
                p.RealisedPnLUserCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "RealisedPnLUserCurrency", p.SettlementCurrency, userCurrency, p.RealisedPnLSettlementCurrency, Key.ExchangeName, Key.Site);
                p.TotalPnLUserCurrency = await p.CurrencyConversions.CacheConversionAndReturnValue(CurrencyConverter, "TotalPnLUserCurrency", p.SettlementCurrency, userCurrency, p.TotalPnLSettlementCurrency, Key.ExchangeName, Key.Site);
            }
            else
            {
                // For a flat position, each PnL field is nulled and its cached conversion is
                // removed under the same key. A position that later reopens then gets fresh
                // conversions, and readers such as GetSWROM and GetRON return null for it.
                p.UnrealisedPnLQuoteCurrency = null;
                p.CurrencyConversions.TryRemove("UnrealisedPnLQuoteCurrency", out _); //clean it up if it wasn't

                p.RealisedPnLQuoteCurrency = null;
                p.CurrencyConversions.TryRemove("RealisedPnLQuoteCurrency", out _); //clean it up if it wasn't

                p.TotalPnLQuoteCurrency = null;
                p.CurrencyConversions.TryRemove("TotalPnLQuoteCurrency", out _); //clean it up if it wasn't

                p.UnrealisedPnLBaseCurrency = null;
                p.CurrencyConversions.TryRemove("UnrealisedPnLBaseCurrency", out _); //clean it up if it wasn't

                p.RealisedPnLBaseCurrency = null;
                p.CurrencyConversions.TryRemove("RealisedPnLBaseCurrency", out _); //clean it up if it wasn't

                p.TotalPnLBaseCurrency = null;
                p.CurrencyConversions.TryRemove("TotalPnLBaseCurrency", out _); //clean it up if it wasn't

                p.UnrealisedPnLUserCurrency = null;
                p.CurrencyConversions.TryRemove("UnrealisedPnLUserCurrency", out _); //clean it up if it wasn't

                p.RealisedPnLUserCurrency = null;
                p.CurrencyConversions.TryRemove("RealisedPnLUserCurrency", out _); //clean it up if it wasn't

                p.TotalPnLUserCurrency = null;
                p.CurrencyConversions.TryRemove("TotalPnLUserCurrency", out _); //clean it up if it wasn't
            }

            // These two lines are reached only if every awaited conversion above completed. If one
            // throws, the timestamp and dirty flag stay as they were, so the next call tries the
            // full conversion again.
            p.LastCurrencyConversionTime = SWDateTime.UTCNow;
            p.IsDirtyForCurrencyConversion = false;
        }

        /// <summary>
        /// Runs the per-position conversion for all positions at once and waits for all of them.
        /// Each task writes only to its own position. An empty list completes at once. The method
        /// is virtual, so a derived exchange can replace this step.
        /// </summary>
        protected virtual async Task UpdateCustomCurrencyValuesOnPositions(List<SWPosition> positions)
        {
            await Task.WhenAll(positions.Select(async p =>
            {
                await UpdateCustomCurrencyValueOnSinglePosition(p);
            }).ToList()).WithAggregatedExceptions();
        }

        /// <summary>
        /// Positions are handled one after another. Within each position the order matters:
        /// AbsoluteLiquidationPercentageFromMark reads LiquidationPercentageFromMark, which is
        /// assigned two lines earlier in the same pass.
        /// </summary>
        private async Task PerformCustomCalcsOnPositions(List<SWPosition> positions)
        {
            foreach (var p in positions)
            {
                p.CurrentValueUserCurrency = this.GetCurrentValueUserCurrency(p);
                p.LiquidationPercentageFromMark = this.GetLiquidationPercentageFromMark(p);
                p.PercentageOfOpenInterest = this.GetPercentagOfOpenInterest(p);
                p.ROIExchange = await this.GetExchangeROI(p);
                p.ROMSW = this.GetSWROM(p);
                p.AbsoluteEntryQuantityInCurrentUserCurrency = this.GetAbsoluteEntryQuantityInCurrentUserCurrency(p);
                p.AbsoluteLiquidationPercentageFromMark = this.GetAbsoluteLiquidationPercentageFromMark(p);
                p.RON = this.GetRON(p);
            }
        }

        /// <summary>
        /// Entry value plus unrealised PnL, both in user currency. For example, 1000 + 50 = 1050.
        /// It is null if either part is null, which includes every flat position, because its
        /// user-currency PnL is nulled during conversion.
        /// </summary>
        private Decimal? GetCurrentValueUserCurrency(SWPosition swp)
        {
            if (swp.EntryQuantityInCurrentUserCurrency == null || swp.UnrealisedPnLUserCurrency == null)
            {
                return null;
            }
            return swp.EntryQuantityInCurrentUserCurrency + swp.UnrealisedPnLUserCurrency;
        }

        /// <summary>
        /// Returns a fraction, not a percentage. For example, liquidation price 80 and mark price
        /// 100 give 80/100 − 1 = −0.2, while a liquidation price of 125 gives +0.25. A missing
        /// price or a zero mark price yields null.
        /// </summary>
        private Decimal? GetLiquidationPercentageFromMark(SWPosition swp)
        {
            if (swp.LiquidationPriceQuoteCurrency == null || swp.MarkPriceQuoteCurrency == null)
            {
                return null;
            }
            if (swp.MarkPriceQuoteCurrency.Value == 0)
            {
                return null;
            }
            return swp.LiquidationPriceQuoteCurrency.Value / swp.MarkPriceQuoteCurrency.Value - 1m;
        }

        /// <summary>
        /// Position size as a fraction of the instrument's open interest, ignoring direction. For
        /// example, a quantity of −50 against open interest of 1000 gives 0.05. Null or zero open
        /// interest yields null.
        /// </summary>
        private Decimal? GetPercentagOfOpenInterest(SWPosition swp)
        {
            if (swp.InstrumentOpenInterest == 0m || swp.InstrumentOpenInterest == null)
            {
                return null;
            }
            decimal absoluteQuantityExchange = Math.Abs(swp.QuantityExchange);
            if (swp.InstrumentOpenInterest == null)
            {
                return null;
            }
            return absoluteQuantityExchange / swp.InstrumentOpenInterest;
        }

        //https://deribit.com/kb/advanced_risk_management
        private async Task<Decimal?> GetExchangeROI(SWPosition swp)
        {
            // Picks a ROI formula by exchange. The Deribit and Bitmex branches and the default
            // work on settlement-currency values. The Ftx branch uses mark price, entry price and
            // leverage. Each branch returns null when its divisor is zero or null.
            decimal one = 1;

            switch (swp.ExchangeName)
            {
                //Deribit, Deribit (BRK),Deribit testnet:
                //ROI = unrealized profit/ loss ÷ initial margin
                case ExchangeName.Deribit:
                case ExchangeName.DeribitBrk:
                case ExchangeName.DeribitTestnet:
                    {
                        if (swp.MarginInitialSettlementCurrency == 0m || swp.MarginInitialSettlementCurrency == null)
                        {
                            return null;
                        }
                        // Example: unrealised PnL 0.01 over initial margin 0.05 gives 0.2. If the
                        // PnL is null, the lifted division also yields null.
                        return swp.UnrealisedPnLSettlementCurrency / swp.MarginInitialSettlementCurrency;
                    }
                //Bitmex,Bitmex testnet:
                //ROI = UPL / Margin Balance
                case ExchangeName.Bitmex:
                case ExchangeName.BitmexTestnet:
                    {
                        if (swp.MarginTotalSettlementCurrency == 0m || swp.MarginTotalSettlementCurrency == null)
                        {
                            return null;
                        }
                        // Same shape as Deribit, but divides by total margin rather than initial
                        // margin.
                        return swp.UnrealisedPnLSettlementCurrency / swp.MarginTotalSettlementCurrency;
                    }
                //Ftx:
                //Long: ((markprice / Entry Price) - 1) × leverage 
                //Short: (1 - (markprice / Entry Price)) × leverage 
                case ExchangeName.Ftx:
                    {
                        // Only a zero entry price is rejected here. A quantity greater than zero
                        // takes the long formula, and anything else, including zero, takes the
                        // short formula.
                        if (swp.EntryPriceQuoteCurrency == 0m)
                        {
                            return null;
                        }
                        if (swp.QuantityExchange > 0m)
                        {
                            // Long example: mark 110, entry 100, leverage 5 gives (1.1 − 1) × 5 =
                            // 0.5.
                            var divided = swp.MarkPriceQuoteCurrency / swp.EntryPriceQuoteCurrency;
                            var subtracted = divided - one;
                            return subtracted * swp.Leverage;
                        }
                        else
                        {
                            var divided = swp.MarkPriceQuoteCurrency / swp.EntryPriceQuoteCurrency;
                            // Short example with the same prices: (1 − 1.1) × 5 = −0.5, so a
                            // rising mark price is a loss for a short.
                            var subtracted = one - divided;
                            return subtracted * swp.Leverage;
                        }
                    }
                //default: use SWROM as ROI
                //https://www.cmcmarkets.com/en-ae/trading-guides/return-on-margin#:~:text=Return%20on%20Investment%20(ROI)%20and,to%20its%20initial%20invested%20capital.
                default:
                    {
                        // Any exchange not listed above falls back to unrealised PnL over total
                        // margin in settlement currency. GetSWROM computes the same ratio from the
                        // quote-currency values.
                        await Logger.LogDebugMessageOnce($"Exchange {swp.ExchangeName} has no ExchangeROI logic set. Will use ROMSW logic");
                        if (swp.MarginTotalSettlementCurrency == 0m || swp.MarginTotalSettlementCurrency == null)
                        {
                            return null;
                        }
                        return swp.UnrealisedPnLSettlementCurrency / swp.MarginTotalSettlementCurrency;
                    }
            }
        }

        //https://www.cmcmarkets.com/en-ae/trading-guides/return-on-margin#:~:text=Return%20on%20Investment%20(ROI)%20and,to%20its%20initial%20invested%20capital.
        private Decimal? GetSWROM(SWPosition swp)
        {
            // A zero total margin is mapped to null so the division below cannot divide by zero.
            // Example: unrealised PnL 30 over margin 200 in quote currency gives 0.15. Flat
            // positions give null because their quote-currency PnL is null.
            var divisor = swp.MarginTotalQuoteCurrency == 0 ? null : swp.MarginTotalQuoteCurrency;
            if (swp.UnrealisedPnLQuoteCurrency == null ||  divisor == null)
            {
                return null;
            }
            return swp.UnrealisedPnLQuoteCurrency / divisor.Value;
        }

        /// <summary>
        /// Strips the sign from the user-currency entry value, so long and short positions can be
        /// ranked by size. For example, −1200 becomes 1200.
        /// </summary>
        private Decimal? GetAbsoluteEntryQuantityInCurrentUserCurrency(SWPosition swp)
        {
            if (swp.EntryQuantityInCurrentUserCurrency == null)
            {
                return null;
            }
            return Math.Abs(swp.EntryQuantityInCurrentUserCurrency.Value);
        }

        /// <summary>
        /// Depends on LiquidationPercentageFromMark having been set earlier in the same pass. For
        /// example, −0.2 becomes 0.2.
        /// </summary>
        private Decimal? GetAbsoluteLiquidationPercentageFromMark(SWPosition swp)
        {
            if (swp.LiquidationPercentageFromMark == null)
            {
                return null;
            }
            return Math.Abs(swp.LiquidationPercentageFromMark.Value);
        }

        private Decimal? GetRON(SWPosition swp)
        {
            // Return on notional: unrealised quote PnL over the absolute entry quantity in quote
            // currency, so the sign follows the PnL only. Example: entry −500 and PnL 25 give
            // 25/500 = 0.05. A zero entry quantity yields null.
            Decimal? divisor = swp.EntryQuantityQuoteCurrency == 0m ? null : (Decimal?)Math.Abs(swp.EntryQuantityQuoteCurrency);
            if (swp.UnrealisedPnLQuoteCurrency == null || divisor == null)
            {
                return null;
            }
            return swp.UnrealisedPnLQuoteCurrency / divisor.Value;
        }

        /// <summary>
        /// Sends each subscriber a notification carrying the deleted orders and an empty
        /// added-or-updated list. Subscribers with a null key are skipped.
        /// </summary>
        private async Task NotifyOrdersRemoved(List<SWOrderDTO> deletedOrderDTOs)
        {
            foreach (var kvp in _orderDeltaSubscribers)
            {
                try
                {
                    if (kvp.Key == null)
                        continue;

                    var queue = kvp.Value;

                    // Every notification references the same deletedOrderDTOs list instance. An
                    // empty AddedOrUpdated list is set rather than null.
                    var notification = new SWOrderNotification
                    {
                        ApiKeyUniqueId = this.Key.UniqueId,
                        AddedOrUpdated = new List<SWOrderDTO>(),
                        Deleted = deletedOrderDTOs,
                    };

                    // Queues are awaited one at a time, so a slow enqueue delays the subscribers
                    // after it. An exception is logged and does not stop delivery to the remaining
                    // subscribers.
                    await queue.Enqueue(notification);
                }
                catch (Exception e)
                {
                    await Logger.Error(e, nameof(NotifyOrdersRemoved));
                }
            }
        }
    }
}
