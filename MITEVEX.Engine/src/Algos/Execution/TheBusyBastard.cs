/*
 * Runs an execution algo that, on each order-timer tick, places a batch of limit orders split
 * between the configured order side and its flipped counterpart, while a second timer trims the
 * live orders down to a configured maximum. Validate checks the parameters, and Create calls it
 * again, snaps the total quantity to the instrument step size, builds the timers unarmed and
 * registers the algo with the manager. AlgoSpecificStartupWork arms the cancellation timer, and
 * the order timer re-arms itself with delays from GetNextTimerMillisecondInterval until the
 * elapsed time passes TotalTimeSpanInSeconds. Both timers read the shared algo state, parameters,
 * order-book snapshot and feedback object, and GetInternalModel derives elapsed time and filled
 * volume from them.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Algos.Execution.Models;
using MITEVEX.Engine.Exchanges;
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
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Algos.Execution
{
    /// <summary>
    /// The parameter, feedback DTO and expectations types bind the session base to this algo;
    /// Create sets expectations to null, while a reload takes whatever was persisted.
    /// </summary>
    public class TheBusyBastard : SessionAlgoBase<TheBusyBastardParams, TheBusyBastardFeedbackDTO, TheBusyBastardExpectations>
    {
        #region Fields

        private UpperBoundaryVolumeModel _upperBoundaryVolumeModel;
        private TargetVolumeModel _targetVolumeModel;
        private LowerBoundaryVolumeModel _lowerBoundaryVolumeModel;

        private List<TheBusyBastardInternalModel> _tradeTimeModels = new List<TheBusyBastardInternalModel>();

        private bool _logVerboselyForDebugging = false;

        /// <summary>
        /// Source of the jittered 2000 to 4000 ms delays between order-timer ticks, read only by
        /// GetNextTimerMillisecondInterval.
        /// </summary>
        private Random _random = new Random();

        /// <summary>
        /// One-shot timer for trimming active orders: AlgoSpecificStartupWork creates it with a 5 s
        /// first delay, CancellationTimer_Tick re-arms it for 1 s after each pass until the algo is
        /// COMPLETED, and AlgoSpecificStopWork disables and disposes it.
        /// </summary>
        protected Timer? _orderCancellationTimer;

        #endregion


        #region Properties

        /// <summary>
        /// Typed view over the base feedback field, cast on each access; the first constructor and
        /// ConstructAlgoFromSerialisedFileContents store a TheBusyBastardFeedback there, and any
        /// other type would make this cast throw.
        /// </summary>
        protected TheBusyBastardFeedback _bbFeedback => (TheBusyBastardFeedback)_algoFeedbackBase;
        private decimal _totalOrderQuantityToPreventUndertrading { get; set; }

        #endregion


        #region Constructors

public TheBusyBastard(ILogger logger, IClock clock, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper)
            : base(logger, clock, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            // Feedback is created first, keyed by this algo's GUID, so _bbFeedback is usable from
            // Create onward.
            _algoFeedbackBase = new TheBusyBastardFeedback(clock, GetAlgoGuid());

            // With this false, the recon check in Timer_Tick never holds back order placement, so
            // every tick builds a batch even while orders are in recon.
            AlgoShouldStopWhenReconFails = false;

        if (BuildConfigStatics.IsDebug)
        {
            _logVerboselyForDebugging = true;
        }
        }

        /// <summary>
        /// Restores a persisted algo; unlike the other constructor it creates no new feedback
        /// object here.
        /// </summary>
        public TheBusyBastard(ILogger logger, IClock clock, string serialisedAlgo, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper)
            : base(logger, clock, serialisedAlgo, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            AlgoShouldStopWhenReconFails = false;

            if (BuildConfigStatics.IsDebug)
            {
                _logVerboselyForDebugging = true;
            }
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// Collects every problem rather than stopping at the first, except in two cases that make
        /// later checks impossible: a parameter object of the wrong type and an instrument that
        /// cannot be looked up each return a single error at once. Create runs this again and
        /// treats any non-Success entry as fatal.
        /// </summary>
        public static async Task<List<ValidationFeedback>> Validate(ExecutionAlgoParameters prms, ExecutionAlgoHelper executionAlgoHelper, OrderCreationSource orderCreationSource)
        {
            List<ValidationFeedback> feedback = new List<ValidationFeedback>();

            TheBusyBastardParams typedParams;

            try
            {
                // An explicit cast throws InvalidCastException for a different
                // ExecutionAlgoParameters subtype, and that exception becomes the feedback entry
                // here.
                typedParams = (TheBusyBastardParams)prms;
            }
            catch (Exception)
            {
                feedback.Add(new ValidationFeedback()
                {
                    PropertyName = nameof(prms),
                    Message = "Could not cast prms into the correct type. Are you passing the correct object?",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                });

                return feedback;
            }

            var accountInstrument = default(AccountInstrumentDTO);
            try
            {
                // Any lookup exception is reported with its own message, and no other check runs
                // without the instrument.
                accountInstrument = executionAlgoHelper.GetAccountInstrument(prms.ApiKeyDTO.UniqueId, prms.SymbolSW);
            }
            catch (Exception e)
            {
                feedback.Add(new ValidationFeedback()
                {
                    PropertyName = nameof(prms),
                    Message = e.Message,
                    ValidationFeedbackType = ValidationFeedbackType.Error
                });

                return feedback;
            }

            // The Algo flag is OR-ed into the caller's source, so the shared checks see the orders
            // as both algo-created and coming from the caller.
            feedback.AddRange(await DefaultAlgoValidation(ExecutionAlgoName.TheBusyBastard, prms, executionAlgoHelper, OrderCreationSource.Algo | orderCreationSource, accountInstrument!));

            if (!accountInstrument!.MarketOrdersSupported)
            {
                feedback.Add(new ValidationFeedback()
                {
                    PropertyName = "AccountInstrument",
                    Message = $"This instrument does not support market orders. Please try another instrument.",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                });
            }


            if (typedParams.TotalTimeSpanInSeconds <= 0)
            {
                feedback.Add(new ValidationFeedback()
                {
                    PropertyName = nameof(typedParams.TotalTimeSpanInSeconds),
                    Message = $"{nameof(typedParams.TotalTimeSpanInSeconds)} must be a positive number.",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                });
            }

            // The range is inclusive at both ends, so 0 and 1 pass; the message uses the name
            // FillVariability for DeviationPercent.
            if (typedParams.DeviationPercent < 0 || typedParams.DeviationPercent > 1)
            {
                feedback.Add(new ValidationFeedback()
                {
                    PropertyName = "FillVariability",
                    Message = "FillVariability must be between zero and one (inclusive).",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                });
            }


            // The effective minimum is the larger of the configured minimum value and the
            // instrument's minimum quantity, with a missing instrument minimum counting as zero;
            // Create and Timer_Tick derive it with the same rule.
            var minQuantity = Max(prms.MinValueInDefaultQuantityCurrency, accountInstrument.MinQuantity ?? 0m);

            // The absolute value lets negative totals pass the same test. Example: minimums of
            // 0.001 and 0.01 give 0.01, so any total under 0.3 in size fails; each order in
            // Timer_Tick is sized at twice this minimum.
            if (Math.Abs(prms.TotalOrderQuantity) < 30 * minQuantity)
            {
                feedback.Add(new ValidationFeedback()
                {
                    PropertyName = nameof(prms.TotalOrderQuantity),
                    Message = $"The Algo's minimum order size for this instrument is {(30m * minQuantity).ToString()}",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                });
            }


            return feedback;
        }

        /// <summary>
        /// Creation runs once. It records the algo info, re-validates, stores the typed parameters,
        /// snaps the quantity, builds the unarmed timers and hands the algo to the manager before
        /// marking it READY. An instrument lookup failure returns at once, while every later
        /// failure goes through the catch.
        /// </summary>
        public async override Task<AlgoCreationFeedback> Create(ExecutionAlgoParameters prms, OrderCreationSource creationSource)
        {

            try
            {
                try
                {
                    _accountInstrumentAtCreation = _executionAlgoHelper.GetAccountInstrument(prms.ApiKeyDTO.UniqueId, prms.SymbolSW);
                }
                catch (Exception ex) { return new AlgoCreationFeedback(ex); }

                SetupAlgoInfoOnCreation(prms, ExecutionAlgoName.TheBusyBastard, _clock.UTCNow, creationSource, _accountInstrumentAtCreation!.SymbolExchange);

                // SetupAlgoInfoOnCreation leaves the state CREATED only on a first call, so a
                // repeated Create sees another state and is refused with a warning.
                if (_algoInfoBase?.State != AlgorithmState.CREATED)
                {
                    var warning = $"Cannot create {_algoInfoBase!.AlgoName.ToString()} Algo more than once.";
                    await AddWarningLogEntryAndNotify(warning, false);
                    return new AlgoCreationFeedback(new Exception(warning));
                }

                // Validation is rerun so Create cannot skip it; only the first non-Success message
                // is carried in the thrown exception, which the catch turns into failed creation
                // feedback.
                var feedbacks = (await Validate(prms, _executionAlgoHelper, creationSource)).Where(f => f.ValidationFeedbackType != ValidationFeedbackType.Success).ToList();

                if (feedbacks.Count > 0)
                {
                    throw new Exception(feedbacks.FirstOrDefault()?.Message ?? "null");
                }

                // This cast cannot fail here, because Validate has already rejected any other
                // parameter type.
                _algoParams = (TheBusyBastardParams)prms;

                CreateAlgoEventLogger();

                // The quantity is snapped only when the instrument defines a step size: BUY rounds
                // down and any other side rounds up.
                if (_accountInstrumentAtCreation!.QuantityStepSize != null)
                {
                    if (_algoParams.BuySell == BuySell.BUY)
                    {
                        _algoParams.TotalOrderQuantity = InstrumentHelper.RoundQuantityStepSizeDown(_accountInstrumentAtCreation!, _algoParams.TotalOrderQuantity);
                    }
                    else
                    {
                        _algoParams.TotalOrderQuantity = InstrumentHelper.RoundQuantityStepSizeUp(_accountInstrumentAtCreation!, _algoParams.TotalOrderQuantity);
                    }
                }

                // The feedback's target total is taken from the snapped quantity, not the
                // requested one.
                _bbFeedback.TotalVolumeToPlace = _algoParams.TotalOrderQuantity;

                await SetUserCurrencyTotalOrderAmountAtCreation();

                var minQuantity = Max(prms.MinValueInDefaultQuantityCurrency, _accountInstrumentAtCreation!.MinQuantity ?? 0m);
                var multiplier = _algoParams.BuySell == BuySell.BUY ? 1 : -1;

                _totalOrderQuantityToPreventUndertrading = _algoParams.TotalOrderQuantity - (2 * minQuantity * multiplier);

                _upperBoundaryVolumeModel = new UpperBoundaryVolumeModel(_accountInstrumentAtCreation!, _algoParams.DeviationPercent, Math.Abs(_totalOrderQuantityToPreventUndertrading), _algoParams.TotalTimeSpanInSeconds);
                _targetVolumeModel = new TargetVolumeModel(_accountInstrumentAtCreation!, Math.Abs(_totalOrderQuantityToPreventUndertrading), _algoParams.TotalTimeSpanInSeconds);
                _lowerBoundaryVolumeModel = new LowerBoundaryVolumeModel(_accountInstrumentAtCreation!, _algoParams.DeviationPercent, Math.Abs(_totalOrderQuantityToPreventUndertrading), _algoParams.TotalTimeSpanInSeconds);

                _algoExpectations = null; // TheBusyBastard does not have expectations.

                // A System.Threading.Timer built with only a callback starts unarmed, so neither
                // timer fires until a Change call schedules it; Timer_Tick re-arms _timer itself
                // after each tick.
                _dataCaptureAndFeedbackTimer = new System.Threading.Timer(DataCaptureAndFeedback_Timer_Tick);
                _timer = new System.Threading.Timer(Timer_Tick);

                // The state moves to READY only after the manager accepts the algo, so a failing
                // AddAlgo leaves it CREATED and goes to the catch.
                await _executionAlgoManager.AddAlgo(this);
                _algoInfoBase.State = AlgorithmState.READY;
                await AddLogEntryAndNotify(_algoInfoBase);

                await AddLogEntryAndNotify(_bbFeedback);

                return new AlgoCreationFeedback(GetAlgoGuid().ToString());
            }
            catch (Exception ex)
            {
                // The failure path runs the generic handling, logs this algo's feedback and
                // releases the event logger before returning the exception as creation feedback.
                await HandleExceptionInMainCodePath(ex);
                await AlgoSpecificExceptionHandling(ex);
                DisposeAlgoEventLogger();
                return new AlgoCreationFeedback(ex);
            }
        }

        #endregion


        #region Overridden Methods

        /// <summary>
        /// Restores state from a serialised PersistedAlgo. A null result or missing AlgoInfo throws
        /// before the try, so only failures while copying fields get the warning log; both kinds of
        /// failure reach the caller.
        /// </summary>
        protected override void ConstructAlgoFromSerialisedFileContents(string serialisedAlgo)
        {
            var persistedTheBusyBastard = SWSerializer.Deserialize<PersistedAlgo<TheBusyBastardParams, TheBusyBastardFeedbackDTO, TheBusyBastardExpectations>>(serialisedAlgo);

            if (persistedTheBusyBastard == null || persistedTheBusyBastard.AlgoInfo == null)
            {
                throw new Exception("Failed to deserialize " + this.GetType().Name + " algo.");
            }

            try
            {
                _algoInfoBase = new InternalAlgoInfo(_clock, persistedTheBusyBastard.AlgoInfo.AlgoGuid, persistedTheBusyBastard.AlgoInfo);

                // An algo persisted while RUNNING comes back STOPPED, so a restored algo is not
                // reported as running before anything restarts it.
                if (_algoInfoBase.State == AlgorithmState.RUNNING)
                {
                    _algoInfoBase.State = AlgorithmState.STOPPED;
                }

                _algoParams = persistedTheBusyBastard.AlgoParams;
                _algoFeedbackBase = new TheBusyBastardFeedback(_clock, persistedTheBusyBastard.AlgoFeedback);
                _algoExpectations = persistedTheBusyBastard.AlgoExpectationsBase; // TheBusyBastard does not have expectations.
                _accountInstrumentAtCreation = persistedTheBusyBastard.AccountInstrumentAtCreation;
                _cachedLogs = persistedTheBusyBastard.RecentAlgoLogs;
                _feedbackSnapshots.AddRange(persistedTheBusyBastard.AlgoFeedbackSnapshots);
                // Taken from the persisted info, so the restored algo keeps the order ids it held
                // before.
                _uniqueOrderIds = persistedTheBusyBastard.AlgoInfo.UniqueOrderIds;

                _wasLoadedFromCache = true;
            }
            catch (Exception)
            {
                _logger.Warn("Failed to construct " + this.GetType().Name + " algo from serialised file contents.");
                throw;
            }
        }

        public override TheBusyBastardFeedbackDTO GetFeedback()
        {
            return _bbFeedback.GetDTO();
        }

        protected override async Task AlgoSpecificExceptionHandling(Exception ex)
        {
            await AddLogEntryAndNotify(_bbFeedback);
        }

        /// <summary>
        /// The first call returns 1000 ms. Later calls return a random 2000 to 4000 ms inclusive,
        /// because the upper bound of Random.Next is exclusive.
        /// </summary>
        protected override long GetNextTimerMillisecondInterval(bool firstRequest = false)
        {
            if (firstRequest)
            {
                return 1000; //Return quickly on the first request, so the algos executes straight away
            }
            else
            {
                return _random.Next(2000, 4001);
            }
        }

        /// <summary>
        /// Goes through GetInternalModel, which throws if the algo has no start time, so this only
        /// succeeds after the algo has started.
        /// </summary>
        protected override async Task AlgoSpecificFeedbackWork()
        {
            TheBusyBastardInternalModel model = GetInternalModel();

            _bbFeedback.FilledVolumeAbs = model.FilledVolumeAbs;
        }

        protected async override Task AlgoSpecificStartupWork()
        {
            // A period of -1 makes the timer one-shot; CancellationTimer_Tick re-arms it for each
            // later pass.
            _orderCancellationTimer = new System.Threading.Timer(CancellationTimer_Tick, null, 5000, -1); // Kick-off 5 seconds after algo stars

        }

        protected async override Task AlgoSpecificStopWork()
        {
            // Disabling before Dispose stops a pending due time from starting a new pass; a pass
            // already running can still finish.
            _orderCancellationTimer.Change(-1, -1);
            _orderCancellationTimer.Dispose();
        }

        /// <summary>
        /// One order cycle: it checks the state, builds and places a batch of NumOrders limit
        /// orders, processes the placement results and, once the elapsed time exceeds
        /// TotalTimeSpanInSeconds, completes the algo and cancels what is left. It ends by
        /// re-arming itself, and because it is async void every exception must be caught here.
        /// </summary>
        private async void Timer_Tick(object? state)
        {
            try
            {
                // Returning here skips the re-arm at the end, so a PAUSED or COMPLETED algo leaves
                // the timer idle until something else calls Change.
                if (_algoInfoBase.State == AlgorithmState.PAUSED || _algoInfoBase.State == AlgorithmState.COMPLETED)
                {
                    return;
                }

                // Any state other than RUNNING at this point is treated as a race and goes to the
                // exception handling below, which also leaves the timer unarmed.
                var expectedState = AlgorithmState.RUNNING;
                if (_algoInfoBase.State != expectedState)
                {
                    throw new Exception($"{_algoInfoBase.AlgoName.ToString()} Algo's timer fired but its state is not '{expectedState.ToString()}'. Race condition enountered.");
                }

                // Throws when the account or exchange is missing, ending the tick through the
                // catch.
                RaiseExceptionIfAccountOrSWExchangeIsNull(out SWExchangeBase? swExchange);


                if (_algoParams.ReduceOnly)
                {
                    await StopReduceOnlyAlgoIfNecessary();
                }

                // Built before placement, so the completion check below uses the time at the start
                // of this tick.
                TheBusyBastardInternalModel tradeTimeModel = GetInternalModel();
  
                if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
                {
                    await AddInfoLogEntryAndNotify($"There are algo orders in recon - this algo will not place new orders whilst we wait for recon.");
                }
                else
                {
                    // Recomputed on every tick with the same rule as Validate; each order is twice
                    // this size, so a minimum of 0.01 gives orders of 0.02.
                    var minQuantity = Max(_algoParams.MinValueInDefaultQuantityCurrency, _accountInstrumentAtCreation!.MinQuantity ?? 0m);

                    var effectiveOrders = new List<SWPlaceOrder>();

                    // Integer division splits the batch. With NumOrders 5, two orders (i = 0, 1)
                    // go on the configured side here and three (i = 2 to 4) go on the flipped side
                    // in the next loop.
                    for (int i = 0; i < _algoParams.NumOrders / 2; i++)
                    {
                        var order = new SWPlaceLimitOrder();
                        order.SourceGuid = GetAlgoGuid();
                        order.SymbolSW = _accountInstrumentAtCreation.SymbolSW;
                        order.Quantity = 2 * minQuantity;
                        order.OrderSide = _algoParams.OrderSide;
                        order.MarginMode = _accountInstrumentAtCreation.MarginMode;
                        var multiplier = GetOutTheMoneyMultipler(_algoParams.OrderSide);
                        // The price is the best bid times the side's multiplier, rounded up to the
                        // price step. Example: a bid of 100 with BuyAggressive gives 100 × 1.01 =
                        // 101.
                        order.Price = InstrumentHelper.RoundPriceStepSizeUp(_accountInstrumentAtCreation, (_orderbookSnapshot.GetBBO()?.Bid ?? 0m) * multiplier);
                        order.TimeInForce = TimeInForce.GoodTillCancelled; // Force for now.

                        effectiveOrders.Add(order);
                    }

                    for (int i = _algoParams.NumOrders / 2; i < _algoParams.NumOrders; i++)
                    {
                        var order = new SWPlaceLimitOrder();
                        order.SourceGuid = GetAlgoGuid();
                        order.SymbolSW = _accountInstrumentAtCreation.SymbolSW;
                        // The opposite half uses a negative quantity and prices off the best
                        // offer. Example: BuyAggressive flips to BuyPassive, so an offer of 100.5
                        // times 0.99 gives 99.495 before rounding up to the step.
                        order.Quantity = -2 * minQuantity;
                        order.OrderSide = FlipOrderSide(_algoParams.OrderSide);
                        order.MarginMode = _accountInstrumentAtCreation.MarginMode;
                        var multiplier = GetOutTheMoneyMultipler(order.OrderSide);
                        order.Price = InstrumentHelper.RoundPriceStepSizeUp(_accountInstrumentAtCreation, (_orderbookSnapshot.GetBBO()?.Offer ?? 0m) * multiplier);
                        order.TimeInForce = TimeInForce.GoodTillCancelled; // Force for now.

                        effectiveOrders.Add(order);
                    }

                    // All orders go out as one batch together with the feedback's last price, and
                    // the results are processed before the completion check.
                    var placeOrderFeedback = await PlaceBatchOrder(effectiveOrders, _bbFeedback.LastPrice);

                    await ProcessOrderPlacementFeedback(placeOrderFeedback);

                    // Compares whole seconds. With TotalTimeSpanInSeconds of 600, the first tick
                    // at 601 s or later still places its batch and then completes the algo.
                    if (tradeTimeModel.SecondsSinceStart > _algoParams.TotalTimeSpanInSeconds)
                    {
                        _timer?.Change(-1, -1); // Disable further firings of the timer ASAP.

                        // The state changes only after this 500 ms pause, so a cancellation pass
                        // during that window still sees the algo as not COMPLETED and re-arms.
                        await Task.Delay(500);

                        _algoInfoBase.State = AlgorithmState.COMPLETED;

                        _algoInfoBase.EndedUTC = _clock.UTCNow;
                        await AddLogEntryAndNotify(_algoInfoBase);

                        //Do one more cancel for any orders that didn't get filled.
                        await CancelAllOpenOrdersInternal();
                    }
                }
                // Also reached after completion, so one more tick is scheduled; that tick returns
                // at the PAUSED/COMPLETED check without re-arming, which ends the cycle.
                _timer?.Change(GetNextTimerMillisecondInterval(), -1);
            }
            catch (Exception ex)
            {
                // Failures inside the handlers are swallowed because an exception escaping an
                // async void method is raised on the thread pool and can end the process. The
                // timer is not re-armed on this path.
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
        /// Maps each listed side to a price factor. The aggressive variants (BidAggressor,
        /// BuyAggressive, BidAgressive, OfferAggressive) give 1.01, the passive ones give 0.99, and
        /// any other side gives 1.0, which leaves the price unchanged.
        /// </summary>
        private decimal GetOutTheMoneyMultipler(OrderSide orderSide)
        {
            switch (orderSide)
            {
                case OrderSide.BidAggressor:
                    return 1.01m;

                case OrderSide.BuyPassive:
                    return 0.99m;

                case OrderSide.BuyAggressive:
                    return 1.01m;

                case OrderSide.BidPassive:
                    return 0.99m;

                case OrderSide.BidAgressive:
                    return 1.01m;

                case OrderSide.OfferAggressive:
                    return 1.01m;

                case OrderSide.OfferPassive:
                    return 0.99m;

                default:
                    return 1.0m;
            }
        }

        /// <summary>
        /// Gives the side for the second half of each batch. Passive and aggressive variants swap
        /// in pairs (BuyPassive with BuyAggressive, BidPassive with OfferAggressive, BidAgressive
        /// with OfferPassive), so flipping twice returns each of them. BidAggressor maps to itself,
        /// and unlisted sides map to BidAggressor.
        /// </summary>
        private OrderSide FlipOrderSide(OrderSide orderSide)
        {
            switch (orderSide)
            {
                case OrderSide.BidAggressor:
                    return OrderSide.BidAggressor;

                case OrderSide.BuyPassive:
                    return OrderSide.BuyAggressive;

                case OrderSide.BuyAggressive:
                    return OrderSide.BuyPassive;

                case OrderSide.BidPassive:
                    return OrderSide.OfferAggressive;

                case OrderSide.BidAgressive:
                    return OrderSide.OfferPassive;

                case OrderSide.OfferAggressive:
                    return OrderSide.BidPassive;

                case OrderSide.OfferPassive:
                    return OrderSide.BidAgressive;

                default:
                    return OrderSide.BidAggressor;
            }
        }

#pragma warning disable CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
        /// <summary>
        /// Each pass trims active orders to MaxNumActiveOrders and re-arms for 1 s unless the state
        /// is COMPLETED, so it keeps running in any other state until AlgoSpecificStopWork disables
        /// it. After an exception it is not re-armed.
        /// </summary>
        private async void CancellationTimer_Tick(object? state)
        {
            try
            {
                await CancelOrdersNearestToBidPrice(_algoParams.MaxNumActiveOrders);

                if (_algoInfoBase.State != AlgorithmState.COMPLETED)
                {
                    _orderCancellationTimer.Change(1000, -1);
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
#pragma warning restore CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).

        /// <summary>
        /// Sorts active orders by distance from the best bid, farthest first, keeps the first
        /// numberOfOrdersToLeaveActive and cancels the rest, so the orders closest to the bid go
        /// first. Example: with a bid of 100, orders at 101, 99.5 and 100.2 and a limit of 1, the
        /// distances are 1, 0.5 and 0.2, so 101 stays and the other two are cancelled. If there are
        /// no more orders than the limit, an empty list is sent.
        /// </summary>
        private async Task CancelOrdersNearestToBidPrice(int numberOfOrdersToLeaveActive)
        {
            var bidPrice = _orderbookSnapshot.GetBBO()?.Bid ?? 0m;

            var activeOrdersByBidPrice = GetActiveOrders().OrderByDescending(x => Math.Abs(bidPrice - x.Price.Value)).ToList();

            var ordersToCancel = new List<SWCancelOrder>();

            foreach (var order in activeOrdersByBidPrice.Skip(numberOfOrdersToLeaveActive))
            {
                var cancelOrder = new SWCancelOrder()
                {
                    ApiKeyUniqueId = order.ApiKeyUniqueId,
                    OrderId = order.Id
                };
                cancelOrder.AddOrderCreationSource(order.OrderCreationSource);
                ordersToCancel.Add(cancelOrder);
            }

            var tradingFeedbacks = await _algosServicePackage.Funnel.CancelOrders(ordersToCancel);

            // Each cancel result is logged and notified one at a time, in the order the funnel
            // returned them.
            foreach (var tradingFeedback in tradingFeedbacks)
            {
                await AddLogEntryAndNotify(tradingFeedback);
            }
        }

        private decimal GetCorrectSide(decimal size)
        {
            if (_algoParams.TotalOrderQuantity < 0m)
            {
                size = -1m * size;
                return InstrumentHelper.RoundQuantityStepSizeUp(_accountInstrumentAtCreation!, size);
            }

            return InstrumentHelper.RoundQuantityStepSizeDown(_accountInstrumentAtCreation!, size);
        }

        /// <summary>
        /// Used for the minimum-quantity rule; when the inputs are equal it returns the second.
        /// </summary>
        private static decimal Max(decimal d1, decimal d2)
        {
            if (d1 > d2) return d1;

            return d2;
        }

        private static decimal Min(decimal d1, decimal d2)
        {
            if (d1 < d2) return d1;

            return d2;
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Takes a snapshot of elapsed whole seconds and filled volume at the clock's current time.
        /// It throws when the algo has no start time or the clock reads earlier than the start.
        /// Convert.ToInt32 rounds the double to the nearest integer with ties to even, so 2.5 s
        /// gives 2 and 3.5 s gives 4.
        /// </summary>
        private TheBusyBastardInternalModel GetInternalModel()
        {
            TheBusyBastardInternalModel result = new TheBusyBastardInternalModel();
            result.DateTimeUTC = _clock.UTCNow;

            if (!_algoInfoBase.StartedUTC.HasValue)
            {
                throw new Exception($"Timer running but no starttime set on Algo!");
            }

            result.SecondsSinceStart = Convert.ToInt32((result.DateTimeUTC - _algoInfoBase.StartedUTC.Value).TotalSeconds);

            if (result.SecondsSinceStart < 0)
            {
                throw new Exception("Seconds since starting the algo cannot be negative!");
            }
                
            // The signed fill is kept next to its absolute value; Timer_Tick reads only
            // SecondsSinceStart, and AlgoSpecificFeedbackWork reads only FilledVolumeAbs.
            result.FilledVolume = _bbFeedback!.FilledVolume;
            result.FilledVolumeAbs = Math.Abs(result.FilledVolume);

            return result;
        }

        #endregion

        /// <summary>
        /// Disposal is refused while the state is RUNNING: a warning is posted on a background task
        /// that is not awaited, its failures are swallowed, and the base disposal is skipped. In
        /// any other state the base Dispose runs.
        /// </summary>
        public override void Dispose()
        {
            var requiredState = AlgorithmState.RUNNING;
            if (_algoInfoBase.State == requiredState)
            {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                Task.Run(async () =>
                {
                    try
                    {
                        await AddWarningLogEntryAndNotify($"Cannot Dispose of {_algoInfoBase!.AlgoName.ToString()} Algo when it is in a '{requiredState.ToString()}' state. Please stop it or wait for completion, then try again.", false);
                    }
                    catch (Exception) { }
                });
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            }
            else
            {
                base.Dispose();
            }
        }

    }
}
