/*
 * Runs a percentage-of-volume execution as a session algo. Create validates and prepares the
 * parameters, registers the algo and leaves it Ready, while
 * ConstructAlgoFromSerialisedFileContents rebuilds one from a persisted snapshot instead. Trades
 * reported to AlgoSpecificOnTradesWork add to a running market-volume counter; each one-shot
 * Timer_Tick reads that counter, turns the participation share of it into a clip, sends it through
 * PlaceClip, and reschedules itself with a randomised gap. Timer_Tick and
 * AlgoSpecificWouldFillWork share one semaphore, so a sweep of the remainder and a regular clip
 * never run at the same time, and Complete stops the timer and marks the algo finished.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Execution
{
    /// <summary>
    /// Trades a set share (the participation rate) of the market's volume: at each interval it
    /// sends that share of what traded since the last one, until the total has gone. The gaps can
    /// be randomised. Market clips take the book (within the maximum slippage when one is set);
    /// limit clips rest at the near touch, never beyond the limit price, and may be left open when
    /// the algo finishes. A mix alternates the two. Once the remainder can be swept at the
    /// would-fill price, it is taken at once.
    /// </summary>
    public class POV : SessionAlgoBase<POVParams, POVFeedbackDTO, AlgoExpectations>
    {
        /// <summary>
        /// Typed view of the base class's feedback field; the cast holds because both construction
        /// paths put a POVFeedback there.
        /// </summary>
        private Models.POVFeedback _povFeedback => (Models.POVFeedback)_algoFeedbackBase;
        /// <summary>
        /// Counts clips sent; in Mix mode an even count sends the next clip to market and an odd
        /// one rests it as a limit order.
        /// </summary>
        private int _clipsSent;
        /// <summary>
        /// Market volume traded since the last clip; trade updates add to it and the timer tick
        /// reads and reduces it, always under the lock on _random.
        /// </summary>
        private decimal _marketVolumeSinceLastClip;
        /// <summary>
        /// Draws the interval jitter and also serves as the lock object guarding
        /// _marketVolumeSinceLastClip.
        /// </summary>
        private readonly Random _random = new();
        /// <summary>
        /// Lets one holder in at a time, serialising regular clips with the would-fill sweep.
        /// </summary>
        private readonly SemaphoreSlim _mainLogicSemaphore = new(1, 1);

        public POV(ILogger logger, IClock clock, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper)
            : base(logger, clock, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            // A new algo gets fresh feedback tied to its guid; the reload path takes its feedback
            // from the persisted record instead.
            _algoFeedbackBase = new Models.POVFeedback(clock, GetAlgoGuid());
            // While any of this algo's orders are in reconciliation, ticks send no new clips.
            AlgoShouldStopWhenReconFails = true;
        }

        public POV(ILogger logger, IClock clock, string serialisedAlgo, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper)
            : base(logger, clock, serialisedAlgo, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            AlgoShouldStopWhenReconFails = true;
        }

        /// <summary>
        /// Returns at once with a single error when the parameters are the wrong type or the
        /// instrument lookup fails; otherwise it collects every problem instead of stopping at the
        /// first. Only limit-only runs pass on instruments without market orders, since Market and
        /// Mix both take the market path.
        /// </summary>
        public static async Task<List<ValidationFeedback>> Validate(ExecutionAlgoParameters prms, ExecutionAlgoHelper executionAlgoHelper, OrderCreationSource orderCreationSource)
        {
            var feedback = new List<ValidationFeedback>();
            if (prms is not POVParams typedParams)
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
            feedback.AddRange(await DefaultAlgoValidation(ExecutionAlgoName.POV, prms, executionAlgoHelper, orderCreationSource, accountInstrument));
            if (typedParams.OrderType != POVOrderTypes.Limit && !accountInstrument.MarketOrdersSupported)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.OrderType), Message = "This instrument does not support market orders. Please use limit orders.", ValidationFeedbackType = ValidationFeedbackType.Error });
            }
            if (typedParams.IntervalInSeconds <= 0)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.IntervalInSeconds), Message = "The interval must be greater than zero.", ValidationFeedbackType = ValidationFeedbackType.Error });
            }
            // A rate of 0.25 means a quarter of the market's volume per interval; 1 means matching
            // it.
            if (typedParams.ParticipationRate is <= 0 or > 1)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.ParticipationRate), Message = "The participation rate must be above zero and at most 100%.", ValidationFeedbackType = ValidationFeedbackType.Error });
            }
            // Keeping this at or below 0.5 holds the randomised gap between half and one and a
            // half times the interval, so it never reaches zero.
            if (typedParams.TimeVariability is < 0 or > 0.5m)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.TimeVariability), Message = "TimeVariability must be between zero and 50%.", ValidationFeedbackType = ValidationFeedbackType.Error });
            }
            // A warning only: it is reported but does not block creation.
            if (executionAlgoHelper.HasLimitOrders(prms, out var warning))
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.OrderType), Message = warning, ValidationFeedbackType = ValidationFeedbackType.Warning });
            }
            return feedback;
        }

        /// <summary>
        /// Runs in order: look up the instrument, set up the algo info, refuse a second create,
        /// validate, then round and record the quantities and create the timers before the algo is
        /// registered and marked Ready. Any exception after the instrument lookup is logged,
        /// handled and turned into failure feedback, and the event logger is disposed.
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
                SetupAlgoInfoOnCreation(prms, ExecutionAlgoName.POV, _clock.UTCNow, creationSource, _accountInstrumentAtCreation.SymbolExchange);
                // Any state other than Created means this algo has already been through Create, so
                // the call is refused with a warning.
                if (_algoInfoBase.State != AlgorithmState.Created)
                {
                    string errorMessage = $"Cannot create {_algoInfoBase.AlgoName} Algo more than once.";
                    await AddWarningLogEntryAndNotify(errorMessage);
                    return new AlgoCreationFeedback(new Exception(errorMessage));
                }
                // Only feedback above Warning level counts; the first such message becomes the
                // exception that the outer catch turns into failure feedback.
                var validationErrors = (await Validate(prms, _executionAlgoHelper, creationSource)).Where(f => f.ValidationFeedbackType > ValidationFeedbackType.Warning).ToList();
                if (validationErrors.Count > 0)
                {
                    throw new Exception(validationErrors[0].Message);
                }
                _algoParams = (POVParams)prms;
                CreateAlgoEventLogger();
                // Buys round down to the quantity step and sells round up; with no step size the
                // quantity is used as given.
                if (_accountInstrumentAtCreation.QuantityStepSize.HasValue)
                {
                    _algoParams.TotalOrderQuantity = _algoParams.BuySell == BuySell.Buy
                        ? InstrumentHelper.RoundQuantityStepSizeDown(_accountInstrumentAtCreation, _algoParams.TotalOrderQuantity)
                        : InstrumentHelper.RoundQuantityStepSizeUp(_accountInstrumentAtCreation, _algoParams.TotalOrderQuantity);
                }
                // Buys round the limit down and sells round it up, each to the price step.
                _algoParams.LimitPrice = _algoParams.BuySell == BuySell.Buy ? _accountInstrumentAtCreation.RoundPriceStepSizeDown(_algoParams.LimitPrice) : _accountInstrumentAtCreation.RoundPriceStepSizeUp(_algoParams.LimitPrice);
                // Feedback starts with the whole rounded quantity still to place.
                _povFeedback.TotalVolumeToPlace = _algoParams.TotalOrderQuantity;
                _povFeedback.TotalVolumeLessReservedVolume = _algoParams.TotalOrderQuantity;
                // Both timers are created unscheduled; neither fires until something sets its due
                // time with Change.
                _dataCaptureAndFeedbackTimer = new Timer(DataCaptureAndFeedback_Timer_Tick);
                _timer = new Timer(Timer_Tick);
                await SetUserCurrencyTotalOrderAmountAtCreation();
                // Registered with the manager before the state moves to Ready, so the algo is
                // already known there when it reports itself ready.
                await _executionAlgoManager.AddAlgo(this);
                _algoInfoBase.State = AlgorithmState.Ready;
                await AddLogEntryAndNotify(_algoInfoBase);
                await AddLogEntryAndNotify(_povFeedback, true, false);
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
        /// Rebuilds the algo from its persisted form: the info is rewrapped and marked dirty only
        /// if its state is changed below, and the snapshots, recent logs and order ids are carried
        /// over as stored.
        /// </summary>
        protected override void ConstructAlgoFromSerialisedFileContents(string serialisedAlgo)
        {
            var persisted = SWSerializer.Deserialize<PersistedAlgo<POVParams, POVFeedbackDTO, AlgoExpectations>>(serialisedAlgo);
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
            _algoFeedbackBase = new Models.POVFeedback(_clock, persisted.AlgoFeedback);
            _algoExpectations = persisted.AlgoExpectationsBase;
            _accountInstrumentAtCreation = persisted.AccountInstrumentAtCreation;
            _cachedLogs = persisted.RecentAlgoLogs;
            // A missing snapshot list is treated as empty.
            _feedbackSnapshots.AddRange(persisted.AlgoFeedbackSnapshots ?? new());
            _uniqueOrderIds = persisted.AlgoInfo.UniqueOrderIds;
            _wasLoadedFromCache = true;
        }

        /// <summary>
        /// Returns a timestamped copy, so later changes to the live feedback do not show in it.
        /// </summary>
        public override POVFeedbackDTO GetFeedback() => _povFeedback.GetDTO();

        /// <summary>
        /// The interval, moved by up to the time variability either way. The first interval is
        /// counted from the start.
        /// </summary>
        protected override long GetNextTimerMillisecondInterval(bool firstRequest = false)
        {
            // Example: an interval of 60 seconds with variability 0.2 gives a gap from 48 to just
            // under 72 seconds, since NextDouble lies in [0, 1). With no variability set the gap
            // is exactly the interval.
            var variability = (double)(_algoParams.TimeVariability ?? 0m);
            var seconds = _algoParams.IntervalInSeconds * (1 + variability * (2 * _random.NextDouble() - 1));
            // Never less than one second, however short the interval.
            return Math.Max(1000, (long)(seconds * 1000));
        }

        /// <summary>
        /// The market's volume counts from the start.
        /// </summary>
        public override Task AlgoSpecificOnTradesWork(SWTradeDTO swTrade)
        {
            // Only trades timestamped at or after the start count; while StartedUTC is null the
            // comparison is false and nothing is added. The absolute value is taken, so a negative
            // volume still raises the total.
            if (_algoInfoBase.State == AlgorithmState.Running && swTrade.DateTimeUTC >= _algoInfoBase.StartedUTC)
            {
                lock (_random)
                {
                    _marketVolumeSinceLastClip += Math.Abs(swTrade.Volume);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs on the timer thread as async void, so every exception is caught here and one thrown
        /// by the handlers themselves is swallowed. The timer is one-shot: each tick reschedules
        /// it, and an exception before that point leaves it unscheduled.
        /// </summary>
        private async void Timer_Tick(object? state)
        {
            await _mainLogicSemaphore.WaitAsync();
            try
            {
                // A tick that arrives after completion, for instance one queued behind a
                // would-fill sweep, does nothing.
                if (IsInCompletedState())
                {
                    return;
                }
                // Throws into the catch below if the algo is not Running.
                RaiseExceptionIfAlgoIsNotInExpectedState(AlgorithmState.Running);
                RaiseExceptionIfAccountOrSWExchangeIsNull(out _);
                if (_algoParams.ReduceOnly)
                {
                    await StopReduceOnlyAlgoIfNecessary();
                }
                // Recon holds back new clips, but the tick still reschedules below.
                if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
                {
                    await AddInfoLogEntryAndNotify("There are algo orders in recon - this algo will not place new orders whilst we wait for recon.");
                }
                else
                {
                    decimal marketVolume;
                    // Reads the counter once, so the clip size and the later subtraction use the
                    // same figure.
                    lock (_random)
                    {
                        marketVolume = _marketVolumeSinceLastClip;
                    }
                    _povFeedback.VolumeInLatestInterval = marketVolume;
                    // Quantities are compared by absolute value, so a negative total or placed
                    // volume is measured the same way as a positive one.
                    var remaining = Math.Abs(_algoParams.TotalOrderQuantity) - Math.Abs(_povFeedback.VolumePlaced);
                    // Example: rate 0.1 with 250 traded since the last clip and 100 left gives
                    // min(100, 25) = 25, rounded down to the quantity step. Near the end the
                    // remainder caps the clip.
                    var clip = _accountInstrumentAtCreation!.RoundQuantityStepSizeDown(Math.Min(remaining, _algoParams.ParticipationRate * marketVolume));
                    // A clip under the instrument's minimum waits for more market volume.
                    if (clip > 0 && clip >= Math.Max(_accountInstrumentAtCreation.MinQuantity ?? 0m, _algoParams.MinValueInDefaultQuantityCurrency))
                    {
                        lock (_random)
                        {
                            // Subtracts what was read rather than zeroing, so trades counted after
                            // the read carry into the next interval. When the clip is too small
                            // this is skipped and the volume keeps building up.
                            _marketVolumeSinceLastClip -= marketVolume;
                        }
                        // In Mix the first clip and every second one after it go to market; the
                        // others rest as limit orders.
                        bool market = _algoParams.OrderType == POVOrderTypes.Market || (_algoParams.OrderType == POVOrderTypes.Mix && _clipsSent % 2 == 0);
                        // Counted before placing, so the market or limit choice alternates even if
                        // this placement throws.
                        _clipsSent++;
                        // Sells are sent with a negative quantity.
                        await PlaceClip(_algoParams.BuySell == BuySell.Buy ? clip : -clip, market);
                    }
                }
                // Completion depends only on the feedback's VolumePlaced reaching the total.
                if (Math.Abs(_povFeedback.VolumePlaced) >= Math.Abs(_algoParams.TotalOrderQuantity))
                {
                    await Complete();
                }
                else
                {
                    var interval = GetNextTimerMillisecondInterval();
                    // Published so the feedback shows when the next clip is due.
                    _povFeedback.NextOrderPlacementTimeUTC = _clock.UTCNow.AddMilliseconds(interval);
                    // Rescheduled as a single shot; the next tick sets the gap again.
                    _timer?.Change(interval, Timeout.Infinite);
                }
                // Logged on every tick that gets this far, even when no clip was sent.
                await AddLogEntryAndNotify(_povFeedback, true, false);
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
                // Released on early return and on failure alike, so the would-fill sweep is never
                // shut out.
                _mainLogicSemaphore.Release();
            }
        }

        /// <summary>
        /// Once the remainder can be swept at the would-fill price or better, all of it is sent at
        /// that price, immediate-or-cancel, and the algo completes.
        /// </summary>
        protected override async Task AlgoSpecificWouldFillWork(decimal priceToSweepRemainder, decimal remainingVolume)
        {
            // Checked before taking the semaphore, so the common case of no sweep costs nothing.
            // Example for a buy with would-fill price 100: a sweep price of 99.5 passes and 100.5
            // returns; for a sell the test is reversed.
            if (_algoParams.WouldFillPrice is not decimal wouldFillPrice || _algoInfoBase.State != AlgorithmState.Running || remainingVolume == 0
                || (_algoParams.BuySell == BuySell.Buy ? priceToSweepRemainder > wouldFillPrice : priceToSweepRemainder < wouldFillPrice))
            {
                return;
            }
            await _mainLogicSemaphore.WaitAsync();
            try
            {
                // Rechecked under the semaphore because a tick may have completed the algo while
                // this call waited.
                if (_algoInfoBase.State != AlgorithmState.Running)
                {
                    return;
                }
                await AddInfoLogEntryAndNotify($"The remainder of {remainingVolume} can be swept at {priceToSweepRemainder}, within the would-fill price of {wouldFillPrice}.");
                // One IOC order for all of the remaining volume at the would-fill price, so
                // anything that does not fill at once is cancelled rather than left resting.
                var order = new SWPlaceLimitOrder { SymbolSW = _accountInstrumentAtCreation!.SymbolSW, Quantity = remainingVolume, Price = wouldFillPrice, TimeInForce = TimeInForce.IOC, OrderSide = _algoParams.OrderSide, MarginMode = _accountInstrumentAtCreation.MarginMode, ReduceOnly = _algoParams.ReduceOnly };
                await ProcessOrderPlacementFeedback(await PlaceOrder(order, wouldFillPrice));
                // The algo completes after this single attempt, whether or not it filled.
                await Complete();
            }
            finally
            {
                _mainLogicSemaphore.Release();
            }
        }

        /// <summary>
        /// Chooses the order form: a slippage-capped IOC limit when a market clip has a maximum
        /// slippage and both sides of the book; otherwise a plain market order or an IOC at the
        /// limit price; for limit clips, a good-till-cancel order at the near touch.
        /// </summary>
        private async Task PlaceClip(decimal quantity, bool market)
        {
            var bbo = _orderbookSnapshot?.GetBBO();
            SWPlaceOrder order;
            if (market && _algoParams.MaxSlippage is decimal maxSlippage && bbo?.Bid is decimal bid && bbo.Offer is decimal offer)
            {
                // The market clip may go no further than the maximum slippage from the far touch.
                var price = _algoParams.BuySell == BuySell.Buy ? _accountInstrumentAtCreation!.RoundPriceStepSizeDown(offer * (1 + maxSlippage)) : _accountInstrumentAtCreation!.RoundPriceStepSizeUp(bid * (1 - maxSlippage));
                // Example: a buy with offer 200 and slippage 0.01 gives 202, rounded down to the
                // price step, then capped at 201 if that is the limit.
                order = new SWPlaceLimitOrder { Price = LimitPriceBound(price), TimeInForce = TimeInForce.IOC };
            }
            else if (market)
            {
                // With no slippage set or a side of the book missing, a limit price still caps the
                // clip through an IOC order at that price.
                order = _algoParams.LimitPrice is decimal limit ? new SWPlaceLimitOrder { Price = limit, TimeInForce = TimeInForce.IOC } : new SWPlaceMarketOrder();
            }
            else
            {
                var touch = _algoParams.BuySell == BuySell.Buy ? bbo?.Bid : bbo?.Offer;
                // An empty near side falls back to the limit price; with neither, the throw ends
                // this tick through Timer_Tick's catch.
                var price = touch ?? _algoParams.LimitPrice ?? throw new Exception("There is no price in the book to rest a limit clip at.");
                order = new SWPlaceLimitOrder { Price = LimitPriceBound(price), TimeInForce = TimeInForce.GoodTillCancel };
            }
            order.SymbolSW = _accountInstrumentAtCreation!.SymbolSW;
            order.Quantity = quantity;
            order.OrderSide = _algoParams.OrderSide;
            order.MarginMode = _accountInstrumentAtCreation.MarginMode;
            order.ReduceOnly = _algoParams.ReduceOnly;
            // The reference price handed on is the order's limit price, or the last price for a
            // plain market order.
            await ProcessOrderPlacementFeedback(await PlaceOrder(order, (order as SWPlaceLimitOrder)?.Price ?? _povFeedback.LastPrice));
        }

        /// <summary>
        /// Keeps a price on the good side of the limit: a buy at 102 with limit 101 goes at 101, a
        /// sell at 99 with limit 100 goes at 100. Without a limit the price passes through
        /// unchanged.
        /// </summary>
        private decimal LimitPriceBound(decimal price) => _algoParams.LimitPrice is not decimal limit ? price
            : _algoParams.BuySell == BuySell.Buy ? Math.Min(price, limit) : Math.Max(price, limit);

        /// <summary>
        /// Called while the semaphore is held. The timer is stopped first so no further tick gets
        /// scheduled, and the cleared placement time shows no clip is due.
        /// </summary>
        private async Task Complete()
        {
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _povFeedback.NextOrderPlacementTimeUTC = null;
            _algoInfoBase.State = AlgorithmState.Completed;
            _algoInfoBase.EndedUTC = _clock.UTCNow;
            await AddLogEntryAndNotify(_algoInfoBase);
        }
    }
}
