/*
 * Works a total quantity through a series of resting limit orders, one at a time, priced a
 * fractional stalk distance behind the best bid (buys) or best offer (sells) and held back by an
 * optional limit price. Validate checks parameters against the instrument's limits. Create rounds
 * quantities and prices, works out the reserved-volume thresholds, builds the timers and registers
 * the algo with the manager. Timer_Tick works out a reference price and runs AlgoMainLogic, and
 * OnOrders reruns that logic with the last stored price but never amends; a non-blocking semaphore
 * stops the two from overlapping. AlgoMainLogic places the first order, replaces an inactive order
 * with a new clip or a final remainder trade, amends the resting order when its price drifts
 * outside the PriceSensitivity band, and completes the algo once filled volume reaches the total.
 */
using MySqlConnector;
using System;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Algos.Execution.Models;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.TradingFeedback;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Execution
{

    /// <summary>
    /// Quantities are signed: sells carry negative TotalOrderQuantity and clip quantities, so most
    /// size comparisons below use absolute values.
    /// </summary>
    public class WickCatcher : SessionAlgoBase<WickCatcherParams, WickCatcherFeedbackDTO, AlgoExpectations>
    {
        /// <summary>
        /// Unchecked cast of the base feedback object; it depends on _algoFeedbackBase holding a
        /// WickCatcherFeedback, which the constructor below and the deserialisation path both
        /// assign.
        /// </summary>
        protected WickCatcherFeedback? _wickCatcherFeedback => (WickCatcherFeedback?)_algoFeedbackBase;

        /// <summary>
        /// ClientOrderId of the last order placed or amended by this algo.
        /// ThereIsNoActiveOrderLogic looks it up to decide whether that order has gone inactive and
        /// a new one is due.
        /// </summary>
        private string? _clientOrderIdOfMostRecentOrder;

        /// <summary>
        /// Count of one, taken with WaitAsync(0) in AlgoMainLogic, so a caller that finds it held
        /// returns at once instead of queuing behind the running pass.
        /// </summary>
        private SemaphoreSlim _mainLogicSemaphore = new(1);

        /// <summary>
        /// Fresh-algo constructor: builds empty feedback keyed to this algo's guid. Setting
        /// AlgoShouldStopWhenReconFails makes every placement and amend path check
        /// ThereAreAlgoOrdersInRecon first.
        /// </summary>
        public WickCatcher(ILogger logger, IClock clock, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper) : base(logger, clock, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            _algoFeedbackBase = new WickCatcherFeedback(clock, GetAlgoGuid());
            AlgoShouldStopWhenReconFails = true;
        }

        /// <summary>
        /// Rehydration constructor: it does not create feedback itself, because
        /// ConstructAlgoFromSerialisedFileContents builds it from the persisted DTO.
        /// </summary>
        public WickCatcher(ILogger logger, IClock clock, string serialisedAlgo, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper) : base(logger, clock, serialisedAlgo, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            AlgoShouldStopWhenReconFails = true;
        }

        /// <summary>
        /// Collects warnings and blockers rather than throwing; Create treats every entry that is
        /// not a Warning as fatal. It also writes a rounded MaxOrderSize back into the parameters
        /// it checks, so those checks and later use see the rounded value.
        /// </summary>
        public static async Task<List<ValidationFeedback>> Validate(ExecutionAlgoParameters prms, ExecutionAlgoHelper executionAlgoHelper, OrderCreationSource orderCreationSource)
        {
            List<ValidationFeedback> feedback = new();
            WickCatcherParams typedParams;

            try
            {
                // A wrong parameter type throws on this cast and is turned into a single Blocker,
                // with no further checks.
                typedParams = (WickCatcherParams)prms;
            }
            catch (Exception)
            {
                feedback.Add(new ValidationFeedback { PropertyName = "prms", Message = "Could not cast prms into the correct type. Are you passing the correct object?", ValidationFeedbackType = ValidationFeedbackType.Blocker });
                return feedback;
            }

            AccountInstrumentDTO accountInstrument;
            decimal? maxQtyAllowedForSWUsers = null;
            try
            {
                // Every later check needs the instrument, so a lookup failure returns its message
                // as the only blocker.
                accountInstrument = executionAlgoHelper.GetAccountInstrument(prms.ApiKeyDTO.UniqueId, prms.SymbolSW);
            }
            catch (Exception ex)
            {
                feedback.Add(new ValidationFeedback { PropertyName = "prms", Message = ex.Message, ValidationFeedbackType = ValidationFeedbackType.Blocker });
                return feedback;
            }

            // The caller's creation source is combined with the StepnWill flag before the shared
            // default checks run.
            feedback.AddRange(await DefaultAlgoValidation(ExecutionAlgoName.WickCatcher, prms, executionAlgoHelper, OrderCreationSource.StepnWill | orderCreationSource, accountInstrument));

            // Instrument cap for good-till-cancel limit orders, in the default quantity currency;
            // a null result skips both cap checks below.
            maxQtyAllowedForSWUsers = accountInstrument.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(OrderType.Limit, TimeInForce.GoodTillCancel);

            // Clip checks run only when both bounds are set. With just one bound set, neither this
            // block nor the single-order block at 121 applies.
            if (typedParams.MinOrderSize != null && typedParams.MaxOrderSize != null)
            {
                if (accountInstrument.QuantityStepSize != null)
                {
                    var roundedMax = accountInstrument.RoundQuantityStepSizeUp(typedParams.MaxOrderSize.Value);

                    // When step rounding changes MaxOrderSize, the user is warned and the rounded
                    // value replaces the original.
                    if (roundedMax != typedParams.MaxOrderSize)
                    {
                        feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.MaxOrderSize), Message = $"MaxOrderSize will be rounded to {roundedMax}.", ValidationFeedbackType = ValidationFeedbackType.Warning });
                        typedParams.MaxOrderSize = roundedMax;
                    }
                }

                // Min and max are compared signed here, while the two checks below compare
                // absolute values against the total.
                if (typedParams.MinOrderSize >= typedParams.MaxOrderSize)
                {
                    feedback.Add(new ValidationFeedback { PropertyName = $"Min and {nameof(typedParams.MaxOrderSize)}", Message = $"{nameof(typedParams.MinOrderSize)} must be less than {nameof(typedParams.MaxOrderSize)}.", ValidationFeedbackType = ValidationFeedbackType.Blocker });
                }

                if (Math.Abs(typedParams.MinOrderSize.Value) >= Math.Abs(typedParams.TotalOrderQuantity))
                {
                    feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.MinOrderSize), Message = $"{nameof(typedParams.MinOrderSize)} must be less than {nameof(typedParams.TotalOrderQuantity)}.", ValidationFeedbackType = ValidationFeedbackType.Blocker });
                }

                if (Math.Abs(typedParams.MaxOrderSize.Value) >= Math.Abs(typedParams.TotalOrderQuantity))
                {
                    feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.MaxOrderSize), Message = $"{nameof(typedParams.MaxOrderSize)} must be less than {nameof(typedParams.TotalOrderQuantity)}.", ValidationFeedbackType = ValidationFeedbackType.Blocker });
                }

                // Per-clip floor is the larger of the user's minimum value and the instrument's
                // MinQuantity, with a null MinQuantity counting as 0; Create recomputes the same
                // value.
                var minimumValueInQuantityCurrency = Math.Max(typedParams.MinValueInDefaultQuantityCurrency, accountInstrument.MinQuantity ?? 0);

                // The total must cover at least 30 clips of that floor. For example, a floor of
                // 0.01 requires an absolute total of at least 0.3.
                if (Math.Abs(typedParams.TotalOrderQuantity) < 30 * minimumValueInQuantityCurrency)
                {
                    feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.TotalOrderQuantity), Message = $"Please adjust {nameof(typedParams.TotalOrderQuantity)} to be at least {30 * minimumValueInQuantityCurrency}", ValidationFeedbackType = ValidationFeedbackType.Blocker });
                }

                if (maxQtyAllowedForSWUsers != null)
                {
                    // Each clip is one limit order, so MaxOrderSize in absolute terms must fit the
                    // instrument's limit-order cap.
                    if (Math.Abs(typedParams.MaxOrderSize.Value) > maxQtyAllowedForSWUsers)
                    {
                        feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.MaxOrderSize), Message = $"Please adjust the Max Clip Size to be less than or equal to the maximum limit order size of {maxQtyAllowedForSWUsers:N2} {accountInstrument.GetDefaultQuantityCurrency()} for this instrument.", ValidationFeedbackType = ValidationFeedbackType.Blocker });
                    }
                }
            }

            // Without clip bounds, GetQuantityToTrade sends the whole remaining quantity as one
            // order, so the total itself must fit the cap.
            if (typedParams.MinOrderSize == null && typedParams.MaxOrderSize == null)
            {
                if (maxQtyAllowedForSWUsers != null)
                {
                    if (Math.Abs(typedParams.TotalOrderQuantity) > maxQtyAllowedForSWUsers)
                    {
                        feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.TotalOrderQuantity), Message = $"Please adjust the Total Order Quantity to be less than or equal to the maximum limit order size of {maxQtyAllowedForSWUsers:N2} {accountInstrument.GetDefaultQuantityCurrency()} for this instrument.", ValidationFeedbackType = ValidationFeedbackType.Blocker });
                    }
                }
            }

            // StalkDistance is a fraction of the touch price. Zero skips these checks; otherwise
            // the cap comes from the instrument's price-limit multipliers, or 0.5 when the
            // multiplier is absent.
            if (typedParams.StalkDistance != 0)
            {
                if (typedParams.StalkDistance < 0)
                {
                    feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.StalkDistance), Message = $"Stalk Distance cannot be negative.", ValidationFeedbackType = ValidationFeedbackType.Blocker });
                }

                if (typedParams.BuySell == BuySell.Buy)
                {
                    if (accountInstrument.BidPriceLimitMultiplierDown != null)
                    {
                        // For example, a BidPriceLimitMultiplierDown of 0.8 gives a cap of 0.2,
                        // reported as 20.00%.
                        var limitMultiplierDerived = 1.0m - accountInstrument.BidPriceLimitMultiplierDown.Value;

                        if (typedParams.StalkDistance > limitMultiplierDerived)
                        {
                            feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.StalkDistance), Message = $"Stalk Distance for this instrument cannot be greater than {(limitMultiplierDerived * 100):F2}%.", ValidationFeedbackType = ValidationFeedbackType.Blocker });
                        }
                    }
                    else
                    {
                        if (typedParams.StalkDistance > 0.5m)
                        {
                            feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.StalkDistance), Message = $"Stalk Distance cannot be greater than 50%.", ValidationFeedbackType = ValidationFeedbackType.Blocker });
                        }
                    }
                }
                else if (typedParams.BuySell == BuySell.Sell)
                {
                    if (accountInstrument.AskPriceLimitMultiplierUp != null)
                    {
                        // For example, an AskPriceLimitMultiplierUp of 1.25 gives a cap of 0.25,
                        // reported as 25.00%.
                        var limitMultiplierDerived = accountInstrument.AskPriceLimitMultiplierUp.Value - 1.0m;

                        if (typedParams.StalkDistance > limitMultiplierDerived)
                        {
                            feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.StalkDistance), Message = $"Stalk Distance for this instrument cannot be greater than {(limitMultiplierDerived * 100):F2}%.", ValidationFeedbackType = ValidationFeedbackType.Blocker });
                        }
                    }
                    else
                    {
                        if (typedParams.StalkDistance > 0.5m)
                        {
                            feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.StalkDistance), Message = $"Stalk Distance cannot be greater than 50%.", ValidationFeedbackType = ValidationFeedbackType.Blocker });
                        }
                    }
                }
            }

            // PriceSensitivity is the fractional band ThereIsNoNeedToAmend uses around the
            // reference price; only negative values are rejected.
            if (typedParams.PriceSensitivity != 0)
            {
                if (typedParams.PriceSensitivity < 0)
                {
                    feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.PriceSensitivity), Message = $"Price Sensitivity cannot be negative.", ValidationFeedbackType = ValidationFeedbackType.Blocker });
                }
            }

            // Under 3 seconds blocks creation, while over 3600 only warns;
            // GetNextTimerMillisecondInterval clamps to the same 3–3600 range anyway.
            if (typedParams.TimeIntervalSeconds < 3)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.TimeIntervalSeconds), Message = "Minimum time interval is 3 seconds.", ValidationFeedbackType = ValidationFeedbackType.Blocker });
            }

            if (typedParams.TimeIntervalSeconds > 3600)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.TimeIntervalSeconds), Message = "The algo noticed that you have selected a time interval greater than 1 hour.", ValidationFeedbackType = ValidationFeedbackType.Warning });
            }

            return feedback;
        }

        /// <summary>
        /// Order of steps matters: instrument lookup, algo info setup, the single-creation guard,
        /// validation, then rounding, thresholds, timers and registration. Any exception after the
        /// lookup is logged, passed to the algo-specific handler and the event logger disposed, and
        /// is returned as failed creation feedback.
        /// </summary>
        public override async Task<AlgoCreationFeedback> Create(ExecutionAlgoParameters prms, OrderCreationSource creationSource)
        {
            try
            {
                try
                {
                    _accountInstrumentAtCreation = _executionAlgoHelper.GetAccountInstrument(prms.ApiKeyDTO.UniqueId, prms.SymbolSW);
                }
                catch (Exception ex)
                {
                    return new AlgoCreationFeedback(ex);
                }

                SetupAlgoInfoOnCreation(prms, ExecutionAlgoName.WickCatcher, _clock.UTCNow, creationSource, _accountInstrumentAtCreation.SymbolExchange);

                // Any state other than Created stops a second creation on the same instance.
                if (_algoInfoBase.State != AlgorithmState.Created)
                {
                    var errorMessage = "Cannot create " + _algoInfoBase.AlgoName.ToString() + " Algo more than once.";

                    await AddWarningLogEntryAndNotify(errorMessage, false);

                    return new AlgoCreationFeedback(new Exception(errorMessage));
                }

                // Validation runs again on the same parameters. Warnings are ignored, and the
                // first blocker's message is thrown into the outer catch.
                var prmValidationFeedback = await Validate(prms, _executionAlgoHelper, creationSource);
                var validationErrorsAndBlockers = prmValidationFeedback.Where(f => f.ValidationFeedbackType != ValidationFeedbackType.Warning).ToList();

                if (validationErrorsAndBlockers.Count > 0)
                {
                    throw new Exception(validationErrorsAndBlockers.FirstOrDefault()?.Message ?? "null");
                }

                _algoParams = (WickCatcherParams)prms;

                // The event logger exists from here on; the catch at 282 disposes it if a later
                // step fails.
                CreateAlgoEventLogger();

                if (_accountInstrumentAtCreation.QuantityStepSize != null)
                {
                    // The total is rounded down so the algo never targets more than requested,
                    // while Validate rounded MaxOrderSize up.
                    _algoParams.TotalOrderQuantity = _accountInstrumentAtCreation.RoundQuantityStepSizeDown(_algoParams.TotalOrderQuantity);
                }

                if (_algoParams.LimitPrice != null)
                {
                    // A buy limit is rounded down and a sell limit up, so step rounding never
                    // makes the limit more aggressive than the user's value.
                    _algoParams.LimitPrice = _algoParams.BuySell == BuySell.Buy ? _accountInstrumentAtCreation.RoundPriceStepSizeDown(_algoParams.LimitPrice.Value) : _accountInstrumentAtCreation.RoundPriceStepSizeUp((_algoParams.LimitPrice.Value));
                }

                // IsFinished compares filled volume against this rounded total.
                _wickCatcherFeedback!.TotalVolumeToPlace = _algoParams.TotalOrderQuantity;

                await SetUserCurrencyTotalOrderAmountAtCreation();

                var minSize = Math.Max(_algoParams.MinValueInDefaultQuantityCurrency, _accountInstrumentAtCreation.MinQuantity ?? 0);

                // Reserves volume for the end when clips are used. Example buy: total 10, minSize
                // 0.1, MinOrderSize 0.5 gives TotalVolumeLessReservedVolume 9.8 and a final-trade
                // threshold of 9.3. For a sell of -10 the signs flip to -9.8 and -9.3. Clips are
                // sized against the 9.8, and once fills reach 9.3 the remainder goes as one final
                // trade.
                if (_algoParams.MinOrderSize != null && _algoParams.MaxOrderSize != null)
                {
                    if (_algoParams.BuySell == BuySell.Buy)
                    {
                        _wickCatcherFeedback!.TotalVolumeLessReservedVolume = _algoParams.TotalOrderQuantity - 2 * minSize;
                        _wickCatcherFeedback!.VolumeBeyondWhichToPlaceFinalTrade = _wickCatcherFeedback!.TotalVolumeLessReservedVolume - _algoParams.MinOrderSize.Value;
                    }
                    else
                    {
                        _wickCatcherFeedback!.TotalVolumeLessReservedVolume = _algoParams.TotalOrderQuantity + 2 * minSize;
                        _wickCatcherFeedback!.VolumeBeyondWhichToPlaceFinalTrade = _wickCatcherFeedback!.TotalVolumeLessReservedVolume + _algoParams.MinOrderSize.Value;
                    }
                }

                // Both timers are created without a due time, so neither fires until changed.
                // ResetTimer re-arms the main one after each tick.
                _dataCaptureAndFeedbackTimer = new Timer(DataCaptureAndFeedback_Timer_Tick);
                _timer = new Timer(Timer_Tick);

                // The algo is registered with the manager before it is marked Ready and its info
                // and feedback are published.
                await _executionAlgoManager.AddAlgo(this);

                _algoInfoBase.State = AlgorithmState.Ready;
                await AddLogEntryAndNotify(_algoInfoBase);

                await AddLogEntryAndNotify(_wickCatcherFeedback, true, false);

                return new AlgoCreationFeedback(GetAlgoGuid().ToString());
            }
            catch (Exception ex)
            {
                await HandleExceptionInMainCodePath(ex);
                await AlgoSpecificExceptionHandling(ex);
                DisposeAlgoEventLogger();
                return new AlgoCreationFeedback(ex);
            }
        }

        /// <summary>
        /// Rebuilds every piece of algo state from a persisted snapshot; a null snapshot or missing
        /// AlgoInfo fails immediately.
        /// </summary>
        protected override void ConstructAlgoFromSerialisedFileContents(string serialisedAlgo)
        {
            var deserialisedAlgo = SWSerializer.Deserialize<PersistedAlgo<WickCatcherParams, WickCatcherFeedbackDTO, AlgoExpectations>>(serialisedAlgo);
            if (deserialisedAlgo is null || deserialisedAlgo.AlgoInfo == null)
            {
                throw new Exception("Failed to deserialize " + GetType().Name + " algo.");
            }

            try
            {
                _algoInfoBase = new InternalAlgoInfo(_clock, deserialisedAlgo.AlgoInfo.AlgoGuid, deserialisedAlgo.AlgoInfo);
                // An algo saved while Running has no live timer or order tracking after reload, so
                // it is marked Crashed rather than resumed as running.
                if (_algoInfoBase.State == AlgorithmState.Running)
                {
                    _algoInfoBase.State = AlgorithmState.Crashed;
                }

                _algoParams = deserialisedAlgo.AlgoParams;
                _algoFeedbackBase = new WickCatcherFeedback(_clock, deserialisedAlgo.AlgoFeedback);
                _algoExpectations = deserialisedAlgo.AlgoExpectationsBase;

                _accountInstrumentAtCreation = deserialisedAlgo.AccountInstrumentAtCreation;

                _cachedLogs = deserialisedAlgo.RecentAlgoLogs;
                _feedbackSnapshots.AddRange(deserialisedAlgo.AlgoFeedbackSnapshots);
                _uniqueOrderIds = deserialisedAlgo.AlgoInfo.UniqueOrderIds;
                _wasLoadedFromCache = true;
            }
            catch (Exception)
            {
                _logger.Warn("Failed to construct " + GetType().Name + " algo from serialised file contents.");
                throw;
            }
        }

        /// <summary>
        /// Returns a DTO built from the feedback rather than the live feedback object.
        /// </summary>
        public override WickCatcherFeedbackDTO GetFeedback()
        {
            return _wickCatcherFeedback!.GetDTO();
        }

        /// <summary>
        /// The first tick comes after 3000 ms. Later ticks use the clamped interval: 2 seconds
        /// becomes 3000 ms and 7200 seconds becomes 3,600,000 ms.
        /// </summary>
        protected override long GetNextTimerMillisecondInterval(bool firstRequest = false)
        {
            if (!firstRequest)
            {
                return Math.Clamp(_algoParams.TimeIntervalSeconds, 3, 3600) * 1000;
            }

            return 3000;
        }

        /// <summary>
        /// Timer callback declared async void, so no exception may leave it. Handler failures are
        /// swallowed in the inner catch. The finally re-arms the one-shot timer on every path,
        /// including the early returns, so the next tick is scheduled only after this one finishes.
        /// </summary>
        private async void Timer_Tick(object? state)
        {
            try
            {
                if (IsInTerminalState())
                {
                    return;
                }

                RaiseExceptionIfAlgoIsNotInExpectedState(AlgorithmState.Running);
                RaiseExceptionIfAccountOrSWExchangeIsNull(out _);

                // Reduce-only algos check on each tick whether they should stop before working the
                // order.
                if (_algoParams.ReduceOnly)
                {
                    await StopReduceOnlyAlgoIfNecessary();
                }

                // A missing order book or BBO skips this tick; the finally still re-arms the
                // timer.
                var bbo = _orderbookSnapshot?.GetBBO();

                if (bbo == null)
                {
                    return;
                }

                // The price is stored in the feedback so OnOrders can rerun the main logic with it
                // between ticks.
                decimal referencePrice = GetAmendOrderPrice(bbo);
                _wickCatcherFeedback!.ReferencePrice = referencePrice;
                await AlgoMainLogic(referencePrice, true);
                await AddLogEntryAndNotify(_wickCatcherFeedback, true, false);
            }
            catch (Exception ex)
            {
                try
                {
                    await HandleExceptionInMainCodePath(ex);
                    await AlgoSpecificExceptionHandling(ex);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                ResetTimer();
            }
        }

        /// <summary>
        /// A single decision pass, in this order: terminal state, completion, feed stability, first
        /// placement, replacement of an inactive order, and finally an amend. Only the timer passes
        /// amendIfNecessary as true, so order notifications never trigger amends.
        /// </summary>
        private async Task AlgoMainLogic(decimal referencePrice, bool amendIfNecessary)
        {
            // Returns without running when another pass holds the semaphore; that call is dropped,
            // not retried.
            if (!(await _mainLogicSemaphore.WaitAsync(0)))
            {
                return;
            }

            try
            {
                if (IsInTerminalState())
                {
                    return;
                }

                // Completion is checked before feed stability, so a fully filled algo completes
                // even while the feeds are unstable.
                if (IsFinished())
                {
                    await KillWickCatcher();
                    return;
                }

                // When _bobInfoDTO is set, an unstable public REST feed or an unstable socket feed
                // stops this pass with a warning, and no orders are placed or amended.
                if (_bobInfoDTO != null)
                {
                    if (!_bobInfoDTO.PublicRestDataIsStable)
                    {
                        await AddWarningLogEntryAndNotify($"The exchange's public rest data feed does not seem stable at the minute {SWDateTime.UTCNow:yyyy-MM-dd HH:mm} and the algo will refrain from taking trading actions whilst the exchange is unstable.", true);
                        return;
                    }
                    else if (!_bobInfoDTO.PublicSocketDataIsStable)
                    {
                        await AddWarningLogEntryAndNotify($"The exchange's public socket data feed does not seem stable at the minute {SWDateTime.UTCNow:yyyy-MM-dd HH:mm} and the algo will refrain from taking trading actions whilst the exchange is unstable.", true);
                        return;
                    }
                }

                // Covers the very first order, and also the case where every placement so far
                // failed outright.
                if (NoOrdersHaveBeenPlacedSuccessfully())
                {
                    await PlaceRunOfTheMillLimitOrder(referencePrice);
                    return;
                }

                // With no unfilled orders left, the next clip or the final trade is placed from
                // here.
                if (!HasUnfilledOrders())
                {
                    await ThereIsNoActiveOrderLogic(referencePrice);
                    return;
                }

                if (amendIfNecessary)
                {
                    var activeOrder = await EnsureThereIsOneActiveOrderAndReturnIt();

                    // The order is amended only when its price has left the sensitivity band
                    // around the reference price.
                    if (ThereIsNoNeedToAmend(referencePrice, activeOrder))
                    {
                        return;
                    }

                    await AmendOrder(activeOrder, referencePrice);
                }
            }
            catch (Exception ex)
            {

                await HandleExceptionInMainCodePath(ex);
                await AlgoSpecificExceptionHandling(ex);
            }
            finally
            {
                // Only reached after a successful WaitAsync, because the early return at 386 sits
                // outside the try. This keeps the count from being released without having been
                // taken.
                _mainLogicSemaphore?.Release();
            }
        }

        /// <summary>
        /// Ignores notifications that carry none of this algo's orders. Otherwise it lets the base
        /// class process them, then reruns the main logic without amending, so a filled order is
        /// replaced without waiting for the next tick. Before the first tick ReferencePrice is null
        /// and nothing more runs.
        /// </summary>
        protected override async Task OnOrders(SWOrderNotification incoming)
        {
            try
            {
                if (_disposed || !incoming.AddedOrUpdated.Any(o => o.SourceGuid == GetAlgoGuid()))
                {
                    return;
                }

                await base.OnOrders(incoming);

                if (_wickCatcherFeedback!.ReferencePrice.HasValue)
                {
                    await AlgoMainLogic(_wickCatcherFeedback!.ReferencePrice.Value, false);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await HandleExceptionInMainCodePath(ex);
                    await AlgoSpecificExceptionHandling(ex);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Sends the whole remaining quantity at the reference price. Unlike regular placement,
        /// orders in recon here stop the algo with ReconFailure instead of just skipping.
        /// </summary>
        private async Task PlaceFinalTrade(decimal referencePrice)
        {
            if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
            {
                await AddInfoLogEntryAndNotify("There are algo orders in recon - this algo will not place the final trade whilst we wait for orders to be reconciled.");
                await Stop(AlgorithmStopReason.ReconFailure);
                return;
            }

            // For example, a total of 10 with 9.4 filled leaves 0.6. Zero or less means nothing is
            // left, so nothing is sent.
            decimal quantityRemainingToTrade = Math.Abs(_algoParams.TotalOrderQuantity) - Math.Abs(_wickCatcherFeedback!.FilledVolume);
            if (quantityRemainingToTrade <= 0)
            {
                return;
            }

            quantityRemainingToTrade = _accountInstrumentAtCreation.RoundToQuantityStepSize(quantityRemainingToTrade);

            if (_algoParams.BuySell == BuySell.Sell)
            {
                // Sell quantities are sent negative, matching the sign used across the algo.
                quantityRemainingToTrade = -1.0m * quantityRemainingToTrade;
            }

            SWPlaceLimitOrder placeOrder = new();
            placeOrder.SourceGuid = GetAlgoGuid();
            placeOrder.SymbolSW = _accountInstrumentAtCreation.SymbolSW;
            placeOrder.Quantity = quantityRemainingToTrade;
            placeOrder.Price = referencePrice;
            placeOrder.OrderSide = _algoParams.OrderSide;
            placeOrder.MarginMode = _accountInstrumentAtCreation.MarginMode;
            placeOrder.TimeInForce = TimeInForce.GoodTillCancel;

            if (_algoParams.ReduceOnly)
            {
                placeOrder.ReduceOnly = true;
            }

            // Logs when the reference price landed exactly on the limit price.
            await NotifyIfLimitPriceExceeded(placeOrder);

            var placeOrderFeedback = await PlaceOrder(placeOrder, placeOrder.Price);

            if (placeOrderFeedback.Count > 0)
            {
                // The last feedback entry's ClientOrderId becomes the order that
                // ThereIsNoActiveOrderLogic tracks.
                _clientOrderIdOfMostRecentOrder = placeOrderFeedback.LastOrDefault()!.ClientOrderId;
            }

            await ProcessOrderPlacementFeedback(placeOrderFeedback);
        }

        /// <summary>
        /// Buy: bid × (1 − stalk), rounded down, then capped by the limit. For example, bid 100 and
        /// stalk 0.02 give 98, and a limit of 97 lowers it to 97. Sell: offer × (1 + stalk),
        /// rounded up, then floored by the limit, so offer 100 gives 102 and a limit of 103 raises
        /// it to 103.
        /// </summary>
        private decimal GetAmendOrderPrice(BBODTO bbo)
        {
            if (_algoParams.BuySell == BuySell.Buy)
            {
                var targetPrice = _accountInstrumentAtCreation.RoundPriceStepSizeDown(bbo.Bid!.Value * (1 - _algoParams.StalkDistance));
                if (_algoParams.LimitPrice != null)
                {
                    targetPrice = Math.Min(targetPrice, _algoParams.LimitPrice.Value);
                }
                return targetPrice;
            }
            else
            {
                var targetPrice = _accountInstrumentAtCreation.RoundPriceStepSizeUp(bbo.Offer!.Value * (1 + _algoParams.StalkDistance));
                if (_algoParams.LimitPrice != null)
                {
                    targetPrice = Math.Max(targetPrice, _algoParams.LimitPrice.Value);
                }
                return targetPrice;
            }
        }

        /// <summary>
        /// Places one clip sized by GetQuantityToTrade. If orders are in recon it only logs and
        /// skips, leaving the next tick to retry.
        /// </summary>
        private async Task PlaceRunOfTheMillLimitOrder(decimal referencePrice)
        {
            if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
            {
                await AddInfoLogEntryAndNotify("There are algo orders in recon - this algo will not place new orders whilst we wait for recon.");
                return;
            }

            SWPlaceLimitOrder placeOrder = new();
            placeOrder.SourceGuid = GetAlgoGuid();
            placeOrder.SymbolSW = _accountInstrumentAtCreation.SymbolSW;
            placeOrder.Quantity = GetQuantityToTrade();
            placeOrder.Price = referencePrice;
            placeOrder.OrderSide = _algoParams.OrderSide;
            placeOrder.MarginMode = _accountInstrumentAtCreation.MarginMode;
            placeOrder.TimeInForce = TimeInForce.GoodTillCancel;

            if (_algoParams.ReduceOnly)
            {
                placeOrder.ReduceOnly = true;
            }

            await NotifyIfLimitPriceExceeded(placeOrder);
            var placeOrderFeedback = await PlaceOrder(placeOrder, placeOrder.Price);

            if (placeOrderFeedback.Count > 0)
            {
                _clientOrderIdOfMostRecentOrder = placeOrderFeedback.LastOrDefault()!.ClientOrderId;
            }

            await ProcessOrderPlacementFeedback(placeOrderFeedback);
        }

        /// <summary>
        /// Changes only the price of the resting order, carrying over its creation source. Like
        /// regular placement, it skips rather than stops when orders are in recon.
        /// </summary>
        public async Task AmendOrder(SWOrderDTO activeOrder, decimal referencePrice)
        {
            if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
            {
                await AddInfoLogEntryAndNotify("There are algo orders in recon - this algo will not place new orders whilst we wait for recon.");
                return;
            }

            SWAmendOrder amendOrder = new()
            {
                OrderId = activeOrder.Id,
                SourceGuid = GetAlgoGuid(),
                Price = referencePrice,
            };

            amendOrder.AddOrderCreationSource(activeOrder.OrderCreationSource);

            await NotifyIfLimitPriceExceeded(amendOrder);
            var amendOrderFeedback = await _swExchange.AmendOrder(amendOrder);

            // When a cancel-replace amend comes back Rejected, the replacement order's
            // ClientOrderId is tracked; otherwise the amend feedback's own id is used.
            _clientOrderIdOfMostRecentOrder = amendOrderFeedback.TradeState == TradeState.Rejected && amendOrderFeedback is SWAmendOrderCancelReplaceFeedback swAmendOrderCancelReplaceFeedback ? swAmendOrderCancelReplaceFeedback.PlaceOrderFeedback.ClientOrderId : amendOrderFeedback.ClientOrderId;

            await ProcessOrderPlacementFeedback(amendOrderFeedback);
        }

        /// <summary>
        /// The timer is one-shot (period Infinite), so each tick must re-arm it. Terminal states
        /// leave it unarmed.
        /// </summary>
        private void ResetTimer()
        {
            if (!IsInTerminalState())
            {
                _timer?.Change(GetNextTimerMillisecondInterval(), Timeout.Infinite);
            }
        }

        /// <summary>
        /// The band is reference × (1 ± sensitivity). For example, reference 100 and sensitivity
        /// 0.01 give 99 to 101, so an order at 99.5 is kept and one at 98.9 is amended. With a
        /// sensitivity of 0 any price difference triggers an amend, and an order with no price is
        /// never amended.
        /// </summary>
        private bool ThereIsNoNeedToAmend(decimal referencePrice, SWOrderDTO? activeOrder)
        {
            if (activeOrder!.Price == null)
            {
                return true;
            }

            var targetPrice = referencePrice;
            var lowerBound = targetPrice * (1 - _algoParams.PriceSensitivity);
            var upperBound = targetPrice * (1 + _algoParams.PriceSensitivity);

            return activeOrder.Price >= lowerBound && activeOrder.Price <= upperBound;
        }

        /// <summary>
        /// Acts only when the most recently tracked order can be found and is no longer active. If
        /// no order matches the stored id, the pass does nothing.
        /// </summary>
        private async Task ThereIsNoActiveOrderLogic(decimal referencePrice)
        {
            var lastPlacedOrder = GetOrders().Where(o => o.ClientOrderId == _clientOrderIdOfMostRecentOrder).FirstOrDefault();

            if (lastPlacedOrder == null)
            {
                return;
            }

            if (!lastPlacedOrder.IsActive)
            {
                // Once fills reach the final-trade threshold, the rest goes as one order instead
                // of another random clip.
                if (GettingCloseToTheEnd())
                {
                    await PlaceFinalTrade(referencePrice);
                }
                else
                {
                    await PlaceRunOfTheMillLimitOrder(referencePrice);
                }

                return;
            }
        }

        /// <summary>
        /// True when nothing has been placed, or when no placement succeeded and none is in an
        /// unknown state, so the main logic retries a regular placement.
        /// </summary>
        private bool NoOrdersHaveBeenPlacedSuccessfully()
        {
            return _wickCatcherFeedback!.TotalNumberOfOrdersPlaced == 0 || (_wickCatcherFeedback!.NumberOfSuccessfulOrders == 0 && _wickCatcherFeedback!.NumberOfUnknownOrders == 0);
        }

        /// <summary>
        /// Absolute values let the same test serve buys and negative sells.
        /// </summary>
        private bool IsFinished()
        {
            return Math.Abs(_wickCatcherFeedback!.FilledVolume) >= Math.Abs(_wickCatcherFeedback!.TotalVolumeToPlace);
        }

        /// <summary>
        /// Without clip bounds this is always false, because the single order already covers the
        /// whole total.
        /// </summary>
        private bool GettingCloseToTheEnd()
        {
            if (_algoParams.MinOrderSize != null && _algoParams.MaxOrderSize != null)
            {
                return Math.Abs(_wickCatcherFeedback!.FilledVolume) >= Math.Abs(_wickCatcherFeedback!.VolumeBeyondWhichToPlaceFinalTrade);
            }

            return false;
        }

        /// <summary>
        /// With clips, the size is drawn uniformly from MinOrderSize up to the smaller of
        /// MaxOrderSize and the volume left before the reserve. For example, reserve-adjusted total
        /// 9.8, filled 6 and Max 2 give a cap of 2, so with Min 0.5 the draw falls between 0.5 and
        /// 2. Without clips, everything still unfilled goes at once.
        /// </summary>
        private decimal GetQuantityToTrade()
        {
            decimal quantityToTrade;

            if (_algoParams.MinOrderSize != null && _algoParams.MaxOrderSize != null)
            {
                decimal remainingQuantityToBeTraded = Math.Abs(_wickCatcherFeedback!.TotalVolumeLessReservedVolume) - Math.Abs(_wickCatcherFeedback!.FilledVolume);

                decimal min = Math.Min(remainingQuantityToBeTraded, _algoParams.MaxOrderSize.Value);

                // NextDouble returns values in [0, 1), so the raw draw is at least Min and below
                // the cap. If the remaining volume is already under Min, the draw falls below Min
                // and the clamp below raises it back to Min.
                quantityToTrade = ((decimal)Random.Shared.NextDouble()) * (min - _algoParams.MinOrderSize.Value) + _algoParams.MinOrderSize.Value;
            }
            else
            {
                quantityToTrade = Math.Abs(_algoParams.TotalOrderQuantity) - Math.Abs(_wickCatcherFeedback!.FilledVolume);
            }

            quantityToTrade = _accountInstrumentAtCreation.RoundToQuantityStepSize(quantityToTrade);

            // After step rounding the size is clamped into [Min, Max]. With null bounds these
            // lifted comparisons are false, so no clamp applies.
            if (quantityToTrade >= _algoParams.MaxOrderSize)
            {
                quantityToTrade = _algoParams.MaxOrderSize!.Value;
            }
            else if (quantityToTrade <= _algoParams.MinOrderSize)
            {
                quantityToTrade = _algoParams.MinOrderSize!.Value;
            }

            if (_algoParams.BuySell != BuySell.Buy)
            {
                quantityToTrade = -quantityToTrade;
            }

            return quantityToTrade;
        }

        /// <summary>
        /// Stops the timer, cancels open orders, waits 500 ms, then marks the algo Completed with
        /// an end time. The state check keeps repeated calls from redoing this.
        /// </summary>
        private async Task KillWickCatcher()
        {
            if (_algoInfoBase.State != AlgorithmState.Completed)
            {
                _timer?.Change(Timeout.Infinite, Timeout.Infinite);

                await CancelAllOpenOrdersInternal();

                await Task.Delay(500);

                _algoInfoBase.State = AlgorithmState.Completed;
                _algoInfoBase.EndedUTC = _clock.UTCNow;
                await AddLogEntryAndNotify(_algoInfoBase);
            }
        }

        /// <summary>
        /// Returns null when there are no active orders and the sole order when there is one. With
        /// several, it keeps one and cancels the rest.
        /// </summary>
        private async Task<SWOrderDTO?> EnsureThereIsOneActiveOrderAndReturnIt()
        {
            var activeOrders = GetActiveOrders();

            if (activeOrders == null || activeOrders.Count == 0)
            {
                return null;
            }

            if (activeOrders.Count == 1)
            {
                return activeOrders.FirstOrDefault();
            }

            // Every branch below overwrites this placeholder, because FirstOrDefault on a
            // non-empty list returns an element.
            var orderToReturn = new SWOrderDTO { ExchangeName = _algoInfoBase.ExchangeName, ExchangeSite = _algoInfoBase.Site, AccountName = _algoInfoBase.AccountName, ApiKeyUniqueId = _algoInfoBase.ApiKeyUniqueId };

            try
            {
                // We need to keep the order with the highest client order id because we want to keep any possible fills
                orderToReturn = activeOrders.OrderByDescending(o => long.Parse(o.ClientOrderId)).FirstOrDefault();
            }
            catch (Exception)
            {
                // When client order ids are not numeric, it falls back to the highest numeric
                // exchange Id, and then to the first active order.
                try
                {
                    orderToReturn = activeOrders.OrderByDescending(o => long.Parse(o.Id)).FirstOrDefault();
                }
                catch (Exception)
                {
                    orderToReturn = activeOrders.FirstOrDefault();
                }
            }

            if (orderToReturn != null)
            {
                foreach (var order in activeOrders)
                {
                    // Orders are compared by Id, so every active order except the kept one gets a
                    // cancel request.
                    if (order.Id != orderToReturn.Id)
                    {
                        SWCancelOrder cancelOrder = new()
                        {
                            ApiKeyUniqueId = order.ApiKeyUniqueId,
                            OrderId = order.Id,
                        };

                        cancelOrder.AddOrderCreationSource(order.OrderCreationSource);
                        await _swExchange!.CancelOrder(cancelOrder);
                    }
                }
            }

            return orderToReturn;
        }

        /// <summary>
        /// Fires only when the price equals the limit exactly, which is the case where
        /// GetAmendOrderPrice clamped to the limit, or where the market price coincided with it.
        /// </summary>
        private async Task NotifyIfLimitPriceExceeded(SWPlaceLimitOrder placeOrder)
        {
            if (placeOrder.Price == _algoParams.LimitPrice)
            {
                if (placeOrder.BuySell == BuySell.Buy)
                {
                    await AddInfoLogEntryAndNotify("Best bid is higher than limit price. Placing bid at limit price.");
                }
                else
                {
                    await AddInfoLogEntryAndNotify("Best offer is lower than limit price. Placing offer at limit price.");
                }
            }
        }

        /// <summary>
        /// Amend requests carry no side, so this overload takes the side from the algo parameters.
        /// </summary>
        private async Task NotifyIfLimitPriceExceeded(SWAmendOrder amendOrder)
        {
            if (amendOrder.Price == _algoParams.LimitPrice)
            {

                if (_algoParams.BuySell == BuySell.Buy)
                {
                    await AddInfoLogEntryAndNotify("Best bid is higher than limit price. Placing bid at limit price.");
                }
                else
                {
                    await AddInfoLogEntryAndNotify("Best offer is lower than limit price. Placing offer at limit price.");
                }
            }
        }

        /// <summary>
        /// A Running algo is not disposed. A warning is logged on a background task whose failures
        /// are swallowed, and the call returns; every other state goes on to base disposal.
        /// </summary>
        public override void Dispose()
        {
            AlgorithmState unshutdownableState = AlgorithmState.Running;

            if (_algoInfoBase.State == unshutdownableState)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await AddWarningLogEntryAndNotify($"Cannot Dispose of {_algoInfoBase.AlgoName} Algo when it is in a '{unshutdownableState}' state. Please stop it or wait for completion, then try again.", false);
                    }
                    catch (Exception)
                    {
                    }
                });

                return;
            }

            base.Dispose();
        }


    }
}
