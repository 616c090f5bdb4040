/*
 * Runs one chased limit order as a session algo. Validate checks the parameters. Create resolves
 * the account instrument, snaps the total to the quantity step, seeds the feedback, builds the
 * timers and registers with the algo manager. A reload instead rebuilds everything from a
 * persisted record. Once running, Timer_Tick runs on a one-shot timer that it re-arms itself. Each
 * tick completes the algo when fills reach the total, or otherwise places a new limit order at the
 * target price or amends the resting one. _mainLogicSemaphore keeps tick bodies from overlapping.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Execution
{
    /// <summary>
    /// Rests one limit order the chase distance away from the best bid (buys) or offer (sells) and
    /// chases it: a buy's price is only ever raised and a sell's only ever lowered, by at least the
    /// minimum chase size, never beyond the limit price. With clip sizes the total goes out in
    /// clips drawn between them, one resting at a time.
    /// </summary>
    public class LimitChase : SessionAlgoBase<LimitChaseParams, LimitChaseFeedbackDTO, AlgoExpectations>
    {
        /// <summary>
        /// Casts the base feedback on every access. The first constructor and
        /// ConstructAlgoFromSerialisedFileContents put a LimitChaseFeedback there; any other type
        /// would throw InvalidCastException here.
        /// </summary>
        private Models.LimitChaseFeedback _limitChaseFeedback => (Models.LimitChaseFeedback)_algoFeedbackBase;
        /// <summary>
        /// One permit, so only one tick body runs at a time, even if a callback arrives while the
        /// previous one is still awaiting.
        /// </summary>
        private readonly SemaphoreSlim _mainLogicSemaphore = new(1, 1);

        public LimitChase(ILogger logger, IClock clock, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper)
            : base(logger, clock, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            // A new algo starts with empty feedback keyed to its own GUID; a reloaded algo takes
            // its feedback from the persisted record instead.
            _algoFeedbackBase = new Models.LimitChaseFeedback(clock, GetAlgoGuid());
            // With this set, Timer_Tick places and amends nothing while algo orders are in recon.
            AlgoShouldStopWhenReconFails = true;
        }

        public LimitChase(ILogger logger, IClock clock, string serialisedAlgo, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper)
            : base(logger, clock, serialisedAlgo, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            AlgoShouldStopWhenReconFails = true;
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first, except when the parameters are
        /// the wrong type or the account instrument lookup throws: the later checks need both.
        /// Create treats only entries above Warning severity as blocking.
        /// </summary>
        public static async Task<List<ValidationFeedback>> Validate(ExecutionAlgoParameters prms, ExecutionAlgoHelper executionAlgoHelper, OrderCreationSource orderCreationSource)
        {
            var feedback = new List<ValidationFeedback>();
            if (prms is not LimitChaseParams typedParams)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(prms), Message = "Could not cast prms into the correct type. Are you passing the correct object?", ValidationFeedbackType = ValidationFeedbackType.Error });
                return feedback;
            }
            AccountInstrumentDTO accountInstrument;
            try
            {
                accountInstrument = executionAlgoHelper.GetAccountInstrument(prms.ApiKeyDTO.UniqueId, prms.SymbolSW);
            }
            catch (Exception ex)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(prms), Message = ex.Message, ValidationFeedbackType = ValidationFeedbackType.Error });
                return feedback;
            }
            // The shared checks run first, so their messages come before the algo-specific ones.
            feedback.AddRange(await DefaultAlgoValidation(ExecutionAlgoName.LimitChase, prms, executionAlgoHelper, orderCreationSource, accountInstrument));
            // A null ChaseDistance matches neither pattern and passes. GetTargetPrice then treats
            // it as zero, which rests the order on the touch.
            if (typedParams.ChaseDistance is < 0 or >= 1)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.ChaseDistance), Message = "ChaseDistance must be at least zero and less than 100%.", ValidationFeedbackType = ValidationFeedbackType.Error });
            }
            // The same range that GetNextTimerMillisecondInterval clamps to.
            if (typedParams.TimeIntervalSeconds is < 1 or > 3600)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.TimeIntervalSeconds), Message = "TimeIntervalSeconds must be between 1 and 3600.", ValidationFeedbackType = ValidationFeedbackType.Error });
            }
            // Clip sizes are all or nothing. Exactly one being null is an error, and the range
            // check below runs only when both are set.
            if ((typedParams.MinOrderSize == null) != (typedParams.MaxOrderSize == null))
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.MinOrderSize), Message = "Set both MinOrderSize and MaxOrderSize, or neither.", ValidationFeedbackType = ValidationFeedbackType.Error });
            }
            else if (typedParams.MinOrderSize is decimal min && typedParams.MaxOrderSize is decimal max)
            {
                // min equal to max is allowed and gives fixed-size clips.
                if (min <= 0 || min > max)
                {
                    feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.MinOrderSize), Message = "MinOrderSize must be above zero and no more than MaxOrderSize.", ValidationFeedbackType = ValidationFeedbackType.Error });
                }
                // The minimum goes through the shared per-clip size check, because a drawn clip
                // can be as small as min.
                feedback.AddRange(IndividualClipSizeAlgoValidation(prms, min, accountInstrument));
            }
            return feedback;
        }

        /// <summary>
        /// Returns feedback carrying either the new GUID or an exception; it does not throw.
        /// Failures after the instrument lookup also go through the main exception handling and
        /// dispose the event logger.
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
                SetupAlgoInfoOnCreation(prms, ExecutionAlgoName.LimitChase, _clock.UTCNow, creationSource, _accountInstrumentAtCreation.SymbolExchange);
                if (_algoInfoBase.State != AlgorithmState.Created)
                {
                    string errorMessage = $"Cannot create {_algoInfoBase.AlgoName} Algo more than once.";
                    await AddWarningLogEntryAndNotify(errorMessage);
                    return new AlgoCreationFeedback(new Exception(errorMessage));
                }
                // Only entries above Warning severity count. The first one is thrown, so the outer
                // catch turns it into failed creation feedback.
                var validationErrors = (await Validate(prms, _executionAlgoHelper, creationSource)).Where(f => f.ValidationFeedbackType > ValidationFeedbackType.Warning).ToList();
                if (validationErrors.Count > 0)
                {
                    throw new Exception(validationErrors[0].Message);
                }
                _algoParams = (LimitChaseParams)prms;
                CreateAlgoEventLogger();
                // Snaps the total to the quantity step before anything reads it, with buys rounded
                // down and sells up, so clips and the completion check work on step-aligned
                // amounts.
                if (_accountInstrumentAtCreation.QuantityStepSize.HasValue)
                {
                    _algoParams.TotalOrderQuantity = _algoParams.BuySell == BuySell.Buy
                        ? InstrumentHelper.RoundQuantityStepSizeDown(_accountInstrumentAtCreation, _algoParams.TotalOrderQuantity)
                        : InstrumentHelper.RoundQuantityStepSizeUp(_accountInstrumentAtCreation, _algoParams.TotalOrderQuantity);
                }
                // All three volume figures start at the rounded total; nothing in this class
                // changes them afterwards.
                _limitChaseFeedback.TotalVolumeToPlace = _algoParams.TotalOrderQuantity;
                _limitChaseFeedback.TotalVolumeLessReservedVolume = _algoParams.TotalOrderQuantity;
                _limitChaseFeedback.VolumeBeyondWhichToPlaceFinalTrade = _algoParams.TotalOrderQuantity;
                // A Timer built with only a callback stays disabled until Change is called, and
                // this method does not call it.
                _dataCaptureAndFeedbackTimer = new Timer(DataCaptureAndFeedback_Timer_Tick);
                _timer = new Timer(Timer_Tick);
                await SetUserCurrencyTotalOrderAmountAtCreation();
                // Registration comes before the state becomes Ready, so a failure here leaves the
                // algo short of Ready and goes through the catch below.
                await _executionAlgoManager.AddAlgo(this);
                _algoInfoBase.State = AlgorithmState.Ready;
                await AddLogEntryAndNotify(_algoInfoBase);
                await AddLogEntryAndNotify(_limitChaseFeedback, true, false);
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
        /// Throws when the record or its algo info is missing, so a reload cannot yield a
        /// half-built algo. A missing snapshot list loads as empty.
        /// </summary>
        protected override void ConstructAlgoFromSerialisedFileContents(string serialisedAlgo)
        {
            var persisted = SWSerializer.Deserialize<PersistedAlgo<LimitChaseParams, LimitChaseFeedbackDTO, AlgoExpectations>>(serialisedAlgo);
            if (persisted?.AlgoInfo == null)
            {
                throw new Exception($"Failed to deserialize {GetType().Name} algo.");
            }
            _algoInfoBase = new Models.InternalAlgoInfo(_clock, persisted.AlgoInfo.AlgoGuid, persisted.AlgoInfo);
            // A reload never resumes trading on its own.
            if (_algoInfoBase.State == AlgorithmState.Running)
            {
                _algoInfoBase.State = AlgorithmState.Stopped;
            }
            _algoParams = persisted.AlgoParams;
            _algoFeedbackBase = new Models.LimitChaseFeedback(_clock, persisted.AlgoFeedback);
            _algoExpectations = persisted.AlgoExpectationsBase;
            _accountInstrumentAtCreation = persisted.AccountInstrumentAtCreation;
            _cachedLogs = persisted.RecentAlgoLogs;
            _feedbackSnapshots.AddRange(persisted.AlgoFeedbackSnapshots ?? new());
            _uniqueOrderIds = persisted.AlgoInfo.UniqueOrderIds;
            _wasLoadedFromCache = true;
        }

        public override LimitChaseFeedbackDTO GetFeedback() => _limitChaseFeedback.GetDTO();

        /// <summary>
        /// The first request fires at once. Later requests wait the configured interval clamped to
        /// 1 to 3600 seconds, so 30 gives 30000 ms, and an out-of-range 0 still gives 1000 ms.
        /// </summary>
        protected override long GetNextTimerMillisecondInterval(bool firstRequest = false)
            => firstRequest ? 0 : Math.Clamp(_algoParams.TimeIntervalSeconds, 1, 3600) * 1000;

        /// <summary>
        /// This is async void because it is a timer callback, so every exception must be caught
        /// inside: one escaping would be rethrown on the thread pool. The timer has no period, and
        /// only the finally block re-arms it, after this tick is done.
        /// </summary>
        private async void Timer_Tick(object? state)
        {
            await _mainLogicSemaphore.WaitAsync();
            try
            {
                if (IsInCompletedState())
                {
                    return;
                }
                // Any state other than Running throws into the catch below, which skips trading
                // for this tick.
                RaiseExceptionIfAlgoIsNotInExpectedState(AlgorithmState.Running);
                RaiseExceptionIfAccountOrSWExchangeIsNull(out _);
                if (_algoParams.ReduceOnly)
                {
                    await StopReduceOnlyAlgoIfNecessary();
                }
                // Compares magnitudes, so the sign convention of either figure does not affect
                // completion.
                if (Math.Abs(_limitChaseFeedback.FilledVolume) >= Math.Abs(_algoParams.TotalOrderQuantity))
                {
                    await Complete();
                    return;
                }
                // With no book, or no price on the near side (bid for buys, offer for sells), the
                // tick returns early. The finally block still re-arms the timer, but no feedback
                // is logged.
                if (_orderbookSnapshot?.GetBBO() is not { } bbo || (_algoParams.BuySell == BuySell.Buy ? bbo.Bid : bbo.Offer) is not decimal touch)
                {
                    return;
                }
                var targetPrice = GetTargetPrice(touch);
                // Only the first active order is chased, so the algo works one resting order at a
                // time.
                var activeOrder = GetActiveOrders().FirstOrDefault();
                // Waiting on recon takes priority over both placing and amending.
                if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
                {
                    await AddInfoLogEntryAndNotify("There are algo orders in recon - this algo will not place new orders whilst we wait for recon.");
                }
                else if (activeOrder == null)
                {
                    await PlaceLimitOrder(targetPrice);
                }
                else if (activeOrder.Price is decimal restingPrice && ChaseIsDue(restingPrice, targetPrice))
                {
                    // Reprices the resting order in place and keeps its original creation source.
                    // An active order without a price is never amended.
                    var amend = new SWAmendOrder { OrderId = activeOrder.Id, SourceGuid = GetAlgoGuid(), Price = targetPrice };
                    amend.AddOrderCreationSource(activeOrder.OrderCreationSource);
                    await ProcessOrderPlacementFeedback(await _swExchange.AmendOrder(amend));
                }
                await AddLogEntryAndNotify(_limitChaseFeedback, true, false);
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
                // Releases the permit before re-arming, and stops rescheduling once the algo
                // reaches a terminal state.
                _mainLogicSemaphore.Release();
                if (!IsInTerminalState())
                {
                    _timer?.Change(GetNextTimerMillisecondInterval(), Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// The chase distance from the near touch, rounded away from the market and never beyond
        /// the limit price.
        /// </summary>
        private decimal GetTargetPrice(decimal touch)
        {
            // Worked example for a buy: touch 100 with distance 0.002 gives 99.8, which rounds
            // down on a 0.5 step to 99.5, and a limit of 99 caps it at 99. For a sell, touch 100
            // gives 100.2, which rounds up to 100.5, and a limit of 101 lifts it to 101.
            var distance = _algoParams.ChaseDistance ?? 0m;
            if (_algoParams.BuySell == BuySell.Buy)
            {
                // Buys round down and sells round up, so the price never lands closer to the
                // market than the computed distance.
                var price = _accountInstrumentAtCreation!.RoundPriceStepSizeDown(touch * (1 - distance));
                return _algoParams.LimitPrice is decimal limit ? Math.Min(price, limit) : price;
            }
            var sellPrice = _accountInstrumentAtCreation!.RoundPriceStepSizeUp(touch * (1 + distance));
            return _algoParams.LimitPrice is decimal sellLimit ? Math.Max(sellPrice, sellLimit) : sellPrice;
        }

        /// <summary>
        /// A buy is only raised and a sell only lowered, and only by at least the minimum chase
        /// size.
        /// </summary>
        private bool ChaseIsDue(decimal restingPrice, decimal targetPrice)
        {
            // move is positive only toward the market. A buy resting at 99.5 with target 100 moves
            // 0.5: that is due when MinChaseSize is null, but not when it is 1. A target of 99
            // gives -0.5 and is never due, so a buy is left resting when the book falls away.
            var move = _algoParams.BuySell == BuySell.Buy ? targetPrice - restingPrice : restingPrice - targetPrice;
            return move > 0 && move >= (_algoParams.MinChaseSize ?? 0m);
        }

        private async Task PlaceLimitOrder(decimal price)
        {
            // Works in magnitudes; the side's sign is applied when the order is built.
            var remaining = Math.Abs(_algoParams.TotalOrderQuantity) - Math.Abs(_limitChaseFeedback.FilledVolume);
            if (_algoParams.MinOrderSize is decimal min && _algoParams.MaxOrderSize is decimal max)
            {
                // A clip is drawn between min (inclusive) and max (exclusive), then capped by what
                // remains. With total 10, filled 4, min 1, max 3 and a draw of 0.5, the clip is 2.
                // With 1.5 left, 1.5 is sent whatever the draw.
                remaining = Math.Min(remaining, min + (decimal)Random.Shared.NextDouble() * (max - min));
            }
            // Rounding down can reach zero, for example 0.004 left on a 0.01 step, and then
            // nothing is placed this tick.
            var quantity = _accountInstrumentAtCreation!.RoundQuantityStepSizeDown(remaining);
            if (quantity <= 0)
            {
                return;
            }
            // Buys go out with positive quantity and sells with negative. Good-till-cancel keeps
            // the order resting across ticks, so later ticks can amend it.
            var order = new SWPlaceLimitOrder
            {
                SymbolSW = _accountInstrumentAtCreation.SymbolSW,
                Quantity = _algoParams.BuySell == BuySell.Buy ? quantity : -quantity,
                Price = price,
                TimeInForce = TimeInForce.GoodTillCancel,
                OrderSide = _algoParams.OrderSide,
                MarginMode = _accountInstrumentAtCreation.MarginMode,
                ReduceOnly = _algoParams.ReduceOnly,
            };
            await ProcessOrderPlacementFeedback(await PlaceOrder(order, price));
        }

        /// <summary>
        /// Stops the timer before marking the algo Completed, then logs the final info with its end
        /// time.
        /// </summary>
        private async Task Complete()
        {
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _algoInfoBase.State = AlgorithmState.Completed;
            _algoInfoBase.EndedUTC = _clock.UTCNow;
            await AddLogEntryAndNotify(_algoInfoBase);
        }
    }
}
