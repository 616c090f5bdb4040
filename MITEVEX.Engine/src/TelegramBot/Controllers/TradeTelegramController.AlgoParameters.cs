/*
 * Turns a Telegram trade session into validated parameters for the Adaptive Chase and SmartTWAP
 * execution algorithms. Each builder checks the ticket, looks up the live account and instrument
 * again, stores that instrument back on the session and recalculates the ticket quantity. It then
 * checks the options, live pricing and the algorithm's validation feedback. Results are tuples: a
 * non-null error always comes with null parameters, and account and instrument are returned once
 * they have been resolved. Exceptions from pricing, building or validation are logged and replaced
 * by a generic message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MITEVEX.Engine.TelegramBot.Trade;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Algos;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.TelegramBot.Controllers
{
    public sealed partial class TradeTelegramController : BaseTelegramController
    {
        /// <summary>
        /// Returns either ready Adaptive Chase parameters or the first message that stops the
        /// ticket. Cheap session checks come before the awaited lookups and validation.
        /// </summary>
        private async Task<(ISWExchange Exchange, AccountInstrumentDTO Instrument, AdaptiveChaseParams Params, string? Error)> BuildAdaptiveChaseParametersAsync(TradeSession session)
        {
            if (session.Exchange == null || session.SelectedInstrument == null || session.SelectedTicket != TicketType.AdaptiveChase)
            {
                return (null, null, null, "The selected ticket is unavailable.");
            }

            // The session's exchange and instrument are not trusted as they stand. They are looked
            // up again by the key's UniqueId and the SymbolSW, so a removed account or instrument
            // fails here.
            if (!TryGetAccount(session.Exchange.SWExchangeInfo.KeyDTO.UniqueId, out var exchange) || exchange == null || !exchange.TryGetAccountInstrument(session.SelectedInstrument.SymbolSW, out var instrument))
            {
                return (null, null, null, "The live account or instrument is unavailable.");
            }

            // Swapped in before the recalculation so that it works from the live instrument. The
            // check below reads TargetValueInUserCurrency and LimitQuantity as they stand after
            // it.
            session.SelectedInstrument = instrument;
            await RecalculateTicketQuantityAsync(session, true);

            // A missing or non-positive target value or quantity is reported with the instrument's
            // minimum-order requirement message instead of a generic error.
            if (!session.TargetValueInUserCurrency.HasValue || session.TargetValueInUserCurrency.Value <= 0 || !session.LimitQuantity.HasValue || session.LimitQuantity.Value <= 0)
            {
                var message = await GetMinimumOrderRequirementMessageAsync(instrument, ExecutionAlgoName.AdaptiveChase);
                return (exchange, instrument, null, message);
            }

            if (session.ReduceOnly && !TicketReduceOnlySupported(session))
            {
                return (exchange, instrument, null, "Reduce Only is not supported for Adaptive Chase on this instrument.");
            }

            if (session.PostOnly && !TicketPostOnlySupported(session))
            {
                return (exchange, instrument, null, "Post Only is not supported for Adaptive Chase on this instrument.");
            }

            try
            {
                // Adaptive Chase prices off the bid for a buy and the offer for a sell. A missing
                // Bbo or side yields 0, which the next check rejects.
                var bestPrice = session.SelectedBuySell == BuySell.Buy ? session.Bbo?.Bid ?? 0m : session.Bbo?.Offer ?? 0m;
                if (bestPrice <= 0)
                {
                    return (exchange, instrument, null, "Live best bid/offer pricing is unavailable.");
                }

                // Direction is carried by the sign: a sell of quantity 2 becomes -2, and the
                // clip-size helpers below receive this signed value.
                var signedQuantity = session.SelectedBuySell == BuySell.Buy ? session.LimitQuantity.Value : -session.LimitQuantity.Value;
                var minValue = await InstrumentHelper.GetMinimumValueInDefaultQuantityCurrency(_currencyConverter, instrument, bestPrice);
                var tradingDefaults = _tradingDefaultsSettingsService.GetTradingDefaultsClone();
                var aggressionLevel = session.AdaptiveChaseStrategy;

                // ReduceOnly is sent as false whenever the instrument is in hedge mode, whatever
                // the session holds. Max and min clip sizes and the chase distance come from the
                // trading-defaults clone for the chosen aggression level. The sizes are rounded to
                // the quantity step, and the distance is rounded up to the price step.
                var parameters = new AdaptiveChaseParams
                {
                    ApiKeyDTO = exchange.SWExchangeInfo.KeyDTO,
                    SymbolSW = instrument.SymbolSW,
                    TotalOrderQuantity = signedQuantity,
                    OrderSide = GetOrderSide(session, instrument),
                    ReduceOnly = !instrument.HedgeMode && session.ReduceOnly,
                    PostOnly = session.PostOnly,
                    MinValueInDefaultQuantityCurrency = minValue ?? 0m,
                    MaxOrderSize = instrument.RoundToQuantityStepSize(AlgoUIHelper.GetMaxClipSizeFromMaxOrderSizePercentageOfTotal(AlgoUIHelper.GetAdaptiveChaseMaxClipSizeFromAggressionLevel(tradingDefaults, aggressionLevel), signedQuantity, minValue ?? 0m, instrument)),
                    MinOrderSize = instrument.RoundToQuantityStepSize(AlgoUIHelper.GetMinClipSizeFromAggressionLevel(AlgoUIHelper.GetAdaptiveChaseMinClipSizeFromAggressionLevel(tradingDefaults, aggressionLevel), signedQuantity, minValue ?? 0m, instrument)),
                    ChaseDistance = instrument.RoundPriceStepSizeUp(AlgoUIHelper.GetOrderbookLevelFromAgressionLevel(AlgoUIHelper.GetAdaptiveChaseOrderbookLevelFromAggressionLevel(tradingDefaults, aggressionLevel), bestPrice))
                };

                // Carries the chosen aggression level as text for display alongside the order.
                parameters.ConvenienceDictionaryForUserInterface.Add("Strategy", aggressionLevel.ToString());

                // Validated as an order created from SmartQuant, not Telegram.
                var validationFeedback = await _executionAlgoHelper.GetValdidationFeedBack(ExecutionAlgoName.AdaptiveChase, parameters, OrderCreationSource.SmartQuant);
                // Only Error, UserDataMissing and InstrumentDataMissing feedback blocks the
                // ticket. Any other feedback type leaves the parameters returned.
                var firstBlocking = validationFeedback.FirstOrDefault(x =>
                    x.ValidationFeedbackType == ValidationFeedbackType.Error ||
                    x.ValidationFeedbackType == ValidationFeedbackType.UserDataMissing ||
                    x.ValidationFeedbackType == ValidationFeedbackType.InstrumentDataMissing);

                return firstBlocking == null
                    ? (exchange, instrument, parameters, null)
                    : (exchange, instrument, null, firstBlocking.Message);
            }
            catch (Exception ex)
            {
                // Logged under the method name; the caller sees only the generic message below
                // with null parameters.
                await _logger.Error(ex, nameof(BuildAdaptiveChaseParametersAsync));
                return (exchange, instrument, null, "Adaptive Chase could not be validated for this instrument.");
            }
        }

        /// <summary>
        /// Same flow as the Adaptive Chase builder, with three differences: it also requires a
        /// total time, has no Post Only check, and blocks on different validation feedback.
        /// </summary>
        private async Task<(ISWExchange? Account, AccountInstrumentDTO? Instrument, SmartTWAPParams? Params, string? Error)> BuildSmartTwapParametersAsync(TradeSession session)
        {
            if (session.Exchange == null ||
                session.SelectedInstrument == null ||
                session.SelectedTicket != TicketType.SmartTWAP)
                return (null, null, null, "The selected ticket is unavailable.");

            if (!TryGetAccount(session.Exchange.SWExchangeInfo.KeyDTO.UniqueId, out var account) ||
                account == null ||
                !account.TryGetAccountInstrument(session.SelectedInstrument.SymbolSW, out var instrument))
                return (null, null, null, "The live account or instrument is unavailable.");

            session.SelectedInstrument = instrument;
            await RecalculateTicketQuantityAsync(session, true);

            if (session.TargetValueInUserCurrency == null ||
                session.TargetValueInUserCurrency.Value <= 0 ||
                session.LimitQuantity == null ||
                session.LimitQuantity.Value <= 0)
                return (account, instrument, null, await GetMinimumOrderRequirementMessageAsync(instrument, ExecutionAlgoName.SmartTWAP));

            // Rejects both a missing time and anything under 5 minutes, so 4.9 fails and 5 passes.
            if (session.SmartTwapTimeMinutes == null || session.SmartTwapTimeMinutes.Value < 5)
                return (account, instrument, null, "Select a total time of at least 5 minutes.");

            if (session.ReduceOnly && !TicketReduceOnlySupported(session))
                return (account, instrument, null, "Reduce Only is not supported for SmartTWAP on this instrument.");

            try
            {
                // Unlike Adaptive Chase, this prices a buy at the offer and a sell at the bid.
                var price = session.SelectedBuySell == BuySell.Buy ? session.Bbo?.Offer ?? 0 : session.Bbo?.Bid ?? 0;
                if (price <= 0)
                    return (account, instrument, null, "Live best bid/offer pricing is unavailable.");

                var parameters = new SmartTWAPParams
                {
                    ApiKeyDTO = account.SWExchangeInfo.KeyDTO,
                    SymbolSW = instrument.SymbolSW,
                    TotalOrderQuantity = session.SelectedBuySell != BuySell.Sell ? session.LimitQuantity!.Value : -session.LimitQuantity!.Value,
                    TotalTimeSpanInSeconds = (int)Math.Round(session.SmartTwapTimeMinutes!.Value * 60, MidpointRounding.AwayFromZero),
                    OrderSide = GetOrderSide(session, instrument),
                    DeviationPercent = session.SmartTwapDeviation,
                    ReduceOnly = !instrument.HedgeMode && session.ReduceOnly,
                    MinValueInDefaultQuantityCurrency = await _currencyConverter.GetMinimumValueInDefaultQuantityCurrency(instrument, price) ?? 0
                };

                // Validated with Telegram as the creation source.
                var valid = await _executionAlgoHelper.GetValdidationFeedBack(ExecutionAlgoName.SmartTWAP, parameters, OrderCreationSource.Telegram);
                // Only minimum-quantity, minimum-value and minimum-lot-value violations block
                // here. Every other feedback type is passed over by this method.
                var feedback = valid.FirstOrDefault(x => x.ValidationFeedbackType == ValidationFeedbackType.MinOrderQuantityViolated || x.ValidationFeedbackType == ValidationFeedbackType.MinOrderValueViolated || x.ValidationFeedbackType == ValidationFeedbackType.MinValueLotSizeViolated);
                return feedback == null
                    ? (account, instrument, parameters, null)
                    : (account, instrument, null, feedback.Message);
            }
            catch (Exception ex)
            {
                // As above, logged by method name and answered with a generic SmartTWAP message.
                await _logger.Error(ex, nameof(BuildSmartTwapParametersAsync));
                return (account, instrument, null, "SmartTWAP could not be validated for this instrument.");
            }
        }
    }
}
