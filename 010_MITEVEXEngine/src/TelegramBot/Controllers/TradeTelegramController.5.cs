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
        private async Task<(ISWExchange Exchange, AccountInstrumentDTO Instrument, AdaptiveChaseParams Params, string? Error)> BuildAdaptiveChaseParametersAsync(TradeSession session)
        {
            if (session.Exchange == null || session.SelectedInstrument == null || session.SelectedTicket != TicketType.AdaptiveChase)
            {
                // Early failures return no account or instrument. Later failures return both
                // alongside the error.
                return (null, null, null, "The selected ticket is unavailable.");
            }

            if (!TryGetAccount(session.Exchange.SWExchangeInfo.KeyDTO.UniqueId, out var exchange) || exchange == null || !exchange.TryGetAccountInstrument(session.SelectedInstrument.SymbolSW, out var instrument))
            {
                return (null, null, null, "The live account or instrument is unavailable.");
            }

            // The session is switched to the live instrument before the quantity is recalculated,
            // so quantity and rounding use its current step sizes.
            session.SelectedInstrument = instrument;
            await RecalculateTicketQuantityAsync(session, true);

            // Adaptive Chase also needs a positive target value. Smart TWAP below only checks
            // quantity.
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
                // Buys price off the bid and sells off the offer. A missing quote becomes 0 and is
                // rejected just below.
                var bestPrice = session.SelectedBuySell == BuySell.Buy ? session.Bbo?.Bid ?? 0m : session.Bbo?.Offer ?? 0m;
                if (bestPrice <= 0)
                {
                    return (exchange, instrument, null, "Live best bid/offer pricing is unavailable.");
                }

                // Direction is carried by the sign: buys positive, sells negative.
                var signedQuantity = session.SelectedBuySell == BuySell.Buy ? session.LimitQuantity.Value : -session.LimitQuantity.Value;
                var minValue = await InstrumentHelper.GetMinimumValueInDefaultQuantityCurrency(_currencyConverter, instrument, bestPrice);
                var tradingDefaults = _tradingDefaultsSettingsService.GetTradingDefaultsClone();
                var aggressionLevel = session.AdaptiveChaseStrategy;

                // Reduce Only is dropped in hedge mode. A missing minimum value is treated as 0.
                var parameters = new AdaptiveChaseParams
                {
                    ApiKeyDTO = exchange.SWExchangeInfo.KeyDTO,
                    SymbolSW = instrument.SymbolSW,
                    TotalOrderQuantity = signedQuantity,
                    OrderSide = GetOrderSide(session, instrument),
                    ReduceOnly = !instrument.HedgeMode && session.ReduceOnly,
                    PostOnly = session.PostOnly,
                    MinValueInDefaultQuantityCurrency = minValue ?? 0m,
                    MaxOrderSize = instrument.RoundToQuantityStepSize(AlgoUIHelper.GetAdaptiveChaseMaxClipSizeFromAggressionLevel(tradingDefaults, aggressionLevel).GetMaxClipSizeFromMaxOrderSizePercentageOfTotal(signedQuantity, minValue ?? 0m, instrument)),
                    MinOrderSize = instrument.RoundToQuantityStepSize(AlgoUIHelper.GetAdaptiveChaseMinClipSizeFromAggressionLevel(tradingDefaults, aggressionLevel).GetMinClipSizeFromAggressionLevel(signedQuantity, minValue ?? 0m, instrument)),
                    ChaseDistance = instrument.RoundPriceStepSizeUp(AlgoUIHelper.GetAdaptiveChaseOrderbookLevelFromAggressionLevel(tradingDefaults, aggressionLevel).GetOrderbookLevelFromAgressionLevel(bestPrice))
                };

                // Records the chosen strategy for display only. It does not affect the derived
                // sizes.
                parameters.ConvenienceDictionaryForUserInterface.Add("Strategy", aggressionLevel.ToString());

                var validationFeedback = await _executionAlgoHelper.GetValdidationFeedBack(ExecutionAlgoName.AdaptiveChase, parameters, OrderCreationSource.SmartQuant);
                // Only these three feedback types block. Any other feedback is ignored and the
                // parameters are returned.
                var firstBlocking = validationFeedback.FirstOrDefault(x =>
                    x.ValidationFeedbackType == ValidationFeedbackType.Error ||
                    x.ValidationFeedbackType == ValidationFeedbackType.UserDataMissing ||
                    x.ValidationFeedbackType == ValidationFeedbackType.InstrumentDataMissing);

                // Parameters are non-null only on success, and the error is null exactly then.
                return firstBlocking == null
                    ? (exchange, instrument, parameters, null)
                    : (exchange, instrument, null, firstBlocking.Message);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported as a plain message, so callers never see them
                // thrown.
                await _logger.Error(ex, nameof(BuildAdaptiveChaseParametersAsync));
                return (exchange, instrument, null, "Adaptive Chase could not be validated for this instrument.");
            }
        }

        private async Task<(ISWExchange Exchange, AccountInstrumentDTO Instrument, SmartTWAPParams Params, string? Error)> BuildSmartTwapParametersAsync(TradeSession session)
        {
            if (session.Exchange == null || session.SelectedInstrument == null || session.SelectedTicket != TicketType.SmartTWAP)
            {
                return (null, null, null, "The selected ticket is unavailable.");
            }

            if (!TryGetAccount(session.Exchange.SWExchangeInfo.KeyDTO.UniqueId, out var exchange) || exchange == null || !exchange.TryGetAccountInstrument(session.SelectedInstrument.SymbolSW, out var instrument))
            {
                return (null, null, null, "The live account or instrument is unavailable.");
            }

            session.SelectedInstrument = instrument;
            await RecalculateTicketQuantityAsync(session, true);

            if (!session.LimitQuantity.HasValue || session.LimitQuantity.Value <= 0)
            {
                var message = await GetMinimumOrderRequirementMessageAsync(instrument, ExecutionAlgoName.SmartTWAP);
                return (exchange, instrument, null, message);
            }

            // Setting both is rejected because the duration branch below would otherwise silently
            // win over the end time.
            if (session.DurationMinutes.HasValue && session.EndLocalTime.HasValue)
            {
                return (exchange, instrument, null, "Use either Smart TWAP duration or end time, not both.");
            }

            try
            {
                var bestPrice = session.SelectedBuySell == BuySell.Buy ? session.Bbo?.Bid ?? 0m : session.Bbo?.Offer ?? 0m;
                if (bestPrice <= 0)
                {
                    return (exchange, instrument, null, "Live best bid/offer pricing is unavailable.");
                }

                var signedQuantity = session.SelectedBuySell == BuySell.Buy ? session.LimitQuantity.Value : -session.LimitQuantity.Value;
                var minValue = await InstrumentHelper.GetMinimumValueInDefaultQuantityCurrency(_currencyConverter, instrument, bestPrice);
                var now = DateTime.UtcNow;
                // The end time is read as server local time regardless of its stored Kind, then
                // converted to UTC, so a user in another zone gets a shifted end.
                var endLocalUtc = session.EndLocalTime.HasValue ? DateTime.SpecifyKind(session.EndLocalTime.Value, DateTimeKind.Local).ToUniversalTime() : (DateTime?)null;
                // Precedence is explicit duration, then minutes until the end time, then 60. A
                // past end time still yields 0.01 minutes rather than zero or negative. Example:
                // end 30 minutes ahead gives 30.
                var durationMinutes = session.DurationMinutes ?? (endLocalUtc.HasValue ? Math.Max(0.01, (endLocalUtc.Value - now).TotalMinutes) : 60);
                // Clip value targets scale with run length at 25 (min) and 100 (max) per hour.
                // Example: 30 minutes gives 12.5 and 50; 120 minutes gives 50 and 200.
                var minClipSize = await instrument.GetMinClipSizeFromTargetValueInDefaultQuantityCurrency(_currencyConverter, 25m * (decimal)(durationMinutes / 60.0), bestPrice);
                var maxClipSize = await instrument.GetMaxClipSizeFromTargetValueInDefaultQuantityCurrency(_currencyConverter, 100m * (decimal)(durationMinutes / 60.0), bestPrice);

                var parameters = new SmartTWAPParams
                {
                    ApiKeyDTO = exchange.SWExchangeInfo.KeyDTO,
                    SymbolSW = instrument.SymbolSW,
                    TotalOrderQuantity = signedQuantity,
                    OrderSide = GetOrderSide(session, instrument),
                    ReduceOnly = !instrument.HedgeMode && session.ReduceOnly,
                    PostOnly = session.PostOnly,
                    MinValueInDefaultQuantityCurrency = minValue ?? 0m,
                    MaxOrderSize = instrument.RoundToQuantityStepSize(maxClipSize ?? AlgoUIHelper.MaxAlgoOrderSizeWorthXCurrencyIfMinSizeDoesNotExist),
                    MinOrderSize = instrument.RoundToQuantityStepSize(minClipSize ?? AlgoUIHelper.MinAlgoOrderSizeWorthXCurrencyIfMinSizeDoesNotExist)
                };

                // The duration flag tells the order to ignore the end time field.
                if (session.DurationMinutes.HasValue)
                {
                    parameters.OverrideEndTimeWithDuration = true;
                    parameters.DurationInMinutes = session.DurationMinutes.Value;
                }
                else
                {
                    parameters.OverrideEndTimeWithDuration = false;
                    // Stored as an OLE Automation date. Without an end time this is now plus the
                    // 60-minute default.
                    parameters.EndTimeInUTC = (endLocalUtc ?? now.AddMinutes(durationMinutes)).ToOADate();
                }

                var validationFeedback = await _executionAlgoHelper.GetValdidationFeedBack(ExecutionAlgoName.SmartTWAP, parameters, OrderCreationSource.SmartQuant);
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
                await _logger.Error(ex, nameof(BuildSmartTwapParametersAsync));
                return (exchange, instrument, null, "Smart TWAP could not be validated for this instrument.");
            }
        }
    }
}
