/*
 * Works an order into the market over a fixed time span, keeping the filled volume between a lower
 * and an upper volume curve that surround a target curve. Create validates and rounds the
 * parameters, holds back twice the minimum order size, builds the three volume models and the
 * expectation points, registers the algo and marks it Ready. Each Timer_Tick takes a snapshot of
 * elapsed time, the three lines and the filled volume, picks a scenario from where the fill sits,
 * places, amends or cancels orders, and then reschedules itself or completes. A one-slot semaphore
 * keeps ticks and would-fill work from overlapping. Prices start from the best bid or offer and
 * pass through ApplyPriceCap; sizes are signed and step-rounded by GetCorrectSide.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using MITEVEX.Engine.Algos.Execution;
using MITEVEX.Engine.Algos.Execution.Models;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Core.Utilities;

namespace MITEVEX.Engine.Algos.Execution
{
    public class SmartTWAP : SessionAlgoBase<SmartTWAPParams, SmartTWAPFeedbackDTO, SmartTWAPExpectations>
    {
        /// <summary>
        /// The three curves are assigned together in Create from
        /// SetupVolumeModelsAndAlgoExpectations. GetInternalModel reads them on every tick to get
        /// the lines for the current second.
        /// </summary>
        private VolumeModel _upperBoundaryVolumeModel;
        private VolumeModel _targetVolumeModel;
        private VolumeModel _lowerBoundaryVolumeModel;
        /// <summary>
        /// One generator is shared by the timer jitter in GetNextTimerMillisecondInterval and by
        /// the random target points in GetRandomOrderSizeBetween.
        /// </summary>
        private Random _random = new Random();
        /// <summary>
        /// Both constructors set this in debug builds. It turns on the debug log entries in the
        /// scenarios and order helpers, and the recording of post-trade models.
        /// </summary>
        protected bool _logVerboselyForDebugging;
        /// <summary>
        /// Grows only when verbose logging is on, by one post-trade model per tick that reaches the
        /// end of scenario handling.
        /// </summary>
        private List<SmartTWAPInternalModel> _tradeTimeModels = new List<SmartTWAPInternalModel>();
        /// <summary>
        /// Timer_Tick adds one snapshot per tick and trims the queue to the 40 newest.
        /// CalculateVolatility returns its default until all 40 are present, so at 2–4 seconds per
        /// tick the window spans roughly 80–160 seconds.
        /// </summary>
        private ConcurrentQueue<OrderBookSnapshot> _orderbookSnapshotQueue = new ConcurrentQueue<OrderBookSnapshot>();
        /// <summary>
        /// The signed total minus twice the minimum size, with the same sign as the total. For a
        /// buy of 10 with a minimum of 0.1 this is 9.8; for a sell of -10 it is -10 - (2 × 0.1 ×
        /// -1) = -9.8. Its absolute value caps the target and upper lines. Scenario F trades the
        /// held-back part at the end.
        /// </summary>
        private decimal _totalOrderQuantityToPreventUndertrading { get; set; }
        /// <summary>
        /// Initial count 1 and WaitAsync(0) make this a try-lock. A tick or a would-fill call that
        /// finds it held returns at once instead of queueing behind the running one.
        /// </summary>
        private SemaphoreSlim _mainLogicSemaphore = new SemaphoreSlim(initialCount: 1);
        /// <summary>
        /// This cast holds because the new-algo constructor and the deserialising path both store a
        /// Models.SmartTWAPFeedback in _algoFeedbackBase.
        /// </summary>
        protected Models.SmartTWAPFeedback _smartTwapFeedback => (Models.SmartTWAPFeedback)_algoFeedbackBase;

        /// <summary>
        /// Path for a new algo. The feedback object is bound to this algo's guid. Recon failures
        /// are set to stop the algo, which the order helpers check before placing or amending.
        /// </summary>
        public SmartTWAP(MITEVEX.Models.Interfaces.ILogger logger, IClock clock, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager,
            ExecutionAlgoHelper executionAlgoHelper)
            : base(logger, clock, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            _algoFeedbackBase = new Models.SmartTWAPFeedback(clock, GetAlgoGuid());
            AlgoShouldStopWhenReconFails = true;

            if (BuildConfigStatics.IsDebug)
            {
                _logVerboselyForDebugging = true;
            }
        }

        /// <summary>
        /// Path for an algo rebuilt from saved text. Feedback is restored in
        /// ConstructAlgoFromSerialisedFileContents, not here, so only the recon flag and debug
        /// logging are set.
        /// </summary>
        public SmartTWAP(MITEVEX.Models.Interfaces.ILogger logger, IClock clock, string serialisedAlgo, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager,
            ExecutionAlgoHelper executionAlgoHelper)
            : base(logger, clock, serialisedAlgo, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            AlgoShouldStopWhenReconFails = true;

            if (BuildConfigStatics.IsDebug)
            {
                _logVerboselyForDebugging = true;
            }
        }
        
        /// <summary>
        /// Collects errors and warnings instead of throwing; Create treats only errors as blocking.
        /// It returns early when the cast or the instrument lookup fails, because every later check
        /// needs the typed parameters and the instrument.
        /// </summary>
        public static async Task<List<ValidationFeedback>> Validate(ExecutionAlgoParameters prms, ExecutionAlgoHelper executionAlgoHelper, MITEVEX.WebService.Models.OrderCreationSource orderCreationSource)
        {
            List<ValidationFeedback> feedback = new List<ValidationFeedback>();

            SmartTWAPParams typedParams;

            try
            {
                // An explicit cast throws InvalidCastException when prms is some other parameter
                // type. That exception is turned into a single error entry.
                typedParams = (SmartTWAPParams)prms;
            }
            catch (Exception ex)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(prms), Message = $"Could not cast {nameof(prms)} into the correct type. Are you passing the correct object?", ValidationFeedbackType = ValidationFeedbackType.Error });
                return feedback;
            }

            AccountInstrumentDTO accountInstrument;

            try
            {
                accountInstrument = executionAlgoHelper.GetAccountInstrument(prms.ApiKeyDTO.UniqueId, prms.SymbolSW);
            }
            catch (Exception ex)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(prms), Message = $"{ex.Message}", ValidationFeedbackType = ValidationFeedbackType.Error });
                return feedback;
            }

            // The caller's source is OR-ed with Api, so the shared default checks always run as if
            // the Api source were included, plus whatever source was passed.
            feedback.AddRange(await DefaultAlgoValidation(ExecutionAlgoName.SmartTWAP, prms, executionAlgoHelper, MITEVEX.WebService.Models.OrderCreationSource.Api | orderCreationSource, accountInstrument));

            if (!accountInstrument.MarketOrdersSupported)
            {
                feedback.Add(new ValidationFeedback { PropertyName = "AccountInstrument", Message = $"This instrument does not support market orders. Please try another instrument.", ValidationFeedbackType = ValidationFeedbackType.Error });
            }

            // 300 seconds is the five-minute minimum named in the message.
            if (typedParams.TotalTimeSpanInSeconds < 300)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.TotalTimeSpanInSeconds), Message = "Total TimeSpan must be five minutes or more.", ValidationFeedbackType = ValidationFeedbackType.Error });
            }

            // DeviationPercent is a fraction from 0 to 1. It is reported under the name
            // FillVariability, and SetupVolumeModelsAndAlgoExpectations uses it both as a band
            // width and as a fraction of the time span.
            if (typedParams.DeviationPercent < 0.0m || typedParams.DeviationPercent > 1.0m)
            {
                feedback.Add(new ValidationFeedback { PropertyName = "FillVariability", Message = "FillVariability must be between zero and one (inclusive).", ValidationFeedbackType = ValidationFeedbackType.Error });
            }

            if (typedParams.LimitPrice != null)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.LimitPrice), Message = "Adding a limit price could cause this algorithm not to fill in its entirety.", ValidationFeedbackType = ValidationFeedbackType.Warning });

                if (typedParams.LimitPrice.Value <= 0.0m)
                {
                    feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.LimitPrice), Message = "You added a limit price that is less than or equal to zero. Did you intend to do that?", ValidationFeedbackType = ValidationFeedbackType.Warning });
                }
            }

            // The effective minimum is the larger of the algo's minimum value and the instrument's
            // minimum quantity, where a missing instrument minimum counts as 0. With a multiplier
            // of 5 and a minimum of 0.1, an order must be at least 0.5 in absolute size. Sells are
            // negative, hence Math.Abs.
            var minSizeInDefaultCurrency = Max(prms.MinValueInDefaultQuantityCurrency, accountInstrument.MinQuantity.GetValueOrDefault());

            var multiplier = executionAlgoHelper.GetMinQuantityOrValueMultiplier(ExecutionAlgoName.SmartTWAP);

            if (Math.Abs(prms.TotalOrderQuantity) < multiplier * minSizeInDefaultCurrency)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(prms.TotalOrderQuantity), Message = $"The Algo's minimum order size for this instrument is {multiplier * minSizeInDefaultCurrency}", ValidationFeedbackType = ValidationFeedbackType.Error });
            }

            if (typedParams.MaxSlippage != null)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.MaxSlippage), Message = "Adding max slippage could cause this algorithm not to fill in its entirety.", ValidationFeedbackType = ValidationFeedbackType.Warning });

                if (typedParams.MaxSlippage.Value <= 0.0m)
                {
                    feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.MaxSlippage), Message = $"MaxSlippage cannot be zero or negative.", ValidationFeedbackType = ValidationFeedbackType.Error });
                }

                if (typedParams.MaxSlippage.Value >= 1.0m)
                {
                    feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.MaxSlippage), Message = $"MaxSlippage must be less than 100%.", ValidationFeedbackType = ValidationFeedbackType.Error });
                }

                // For a buy, 1 + MaxSlippage is compared with the instrument's upward bid
                // multiplier. A slippage of 0.1 gives 1.1, which fails against a multiplier of
                // 1.05.
                if (typedParams.BuySell == BuySell.Buy && accountInstrument.BidPriceLimitMultiplierUp.HasValue && (1 + typedParams.MaxSlippage.Value) > accountInstrument.BidPriceLimitMultiplierUp.Value)
                {
                    feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.MaxSlippage), Message = $"MaxSlippage exceeds the limit on bids in this instrument. Please reduce the max slippage percentage you are willing to move the book by.", ValidationFeedbackType = ValidationFeedbackType.Error });
                }

                // For a sell, 1 - MaxSlippage is compared with the downward ask multiplier. A
                // slippage of 0.1 gives 0.9, which fails against 0.95.
                if (typedParams.BuySell == BuySell.Sell && accountInstrument.AskPriceLimitMultiplierDown.HasValue && (1 - typedParams.MaxSlippage.Value) < accountInstrument.AskPriceLimitMultiplierDown.Value)
                {
                    feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.MaxSlippage), Message = $"MaxSlippage exceeds the limit on offers in this instrument. Please reduce the max slippage percentage you are willing to move the book by.", ValidationFeedbackType = ValidationFeedbackType.Error });
                }

                if (typedParams.WouldFillPrice != null && typedParams.WouldFillPrice.Value > 0.0m)
                {
                    feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.MaxSlippage), Message = $"MaxSlippage will be disregarded in the event that WouldFillPrice can be achieved.", ValidationFeedbackType = ValidationFeedbackType.Warning });
                }

                // Only the slippage path needs IOC support. PlaceImmediateOrder also falls back to
                // a resting capped limit order when IOC is missing, but that fallback is not used
                // when slippage is set here.
                if (!accountInstrument.SupportedTimeInForce.Contains(TimeInForce.ImmediateOrCancel))
                {
                    feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.MaxSlippage), Message = $"To have Max slippage enabled the selected instrument has to support Limit IOC order types which this does not.", ValidationFeedbackType = ValidationFeedbackType.Error });
                }
            }

            // This check is separate from the slippage block, so a non-positive WouldFillPrice is
            // an error whether or not MaxSlippage is set.
            if (typedParams.WouldFillPrice != null && typedParams.WouldFillPrice <= 0.0m)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.WouldFillPrice), Message = $"{nameof(typedParams.WouldFillPrice)} must be greater than zero.", ValidationFeedbackType = ValidationFeedbackType.Error });
            }

            return feedback;
        }

        /// <summary>
        /// Order of steps: look up the instrument, record the algo info, refuse a second creation,
        /// validate, store and round the parameters, derive the reduced total, build the models,
        /// create the timers, register with the manager, then mark the algo Ready. Any exception
        /// after the lookup goes to the outer catch and comes back as failed creation feedback.
        /// </summary>
        public override async Task<AlgoCreationFeedback> Create(ExecutionAlgoParameters prms, MITEVEX.WebService.Models.OrderCreationSource creationSource)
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

                SetupAlgoInfoOnCreation(prms, ExecutionAlgoName.SmartTWAP, _clock.UTCNow, creationSource, _accountInstrumentAtCreation.SymbolExchange);

                // SetupAlgoInfoOnCreation runs first, so the state must still be Created
                // afterwards. Any other state means this instance was already created and would
                // otherwise get new timers and models.
                if (_algoInfoBase.State != AlgorithmState.Created)
                {
                    var warning = $"Cannot create {_algoInfoBase.AlgoName.ToString()} Algo more than once.";
                    await AddWarningLogEntryAndNotify(warning, false);
                    return new AlgoCreationFeedback(new Exception(warning));
                }

                // Warnings are filtered out. The first remaining error message becomes the
                // exception that the outer catch turns into creation feedback.
                var errors = (await Validate(prms, _executionAlgoHelper, creationSource)).Where(f => f.ValidationFeedbackType != ValidationFeedbackType.Warning).ToList();

                if (errors.Count > 0)
                {
                    throw new Exception(errors.FirstOrDefault()?.Message ?? "null");
                }

                _algoParams = (SmartTWAPParams)prms;

                CreateAlgoEventLogger();

                // Buys use the down step rounding and sells, whose quantity is negative, the up
                // step rounding. This is the same pairing GetCorrectSide uses for order sizes, and
                // the rounded value is what every later size and line is based on.
                if (_accountInstrumentAtCreation.QuantityStepSize != null)
                {
                    if (_algoParams.BuySell == BuySell.Buy)
                    {
                        _algoParams.TotalOrderQuantity = InstrumentHelper.RoundQuantityStepSizeDown(_accountInstrumentAtCreation, _algoParams.TotalOrderQuantity);
                    }
                    else
                    {
                        _algoParams.TotalOrderQuantity = InstrumentHelper.RoundQuantityStepSizeUp(_accountInstrumentAtCreation, _algoParams.TotalOrderQuantity);
                    }
                }

                _smartTwapFeedback.TotalVolumeToPlace = _algoParams.TotalOrderQuantity;

                await SetUserCurrencyTotalOrderAmountAtCreation();

                var minQuantityInDefaultCurrency = Max(_algoParams.MinValueInDefaultQuantityCurrency, _accountInstrumentAtCreation.MinQuantity.GetValueOrDefault());

                var oneUnitOfSize = _algoParams.BuySell == BuySell.Buy ? 1.0m : -1.0m;

                // oneUnitOfSize gives the subtraction the order's sign, so the magnitude shrinks
                // for both sides. The worked numbers are on the field declaration.
                _totalOrderQuantityToPreventUndertrading = _algoParams.TotalOrderQuantity - (2.0m * minQuantityInDefaultCurrency * oneUnitOfSize);

                // AddDebugLogEntryAndNotify is passed as the callback, so line clamping during
                // setup is logged only when verbose logging is on.
                var volumeModelsAndExpectations = await SetupVolumeModelsAndAlgoExpectations(_algoParams, _totalOrderQuantityToPreventUndertrading, _logVerboselyForDebugging, _accountInstrumentAtCreation, AddDebugLogEntryAndNotify);
                _algoExpectations = volumeModelsAndExpectations.Expectations;
                _upperBoundaryVolumeModel = volumeModelsAndExpectations.UpperBoundaryVolumeModel;
                _targetVolumeModel = volumeModelsAndExpectations.TargetVolumeModel;
                _lowerBoundaryVolumeModel = volumeModelsAndExpectations.LowerBoundaryVolumeModel;


                // Timer(callback) creates a timer with infinite due time and period, so neither
                // timer fires until something calls Change. Timer_Tick reschedules itself one shot
                // at a time.
                _dataCaptureAndFeedbackTimer = new Timer(DataCaptureAndFeedback_Timer_Tick);
                _timer = new Timer(Timer_Tick);
                await _executionAlgoManager.AddAlgo(this);
                // Ready is set only after the manager has the algo, so a registration failure
                // leaves the state unchanged and falls into the catch.
                _algoInfoBase.State = AlgorithmState.Ready;
                await AddLogEntryAndNotify(_algoInfoBase);
                await AddLogEntryAndNotify(_smartTwapFeedback);
                return new AlgoCreationFeedback(GetAlgoGuid().ToString());
            }
            catch (Exception ex)
            {
                // Creation errors go through the shared handler and then republish the feedback.
                // The caller gets feedback carrying the exception instead of a thrown error.
                await HandleExceptionInMainCodePath(ex);
                await AlgoSpecificExceptionHandling(ex);
                return new AlgoCreationFeedback(ex);
            }
        }

        /// <summary>
        /// Static, so it depends only on its arguments. It builds the three curves from the
        /// absolute reduced quantity and fills the expectation series, keyed by seconds from start,
        /// with clamped line values at fixed points in time.
        /// </summary>
        public static async Task<SmartTWAPVolumeModelsAndExpectations> SetupVolumeModelsAndAlgoExpectations(SmartTWAPParams prms, decimal totalOrderQuantityToPreventUndertrading, bool logVerboselyForDebugging, IAccountInstrument accountInstrument, Func<string, Task> logCallback = null)
        {
            SmartTWAPVolumeModelsAndExpectations models = new SmartTWAPVolumeModelsAndExpectations();

            models.TargetVolumeModel = new TargetVolumeModel(accountInstrument, Math.Abs(totalOrderQuantityToPreventUndertrading), prms.TotalTimeSpanInSeconds);

            // With zero deviation all three models are plain target models, so upper, target and
            // lower coincide. Only start, completion and end points are recorded.
            if (prms.DeviationPercent == 0.0m)
            {
                models.UpperBoundaryVolumeModel = new TargetVolumeModel(accountInstrument, Math.Abs(totalOrderQuantityToPreventUndertrading), prms.TotalTimeSpanInSeconds);
                models.LowerBoundaryVolumeModel = new TargetVolumeModel(accountInstrument, Math.Abs(totalOrderQuantityToPreventUndertrading), prms.TotalTimeSpanInSeconds);

                //start
                {
                    var secondsFromStart = 0;
                    var adjustedDeviationLines = await GetAdjustedDeviationLines(totalOrderQuantityToPreventUndertrading, secondsFromStart, logVerboselyForDebugging, models.UpperBoundaryVolumeModel, models.TargetVolumeModel, models.LowerBoundaryVolumeModel, logCallback);
                    models.Expectations.Upper.Add(secondsFromStart, adjustedDeviationLines.Upper);
                    models.Expectations.Target.Add(secondsFromStart, adjustedDeviationLines.Target);
                    models.Expectations.Lower.Add(secondsFromStart, -adjustedDeviationLines.Upper);
                }

                //completion
                {
                    var secondsFromStart = prms.TotalTimeSpanInSeconds;
                    var adjustedDeviationLines = await GetAdjustedDeviationLines(totalOrderQuantityToPreventUndertrading, secondsFromStart, logVerboselyForDebugging, models.UpperBoundaryVolumeModel, models.TargetVolumeModel, models.LowerBoundaryVolumeModel, logCallback);
                    models.Expectations.Upper.Add(secondsFromStart, adjustedDeviationLines.Upper);
                    models.Expectations.Target.Add(secondsFromStart, adjustedDeviationLines.Target);
                    models.Expectations.Lower.Add(secondsFromStart, adjustedDeviationLines.Lower);
                }

                //end
                {
                    // The final point lies one feedback timer interval past the span and uses the
                    // full absolute total, not the reduced one. The expectation series therefore
                    // closes at 100% after Scenario F has had its chance to trade the held-back
                    // amount.
                    var secondsFromStart = prms.TotalTimeSpanInSeconds + GetDataCaptureAndFeedbackTimerIntervalSeconds();
                    models.Expectations.Upper.Add(secondsFromStart, Math.Abs(prms.TotalOrderQuantity));
                    models.Expectations.Target.Add(secondsFromStart, Math.Abs(prms.TotalOrderQuantity));
                    models.Expectations.Lower.Add(secondsFromStart, Math.Abs(prms.TotalOrderQuantity));
                }
            }
            else
            {
                // A non-zero deviation gets dedicated boundary models built with that fraction.
                // The target model stays the same as in the zero case.
                models.UpperBoundaryVolumeModel = new UpperBoundaryVolumeModel(accountInstrument, prms.DeviationPercent, Math.Abs(totalOrderQuantityToPreventUndertrading), prms.TotalTimeSpanInSeconds);
                models.LowerBoundaryVolumeModel = new LowerBoundaryVolumeModel(accountInstrument, prms.DeviationPercent, Math.Abs(totalOrderQuantityToPreventUndertrading), prms.TotalTimeSpanInSeconds);

                //start
                {
                    var secondsFromStart = 0;
                    var adjustedDeviationLines = await GetAdjustedDeviationLines(totalOrderQuantityToPreventUndertrading, secondsFromStart, logVerboselyForDebugging, models.UpperBoundaryVolumeModel, models.TargetVolumeModel, models.LowerBoundaryVolumeModel, logCallback);
                    models.Expectations.Upper.Add(secondsFromStart, adjustedDeviationLines.Upper);
                    models.Expectations.Target.Add(secondsFromStart, adjustedDeviationLines.Target);
                    models.Expectations.Lower.Add(secondsFromStart, adjustedDeviationLines.Lower);
                }

                //before target is reached
                {
                    // The deviation fraction is also used as a time fraction: 0.2 over 600 seconds
                    // puts this point at 120 s and the next one at (1 - 0.2) × 600 = 480 s.
                    // Convert.ToInt32 on a decimal rounds to the nearest integer, with halves
                    // going to even.
                    var secondsFromStart = Convert.ToInt32(prms.DeviationPercent * prms.TotalTimeSpanInSeconds);
                    var adjustedDeviationLines = await GetAdjustedDeviationLines(totalOrderQuantityToPreventUndertrading, secondsFromStart, logVerboselyForDebugging, models.UpperBoundaryVolumeModel, models.TargetVolumeModel, models.LowerBoundaryVolumeModel, logCallback);
                    models.Expectations.Upper.Add(secondsFromStart, adjustedDeviationLines.Upper);
                    models.Expectations.Target.Add(secondsFromStart, adjustedDeviationLines.Target);
                    models.Expectations.Lower.Add(secondsFromStart, adjustedDeviationLines.Lower);
                }

                //after target is reached
                {
                    var secondsFromStart = Convert.ToInt32((1.0m - prms.DeviationPercent) * prms.TotalTimeSpanInSeconds);
                    var adjustedDeviationLines = await GetAdjustedDeviationLines(totalOrderQuantityToPreventUndertrading, secondsFromStart, logVerboselyForDebugging, models.UpperBoundaryVolumeModel, models.TargetVolumeModel, models.LowerBoundaryVolumeModel, logCallback);
                    models.Expectations.Upper.Add(secondsFromStart, adjustedDeviationLines.Upper);
                    models.Expectations.Target.Add(secondsFromStart, adjustedDeviationLines.Target);
                    models.Expectations.Lower.Add(secondsFromStart, adjustedDeviationLines.Lower);
                }

                //completion
                {
                    var secondsFromStart = prms.TotalTimeSpanInSeconds;
                    var adjustedDeviationLines = await GetAdjustedDeviationLines(totalOrderQuantityToPreventUndertrading, secondsFromStart, logVerboselyForDebugging, models.UpperBoundaryVolumeModel, models.TargetVolumeModel, models.LowerBoundaryVolumeModel, logCallback);
                    models.Expectations.Upper.Add(secondsFromStart, adjustedDeviationLines.Upper);
                    models.Expectations.Target.Add(secondsFromStart, adjustedDeviationLines.Target);
                    models.Expectations.Lower.Add(secondsFromStart, adjustedDeviationLines.Lower);
                }

                //end
                {
                    var secondsFromStart = prms.TotalTimeSpanInSeconds + GetDataCaptureAndFeedbackTimerIntervalSeconds();
                    models.Expectations.Upper.Add(secondsFromStart, Math.Abs(prms.TotalOrderQuantity));
                    models.Expectations.Target.Add(secondsFromStart, Math.Abs(prms.TotalOrderQuantity));
                    models.Expectations.Lower.Add(secondsFromStart, Math.Abs(prms.TotalOrderQuantity));
                }
            }

            return models;
        }

        /// <summary>
        /// Rebuilds every piece of state from the persisted form. An algo saved while Running comes
        /// back in Error, so it is not treated as running after loading. The cached logs, snapshots
        /// and order ids are restored alongside.
        /// </summary>
        protected override void ConstructAlgoFromSerialisedFileContents(string serialisedAlgo)
        {
            var persistedAlgo = SWSerializer.Deserialize<PersistedAlgo<SmartTWAPParams, SmartTWAPFeedbackDTO, SmartTWAPExpectations>>(serialisedAlgo);

            // A null result or missing AlgoInfo throws before any field is set, so no partially
            // built state is left behind.
            if (persistedAlgo == null || persistedAlgo.AlgoInfo == null)
            {
                throw new Exception($"Failed to deserialize {this.GetType().Name} algo.");
            }

            try
            {
                _algoInfoBase = new InternalAlgoInfo(_clock, persistedAlgo.AlgoInfo.AlgoGuid, persistedAlgo.AlgoInfo);

                if (_algoInfoBase.State == AlgorithmState.Running)
                {
                    _algoInfoBase.State = AlgorithmState.Error;
                }

                _algoParams = persistedAlgo.AlgoParams;
                _algoFeedbackBase = new Models.SmartTWAPFeedback(_clock, persistedAlgo.AlgoFeedback);
                _algoExpectations = persistedAlgo.AlgoExpectationsBase;
                _accountInstrumentAtCreation = persistedAlgo.AccountInstrumentAtCreation;
                _cachedLogs = persistedAlgo.RecentAlgoLogs;
                _feedbackSnapshots.AddRange(persistedAlgo.AlgoFeedbackSnapshots);
                _uniqueOrderIds = persistedAlgo.AlgoInfo.UniqueOrderIds;
                _wasLoadedFromCache = true;
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to construct {this.GetType().Name} algo from serialised file contents.");

                throw;
            }
        }

        public override SmartTWAPFeedbackDTO GetFeedback()
        {
            return _smartTwapFeedback.GetDTO();
        }

        /// <summary>
        /// On any handled exception the current feedback is published again, so the latest fill
        /// state is visible with the error.
        /// </summary>
        protected override async Task AlgoSpecificExceptionHandling(Exception ex)
        {
            await AddLogEntryAndNotify(_smartTwapFeedback);
        }

        /// <summary>
        /// Runs when the price to sweep the remaining quantity is reported. It skips immediately if
        /// a tick holds the semaphore. When the sweep price is at least as good as WouldFillPrice,
        /// it cancels everything, waits an exchange-specific time, recomputes what is left from the
        /// feedback and, if the book can absorb all of it, sends one IOC at WouldFillPrice.
        /// </summary>
        protected override async Task AlgoSpecificWouldFillWork(decimal priceToSweepRemainder, decimal remainingVolume)
        {
            if (!await _mainLogicSemaphore.WaitAsync(0))
            {
                return;
            }

            try
            {
                // Returning inside the try still runs the finally block, so the semaphore is
                // released on every early exit.
                if (_algoParams.WouldFillPrice == null)
                {
                    return;
                }

                // A buy proceeds when the sweep price is at or below WouldFillPrice: with a
                // would-fill price of 100, a sweep price of 99.5 qualifies. A sell needs the sweep
                // price at or above it.
                if ((_algoParams.BuySell == BuySell.Buy && priceToSweepRemainder <= _algoParams.WouldFillPrice)
                    || (_algoParams.BuySell == BuySell.Sell && priceToSweepRemainder >= _algoParams.WouldFillPrice))
                {
                    await AddInfoLogEntryAndNotify($"{_algoInfoBase.AlgoName} price to sweep remainder of {remainingVolume} is {priceToSweepRemainder} - better than would fill price. Cancelling all open orders.");
                    await CancelAllOpenOrdersInternal();

                    await Task.Delay(await _algosServicePackage.OnlineMonitor.GetExchangeSpecificWaitTimeMilliseconds(_algoInfoBase.ExchangeName));

                    // If any order is still active after the wait, the cancels have not all
                    // landed. Sending the IOC now could over-trade, so this call ends and a later
                    // one can retry.
                    if (GetOrders().Any(o => o.IsActive))
                    {
                        return;
                    }

                    // The remainder is recomputed instead of using the argument, because fills may
                    // have arrived during the cancel and the wait. A total of 10 with 7.5 filled
                    // leaves 2.5, which becomes -2.5 for a sell.
                    remainingVolume = Math.Abs(_smartTwapFeedback.TotalVolumeToPlace) - Math.Abs(_smartTwapFeedback.FilledVolume);

                    if (_algoParams.BuySell == BuySell.Sell)
                    {
                        remainingVolume *= -1.0m;
                    }

                    if (IsInTerminalState() || (_algoParams.BuySell == BuySell.Buy && remainingVolume <= 0.0m) || (_algoParams.BuySell == BuySell.Sell && remainingVolume >= 0.0m))
                    {
                        return;
                    }

                    var estimatedMarketFill = _orderbookSnapshot.EstimateMarketFill(remainingVolume);

                    // Only an estimate that fills the whole signed remainder, with a known average
                    // price, leads to an order. A partial estimate places nothing, and the
                    // cancelled orders are replaced on the next tick.
                    if (estimatedMarketFill.FilledSize == remainingVolume && estimatedMarketFill.AveragePrice != null)
                    {
                        await AddInfoLogEntryAndNotify($"{_algoInfoBase.AlgoName} price to sweep remainder of {remainingVolume} is {priceToSweepRemainder} - better than would fill price. Placing Limit IOC order for remaining quantity.");

                        // The IOC is priced at WouldFillPrice, not at the sweep price. Any part
                        // that cannot fill at that price or better is cancelled by the exchange
                        // instead of resting.
                        var ioc = new SWPlaceLimitOrder
                        {
                            SourceGuid = GetAlgoGuid(),
                            SymbolSW = _accountInstrumentAtCreation.SymbolSW,
                            Quantity = remainingVolume,
                            OrderSide = _algoParams.OrderSide,
                            MarginMode = _accountInstrumentAtCreation.MarginMode,
                            Price = _algoParams.WouldFillPrice.Value,
                            TimeInForce = TimeInForce.ImmediateOrCancel,
                        };

                        if (_algoParams.ReduceOnly)
                        {
                            ioc.ReduceOnly = true;
                        }

                        var iocPlacementFeedbacks = await PlaceOrder(ioc, ioc.Price);
                        await ProcessOrderPlacementFeedback(iocPlacementFeedbacks);
                    }
                }
            }
            catch (Exception ex)
            {
                await HandleExceptionInMainCodePath(ex);
                await AlgoSpecificExceptionHandling(ex);
            }
            finally
            {
                _mainLogicSemaphore?.Release();
            }
        }

        /// <summary>
        /// The first tick comes after 1 second. Later ticks come after 2000–4000 ms, because
        /// Random.Next excludes its upper bound and 4000 + 1 makes 4000 reachable.
        /// </summary>
        protected override long GetNextTimerMillisecondInterval(bool firstRequest = false)
        {
            if (firstRequest)
            {
                return 1000;
            }
            else
            {
                return _random.Next(2000, 4000 + 1);
            }
        }

        /// <summary>
        /// Copies the current lines and absolute fill into the feedback object. It uses the same
        /// GetInternalModel calculation as the ticks, so the published and traded lines agree for a
        /// given second.
        /// </summary>
        protected override async Task AlgoSpecificFeedbackWork()
        {
            var im = await GetInternalModel();

            _smartTwapFeedback.UpperDeviationLine = im.UpperDeviationLine;
            _smartTwapFeedback.TargetVolumeLine = im.TargetVolumeLine;
            _smartTwapFeedback.LowerDeviationLine = im.LowerDeviationLine;
            _smartTwapFeedback.FilledVolumeAbs = im.FilledVolumeAbs;
        }

        /// <summary>
        /// Being async void, it must never let an exception escape, so everything runs inside
        /// try/catch. The timer is one-shot; the tick itself decides the next due time or stops, so
        /// any return before the reschedule block leaves the timer idle.
        /// </summary>
        async void Timer_Tick(object state)
        {
            if (!await _mainLogicSemaphore.WaitAsync(0))
            {
                return;
            }

            try
            {
                // CancelRequested and Completed end the tick quietly and without rescheduling,
                // which ends the tick chain.
                if (_algoInfoBase.State == AlgorithmState.CancelRequested || _algoInfoBase.State == AlgorithmState.Completed)
                {
                    return;
                }

                var expectedState = AlgorithmState.Running;

                // Any state other than Running goes to the catch below. That path also does not
                // reschedule, so the algo stops ticking.
                if (_algoInfoBase.State != expectedState)
                {
                    throw new Exception($"{_algoInfoBase.AlgoName.ToString()} Algo's timer fired but its state is not '{expectedState.ToString()}'. Race condition enountered.");
                }

                RaiseExceptionIfAccountOrSWExchangeIsNull(out var _);

                if (_algoParams.ReduceOnly)
                {
                    await StopReduceOnlyAlgoIfNecessary();
                }

                var im = await GetInternalModel();

                // The current snapshot is queued even when it is null. CalculateVolatility skips
                // null entries, but they still count toward the 40 it requires.
                _orderbookSnapshotQueue.Enqueue(_orderbookSnapshot);

                while (_orderbookSnapshotQueue.Count > 40)
                {
                    _orderbookSnapshotQueue.TryDequeue(out var _);
                }

                bool stopped = false;

                if (im.SecondsSinceStart > _algoParams.TotalTimeSpanInSeconds)
                {
                    stopped = await HandleScenarioF(im);
                }
                else if (im.FilledVolumeAbs < im.LowerDeviationLine)
                {
                    stopped = await HandleScenarioA(im);
                }
                else if (im.LowerDeviationLine <= im.FilledVolumeAbs && im.FilledVolumeAbs <= im.TargetVolumeLine)
                {
                    stopped = await HandleScenarioB(im);
                }
                else if (im.TargetVolumeLine <= im.FilledVolumeAbs && im.FilledVolumeAbs <= im.UpperDeviationLine)
                {
                    stopped = await HandleScenarioC(im);
                }
                else if (im.FilledVolumeAbs >= im.UpperDeviationLine)
                {
                    stopped = await HandleScenarioD(im);
                }
                else
                {
                    throw new Exception("Algo filled volume in inconsistent state - please send feedback to Contoso and include your algo logs.");
                }

                if (_logVerboselyForDebugging)
                {
                    // A second model is taken after trading. Orders placed this tick may already
                    // have changed the fill, so this model can differ from im.
                    var afterTradeInternalModel = await GetInternalModel();
                    _tradeTimeModels.Add(afterTradeInternalModel);

                    await AddDebugLogEntryAndNotify("AfterTradeInternalModel");
                    await AddDebugLogEntryAndNotify(afterTradeInternalModel.ToString());
                }

                // Completion happens when the absolute fill reaches the full, unreduced total, or
                // on the same tick Scenario F ran for an expired span. The timer is stopped first,
                // the state is set after a 500 ms pause, and the remaining open orders are
                // cancelled last.
                if (Math.Abs(_smartTwapFeedback.FilledVolume) >= Math.Abs(_algoParams.TotalOrderQuantity) || im.SecondsSinceStart > _algoParams.TotalTimeSpanInSeconds)
                {
                    _timer?.Change(dueTime: Timeout.Infinite, period: Timeout.Infinite);


                    await Task.Delay(millisecondsDelay: 500); //short delay to allow for recon etc.

                    _algoInfoBase.State = AlgorithmState.Completed;
                    _algoInfoBase.EndedUTC = _clock.UTCNow;

                    await AddLogEntryAndNotify(_algoInfoBase);

                    await CancelAllOpenOrdersInternal();
                }
                else
                {
                    // stopped is true only when a scenario saw the fill change under it. A retry
                    // in 20 ms lets the next tick work from fresh numbers instead of waiting 2–4
                    // s.
                    if (stopped)
                    {
                        _timer?.Change(dueTime: 20, period: Timeout.Infinite);
                    }
                    else
                    {
                        _timer?.Change(dueTime: GetNextTimerMillisecondInterval(), period: Timeout.Infinite);
                    }
                }
            }
            catch (Exception ex)
            {
                // The shared handler runs first. Failures in the algo-specific handler are
                // swallowed so nothing leaves the async void method. No reschedule happens on this
                // path.
                await HandleExceptionInMainCodePath(ex);

                try
                {
                    await AlgoSpecificExceptionHandling(ex);
                }
                catch (Exception iex)
                {

                }
            }
            finally
            {
                _mainLogicSemaphore?.Release();
            }
        }

        /// <summary>
        /// Used when the fill is below the lower line. It keeps at most one resting order, the
        /// best-priced one. It sends an immediate order up to a random point between lower and
        /// target, and rests a passive order at the best price for a second random point between
        /// target and upper.
        /// </summary>
        private async Task<bool> HandleScenarioA(SmartTWAPInternalModel im)
        {
            SWOrderDTO limitOrder = null;

            var activeOrders = await GetActiveOrdersAndCancelTheRest(1);

            if (activeOrders.Count == 1)
            {
                limitOrder = activeOrders[0];
            }
            else if (activeOrders.Count > 1)
            {
                throw new Exception("More active orders than required.");
            }

            // Cancelling extra orders is awaited above, and fills that land meanwhile make the
            // snapshot stale. Returning true makes Timer_Tick retry in 20 ms instead of sizing
            // from old numbers.
            if (im.FilledVolume != _smartTwapFeedback.FilledVolume) //if DataUpdates have not kept pace with trading activity, do not continue.
            {
                return true;
            }

            var marketOrderSize = GetRandomOrderSizeBetween(im.LowerDeviationLine, im.TargetVolumeLine) - im.FilledVolumeAbs;

            var ownOrderVolumeIfAggressorNotFilled = im.TargetVolumeLine - (im.FilledVolumeAbs + marketOrderSize);

            var limitOrderSize = ownOrderVolumeIfAggressorNotFilled + GetRandomOrderSizeBetween(im.TargetVolumeLine, im.UpperDeviationLine) - im.TargetVolumeLine;

            if (_logVerboselyForDebugging)
            {
                await AddDebugLogEntryAndNotify(im.ToString());
                await AddDebugLogEntryAndNotify($"Scenario A. marketOrderSize: {marketOrderSize} limitOrderSize: {limitOrderSize}");
            }

            // Sizes are computed before this check, but pricing needs the snapshot, since
            // GetOrder1Price calls GetBBO on it. Returning false keeps the normal 2–4 s interval.
            if (_orderbookSnapshot == null)
            {
                await AddInfoLogEntryAndNotify("Orderbook is not populated yet, algo will wait for orderbook to update before placing / amending orders.");
                return false;
            }

            if (limitOrder == null)
            {
                await PlaceLimitOrder(price: GetOrder1Price(), size: GetCorrectSide(limitOrderSize));
            }
            else
            {
                // The resting order is amended only when it has fallen behind the new best price
                // by more than the volatility band, which limits amend traffic in a jittery book.
                var volatility = CalculateVolatility();
                var order1Price = GetOrder1Price();
                if (ShouldAmendOrder(restingOrderPrice: limitOrder.Price, stdDevPerc: volatility, newPrice: order1Price))
                {
                    await AmendOrder(order: limitOrder, price: order1Price, size: GetCorrectSide(limitOrderSize));
                }
            }

            // The immediate order is sent after the resting order has been placed or adjusted. Its
            // size still comes from the pre-trade snapshot.
            await PlaceImmediateOrder(GetCorrectSide(marketOrderSize));

            return false;
        }

        /// <summary>
        /// Used when the fill is between the lower and target lines. It keeps up to two resting
        /// orders: the best-priced one is repriced at the best bid or offer, the other 5 bps
        /// further out. No immediate order is sent.
        /// </summary>
        private async Task<bool> HandleScenarioB(SmartTWAPInternalModel im)
        {
            SWOrderDTO order1 = null;
            SWOrderDTO order2 = null;

            var activeOrders = await GetActiveOrdersAndCancelTheRest(2);

            if (activeOrders.Count == 1)
            {
                order1 = activeOrders[0];
            }
            else if (activeOrders.Count == 2)
            {
                order1 = activeOrders[0];
                order2 = activeOrders[1];
            }
            else if (activeOrders.Count > 2)
            {
                throw new Exception("More active orders than required.");
            }

            if (im.FilledVolume != _smartTwapFeedback.FilledVolume) //if DataUpdates have not kept pace with trading activity, do not continue.
            {
                return true;
            }

            // With fill 3.5, target 4 and upper 5: a random point of 3.8 gives order1 a size of
            // 0.3, the leftover is 4 - 3.8 = 0.2, and a point of 4.6 gives order2 a size of 0.2 +
            // 4.6 - 4 = 0.8. If both fill, the total reaches 4.6.
            var order1Size = GetRandomOrderSizeBetween(im.FilledVolumeAbs, im.TargetVolumeLine) - im.FilledVolumeAbs;

            var ownOrderVolumeIfAggressorNotFilled = im.TargetVolumeLine - (im.FilledVolumeAbs + order1Size);

            var order2Size = ownOrderVolumeIfAggressorNotFilled + GetRandomOrderSizeBetween(im.TargetVolumeLine, im.UpperDeviationLine) - im.TargetVolumeLine;

            if (_logVerboselyForDebugging)
            {
                await AddDebugLogEntryAndNotify(im.ToString());
                await AddDebugLogEntryAndNotify($"Scenario B. order1Size: {order1Size} order2Size: {order2Size}");
            }

            if (_orderbookSnapshot == null)
            {
                await AddInfoLogEntryAndNotify("Orderbook is not populated yet, algo will wait for orderbook to update before placing / amending orders.");
                return false;
            }

            // Zero means volatility has not been computed yet. It is calculated at most once when
            // both orders exist. If the calculation itself returns zero, it simply runs again for
            // order2.
            decimal volatility = 0.0m;

            var order1Price = GetOrder1Price();

            if (order1 == null)
            {
                await PlaceLimitOrder(price: order1Price, size: GetCorrectSide(order1Size));
            }
            else
            {
                volatility = CalculateVolatility();
                if (ShouldAmendOrder(restingOrderPrice: order1.Price, stdDevPerc: volatility, newPrice: order1Price))
                {
                    await AmendOrder(order: order1, price: order1Price, size: GetCorrectSide(order1Size));
                }
            }

            var order2Price = GetOrder2Price();

            if (order2 == null)
            {
                await PlaceLimitOrder(price: order2Price, size: GetCorrectSide(order2Size));
            }
            else
            {
                if (volatility == 0.0m)
                {
                    volatility = CalculateVolatility();
                }

                if (ShouldAmendOrder(restingOrderPrice: order2.Price, stdDevPerc: volatility, newPrice: order2Price))
                {
                    await AmendOrder(order: order2, price: order2Price, size: GetCorrectSide(order2Size));
                }
            }

            return false;
        }

        /// <summary>
        /// Used when the fill is between the target and upper lines. Only one passive order is
        /// kept, 5 bps away from the best price, sized to reach a random point up to the upper
        /// line. With fill 4.5, upper 5 and a point of 4.8, that is 0.3.
        /// </summary>
        private async Task<bool> HandleScenarioC(SmartTWAPInternalModel im)
        {
            SWOrderDTO limitOrder = null;

            var activeOrders = await GetActiveOrdersAndCancelTheRest(1);

            if (activeOrders.Count == 1)
            {
                limitOrder = activeOrders[0];
            }
            else if (activeOrders.Count > 1)
            {
                throw new Exception("More active orders than required.");
            }

            if (im.FilledVolume != _smartTwapFeedback.FilledVolume) //if DataUpdates have not kept pace with trading activity, do not continue.
            {
                return true;
            }

            var limitOrderSize = GetRandomOrderSizeBetween(im.FilledVolumeAbs, im.UpperDeviationLine) - im.FilledVolumeAbs;

            if (_orderbookSnapshot == null)
            {
                await AddInfoLogEntryAndNotify("Orderbook is not populated yet, algo will wait for orderbook to update before placing / amending orders.");
                return false;
            }

            if (_logVerboselyForDebugging)
            {
                await AddDebugLogEntryAndNotify(im.ToString());
                await AddDebugLogEntryAndNotify($"Scenario C. limitOrderSize: {limitOrderSize}");
            }

            if (limitOrder == null)
            {
                await PlaceLimitOrder(price: GetOrder2Price(), size: GetCorrectSide(limitOrderSize));
            }
            else
            {
                var volatility = CalculateVolatility();

                var order2Price = GetOrder2Price();

                if (ShouldAmendOrder(restingOrderPrice: limitOrder.Price, stdDevPerc: volatility, newPrice: order2Price))
                {
                    await AmendOrder(order: limitOrder, price: order2Price, size: GetCorrectSide(limitOrderSize));
                }
            }

            return false;
        }

        /// <summary>
        /// At or above the upper line, every active order is cancelled and nothing new is placed.
        /// The fill waits for the lines to catch up.
        /// </summary>
        private async Task<bool> HandleScenarioD(SmartTWAPInternalModel im)
        {
            if (_logVerboselyForDebugging)
            {
                await AddDebugLogEntryAndNotify($"Scenario D");
            }

            await GetActiveOrdersAndCancelTheRest(0); // no point returning an order / amending price since we are already very ahead of the overall expectation.

            return false;
        }

        /// <summary>
        /// Runs once the span has passed. It cancels all orders, rebuilds the model to pick up any
        /// fills, then sends an immediate order for the gap to the full, unreduced total. This is
        /// what trades the held-back twice-minimum amount: a total of 10 with 9.6 filled sends 0.4.
        /// </summary>
        private async Task<bool> HandleScenarioF(SmartTWAPInternalModel im)
        {
            if (_logVerboselyForDebugging)
            {
                await AddDebugLogEntryAndNotify($"Scenario F");
            }

            await GetActiveOrdersAndCancelTheRest(0); // cancel old orders

            im = await GetInternalModel();

            if (im.FilledVolumeAbs < Math.Abs(_algoParams.TotalOrderQuantity))
            {
                decimal sizeToExecuteNow = Math.Abs(_algoParams.TotalOrderQuantity) - im.FilledVolumeAbs;
                await PlaceImmediateOrder(GetCorrectSide(sizeToExecuteNow));

                // The 300 ms pause gives fills from this order time to reach the feedback before
                // Timer_Tick checks completion.
                await Task.Delay(300); //Check DataCapture for updates - there can be more placed when those hit the algo state.
            }

            return false;
        }

        /// <summary>
        /// Undersized or zero orders are dropped, with a log line only in verbose mode. A null
        /// instrument MinQuantity makes the lifted comparison false, so that check is skipped.
        /// Pending recon blocks placement. Otherwise a good-till-cancel limit order goes out at the
        /// capped price.
        /// </summary>
        private async Task PlaceLimitOrder(decimal price, decimal size)
        {
            if (size == 0.0m)
            {
                if (_logVerboselyForDebugging)
                {
                    await AddDebugLogEntryAndNotify("Model wants to place a limit order of size 0 - not placing this order.");
                }
                return;
            }

            if (System.Math.Abs(size) < _accountInstrumentAtCreation.MinQuantity)
            {
                if (_logVerboselyForDebugging)
                {
                    await AddDebugLogEntryAndNotify("Model wants to place a limit order smaller than the minimum order size - not placing this order.");
                }

                return;
            }

            if (System.Math.Abs(size) < _algoParams.MinValueInDefaultQuantityCurrency)
            {
                if (_logVerboselyForDebugging)
                {
                    await AddDebugLogEntryAndNotify("Model wants to place a limit order smaller than the minimum order value - not placing this order.");
                }

                return;
            }

            if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
            {
                await AddInfoLogEntryAndNotify($"There are algo orders in recon - this algo will not place new orders whilst we wait for recon.");
                return;
            }

            var placeOrder = new SWPlaceLimitOrder();
            placeOrder.SourceGuid = GetAlgoGuid();
            placeOrder.SymbolSW = _accountInstrumentAtCreation.SymbolSW;
            placeOrder.Quantity = size;
            placeOrder.OrderSide = _algoParams.OrderSide;
            placeOrder.MarginMode = _accountInstrumentAtCreation.MarginMode;
            placeOrder.Price = ApplyPriceCap(price);
            placeOrder.TimeInForce = TimeInForce.GoodTillCancel;

            if (_algoParams.ReduceOnly)
            {
                placeOrder.ReduceOnly = true;
            }

            var placementFeedbacks = await PlaceOrder(placeOrder, placeOrder.Price);

            await ProcessOrderPlacementFeedback(placementFeedbacks);
        }

        /// <summary>
        /// Unlike placement, every rejected case here cancels the existing order instead of leaving
        /// it, so a stale order never stays at its old size. A valid amend is skipped when nothing
        /// would change, and is clamped to the instrument maximum before it is sent straight to the
        /// exchange.
        /// </summary>
        private async Task AmendOrder(SWOrderDTO order, decimal price, decimal size)
        {
            if (size == 0.0m)
            {
                if (_logVerboselyForDebugging)
                {
                    await AddDebugLogEntryAndNotify("Model wants to amend an order to have zero size - cancelling this order.");
                }

                {
                    var cancelOrder = new SWCancelOrder { ApiKeyUniqueId = order.ApiKeyUniqueId, OrderId = order.Id };
                    cancelOrder.AddOrderCreationSource(order.OrderCreationSource);
                    var result = await _swExchange.CancelOrder(cancelOrder);
                    await AddLogEntryAndNotify(result);
                }

                return;
            }

            if (System.Math.Abs(size) < _accountInstrumentAtCreation.MinQuantity)
            {
                if (_logVerboselyForDebugging)
                {
                    await AddDebugLogEntryAndNotify("Model wants to amend an order's size to be smaller than the minimum order size - cancelling this order.");
                }

                {
                    var cancelOrder = new SWCancelOrder { ApiKeyUniqueId = order.ApiKeyUniqueId, OrderId = order.Id };
                    cancelOrder.AddOrderCreationSource(order.OrderCreationSource);
                    var result = await _swExchange.CancelOrder(cancelOrder);
                    await AddLogEntryAndNotify(result);
                }

                return;
            }

            if (System.Math.Abs(size) < _algoParams.MinValueInDefaultQuantityCurrency)
            {
                if (_logVerboselyForDebugging)
                {
                    await AddDebugLogEntryAndNotify("Model wants to amend an order's size to be smaller than the minimum order value - cancelling this order.");
                }

                {
                    var cancelOrder = new SWCancelOrder { ApiKeyUniqueId = order.ApiKeyUniqueId, OrderId = order.Id };
                    cancelOrder.AddOrderCreationSource(order.OrderCreationSource);
                    var result = await _swExchange.CancelOrder(cancelOrder);
                    await AddLogEntryAndNotify(result);
                }

                return;
            }

            if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
            {
                await AddInfoLogEntryAndNotify($"There are algo orders in recon - this algo will not amend orders whilst we wait for recon. Cancelling this order.");

                {
                    var cancelOrder = new SWCancelOrder { ApiKeyUniqueId = order.ApiKeyUniqueId, OrderId = order.Id };
                    cancelOrder.AddOrderCreationSource(order.OrderCreationSource);
                    var result = await _swExchange.CancelOrder(cancelOrder);
                    await AddLogEntryAndNotify(result);
                }

                return;
            }

            // Both price and remaining size must match to skip. An order of 1.0 with 0.4 filled
            // has 0.6 left, so asking for 0.6 at the same price sends nothing. An unknown filled
            // quantity always amends.
            if (order.Price == price && order.FilledQuantity != null)
            {
                var remainingSize = order.QuantityExchange - order.FilledQuantity.Value;

                if (remainingSize != 0.0m && remainingSize == size)
                {
                    if (_logVerboselyForDebugging)
                    {
                        await AddDebugLogEntryAndNotify("Model wants to amend an order and the price and size is exactly the same. Leaving order as is.");
                    }

                    return;
                }
            }

            // The maximum depends on the price and may be null, in which case no clamp applies.
            // When clamped, the size becomes the signed, step-rounded maximum.
            var maxQuantity = await MITEVEX.Utilities.InstrumentHelper.GetMaximumQuantityWithSafetyMarginInDefaultQuantityCurrency(_algosServicePackage.TheCurrencyConverter, _accountInstrumentAtCreation, OrderType.Limit, TimeInForce.GoodTillCancel, price);
            if (maxQuantity != null && System.Math.Abs(size) > maxQuantity.Value)
            {
                size = GetCorrectSide(maxQuantity.Value);
                await AddInfoLogEntryAndNotify($"Model wants to amend an order to a quantity that exceeds max limit order quantity for this instrument. Order quantity will be amended to max limit order quantity.");
            }

            var amendOrder = new SWAmendOrder();
            amendOrder.OrderId = order.Id;
            amendOrder.Price = ApplyPriceCap(price);
            amendOrder.Quantity = size;
            amendOrder.SourceGuid = GetAlgoGuid();
            amendOrder.AddOrderCreationSource(order.OrderCreationSource);

            var placementFeedbacks = await _swExchange.AmendOrder(amendOrder);

            await ProcessOrderPlacementFeedback(placementFeedbacks);
        }

        /// <summary>
        /// Same drop rules as PlaceLimitOrder. With slippage or a limit price set, the order must
        /// carry a price: an IOC limit where the instrument supports it, otherwise a resting capped
        /// limit. With neither, a market order goes out, with the last traded price passed along as
        /// the reference.
        /// </summary>
        private async Task PlaceImmediateOrder(decimal size)
        {
            if (size == 0.0m)
            {
                if (_logVerboselyForDebugging)
                {
                    await AddDebugLogEntryAndNotify("Model wants to place a market order of size 0 - not placing this order.");
                }

                return;
            }

            if (System.Math.Abs(size) < _accountInstrumentAtCreation.MinQuantity)
            {
                if (_logVerboselyForDebugging)
                {
                    await AddDebugLogEntryAndNotify("Model wants to place a market order smaller than the minimum order size - not placing this order.");
                }

                return;
            }

            if (System.Math.Abs(size) < _algoParams.MinValueInDefaultQuantityCurrency)
            {
                if (_logVerboselyForDebugging)
                {
                    await AddDebugLogEntryAndNotify("Model wants to place a market order smaller than the minimum order value - not placing this order.");
                }

                return;
            }

            if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
            {
                await AddInfoLogEntryAndNotify($"There are algo orders in recon - this algo will not place new orders whilst we wait for recon.");
                return;
            }

            if (_algoParams.MaxSlippage != null || _algoParams.LimitPrice != null)
            {
                if (_accountInstrumentAtCreation.SupportedTimeInForce.Contains(TimeInForce.ImmediateOrCancel))
                {
                    await PlaceIOCLimitOrder(size);
                }
                else
                {
                    await PlaceCappedLimitOrder(size);
                }
            }
            else
            {
                await PlaceMarketOrder(size, _smartTwapFeedback.LastPrice);
            }
        }

        private async Task PlaceIOCLimitOrder(decimal size)
        {
            // The immediate price crosses the book, so after capping it equals LimitPrice whenever
            // the limit binds. Such an order is skipped when one already rests at that price, to
            // avoid stacking duplicates.
            var cappedPrice = GetCappedPriceForImmediateOrders();

            if (cappedPrice == _algoParams.LimitPrice && GetActiveOrders().Any(o => o.Price == _algoParams.LimitPrice))
            {
                if (_logVerboselyForDebugging)
                {
                    await AddDebugLogEntryAndNotify("Model wants to place an IOC limit order at the limit price but there is already an active order at this price - not placing this order.");
                }
                return;
            }

            var placeOrder = new SWPlaceLimitOrder();
            placeOrder.SourceGuid = GetAlgoGuid();
            placeOrder.SymbolSW = _accountInstrumentAtCreation.SymbolSW;
            placeOrder.Quantity = size;
            placeOrder.OrderSide = _algoParams.OrderSide;
            placeOrder.MarginMode = _accountInstrumentAtCreation.MarginMode;
            placeOrder.Price = cappedPrice;
            placeOrder.TimeInForce = TimeInForce.ImmediateOrCancel;

            if (_algoParams.ReduceOnly)
            {
                placeOrder.ReduceOnly = true;
            }
            
            var placementFeedbacks = await PlaceOrder(placeOrder, placeOrder.Price);
            await ProcessOrderPlacementFeedback(placementFeedbacks);
        }

        /// <summary>
        /// Same pricing and duplicate check as the IOC path, but good-till-cancel. Any unfilled
        /// part stays in the book, and later ticks see it among the active orders they keep or
        /// cancel.
        /// </summary>
        private async Task PlaceCappedLimitOrder(decimal size)
        {
            var cappedPrice = GetCappedPriceForImmediateOrders();

            if (cappedPrice == _algoParams.LimitPrice && GetActiveOrders().Any(o => o.Price == _algoParams.LimitPrice))
            {
                if (_logVerboselyForDebugging)
                {
                    await AddDebugLogEntryAndNotify("Model wants to place a capped limit order at the limit price but there is already an active order at this price - not placing this order.");
                }
                return;
            }

            var placeOrder = new SWPlaceLimitOrder();
            placeOrder.SourceGuid = GetAlgoGuid();
            placeOrder.SymbolSW = _accountInstrumentAtCreation.SymbolSW;
            placeOrder.Quantity = size;
            placeOrder.OrderSide = _algoParams.OrderSide;
            placeOrder.MarginMode = _accountInstrumentAtCreation.MarginMode;
            placeOrder.Price = cappedPrice;
            placeOrder.TimeInForce = TimeInForce.GoodTillCancel;

            if (_algoParams.ReduceOnly)
            {
                placeOrder.ReduceOnly = true;
            }

            var placementFeedbacks = await PlaceOrder(placeOrder, placeOrder.Price);
            await ProcessOrderPlacementFeedback(placementFeedbacks);
        }

        /// <summary>
        /// Market orders carry no price. The price argument reaches PlaceOrder only, and may be
        /// null when no last price is known.
        /// </summary>
        private async Task PlaceMarketOrder(decimal size, decimal? price)
        {
            var placeOrder = new SWPlaceMarketOrder();
            placeOrder.SourceGuid = GetAlgoGuid();
            placeOrder.SymbolSW = _accountInstrumentAtCreation.SymbolSW;
            placeOrder.Quantity = size;
            placeOrder.OrderSide = _algoParams.OrderSide;
            placeOrder.MarginMode = _accountInstrumentAtCreation.MarginMode;

            if (_algoParams.ReduceOnly)
            {
                placeOrder.ReduceOnly = true;
            }

            var placementFeedbacks = await PlaceOrder(placeOrder, price);
            await ProcessOrderPlacementFeedback(placementFeedbacks);
        }

        /// <summary>
        /// Sorts active orders best first, highest bid for a buy and lowest offer for a sell. It
        /// keeps the first n and cancels the rest in one batch, logging each result. n = 0 cancels
        /// all. Buys at 100, 99.9 and 99.5 with n = 2 keep 100 and 99.9 and cancel 99.5. Nothing is
        /// cancelled when the count is already within n.
        /// </summary>
        private async Task<List<SWOrderDTO>> GetActiveOrdersAndCancelTheRest(int numberOfOrdersToReturn)
        {
            List<SWOrderDTO> ordersInCorrectOrder;

            if (_algoParams.BuySell == BuySell.Buy)
            {
                ordersInCorrectOrder = GetActiveOrders().OrderByDescending(x => x.Price).ToList();
            }
            else
            {
                ordersInCorrectOrder = GetActiveOrders().OrderBy(x => x.Price).ToList();
            }

            if (ordersInCorrectOrder.Count <= numberOfOrdersToReturn)
            {
                return ordersInCorrectOrder;
            }

            var ordersToReturn = ordersInCorrectOrder.Take(numberOfOrdersToReturn).ToList();

            var ordersToCancel = new List<SWCancelOrder>();

            foreach (var o in ordersInCorrectOrder.Skip(numberOfOrdersToReturn))
            {
                var cancelOrder = new SWCancelOrder { ApiKeyUniqueId = o.ApiKeyUniqueId, OrderId = o.Id };
                cancelOrder.AddOrderCreationSource(o.OrderCreationSource);
                ordersToCancel.Add(cancelOrder);
            }
            var feedback = await _algosServicePackage.Funnel.CancelOrders(ordersToCancel);

            foreach (var f in feedback)
            {
                await AddLogEntryAndNotify(f);
            }

            return ordersToReturn;
        }

        /// <summary>
        /// Returns the population standard deviation of the queued best prices divided by their
        /// mean, using bids for a buy and offers for a sell. It falls back to 0.0005 when fewer
        /// than 40 snapshots are queued or none has a usable price. The result never exceeds
        /// 0.0005: a mean of 100 with a deviation of 0.03 gives 0.0003, while 0.1 gives 0.001,
        /// which is cut to 0.0005.
        /// </summary>
        private decimal CalculateVolatility()
        {
            List<decimal> prices = new List<decimal>();

            var defaultVolatility = 0.0005m;

            var dataPointsRequired = 40;

            if (_orderbookSnapshotQueue.Count < dataPointsRequired)
            {
                return defaultVolatility;
            }

            foreach (var os in _orderbookSnapshotQueue)
            {
                if (os != null)
                {
                    decimal? bbo = null;

                    if (_algoParams.BuySell == BuySell.Buy)
                    {
                        if (os.Bids != null && os.Bids.Count > 0)
                        {
                            bbo = os.Bids[0].Price;
                        }
                    }
                    else
                    {
                        if (os.Offers != null && os.Offers.Count > 0)
                        {
                            bbo = os.Offers[0].Price;
                        }
                    }

                    if (bbo != null)
                    {
                        prices.Add(bbo.Value);
                    }
                }
            }

            if (prices.Count == 0)
            {
                return defaultVolatility;
            }

            var average = prices.Average();
            var sumOfSquaresOfDifferences = prices.Select(price => (price - average) * (price - average)).Sum();

            // Square root is only available for double, so the variance makes a round trip through
            // double and back to decimal.
            var sd = (decimal)Math.Sqrt((double)(sumOfSquaresOfDifferences / prices.Count));

            var volatility = sd / average;

            return Math.Min(volatility, defaultVolatility);
        }

        /// <summary>
        /// A buy is amended only when its resting price is below newPrice × (1 - vol). With a new
        /// price of 100 and vol 0.0005 the threshold is 99.95: a bid at 99.9 moves, one at 99.97
        /// stays. A resting bid above the new price is never amended. Sells mirror this above
        /// newPrice × (1 + vol). A missing resting price always amends.
        /// </summary>
        private bool ShouldAmendOrder(decimal? restingOrderPrice, decimal stdDevPerc, decimal newPrice)
        {
            if (restingOrderPrice == null)
            {
                return true;
            }

            if (_algoParams.BuySell == BuySell.Buy)
            {
                var priceAdjustedWithVolatilityPerc = newPrice * (1.0m - stdDevPerc);
                return restingOrderPrice.Value < priceAdjustedWithVolatilityPerc;
            }
            else
            {
                var priceAdjustedWithVolatilityPerc = newPrice * (1.0m + stdDevPerc);
                return restingOrderPrice.Value > priceAdjustedWithVolatilityPerc;
            }
        }

        /// <summary>
        /// Callers pass a magnitude, and the order's sign comes from the total quantity. Sells are
        /// negated and use the up step rounding, buys the down step rounding, the same pairing
        /// Create uses for the total.
        /// </summary>
        private decimal GetCorrectSide(decimal size)
        {
            if (_algoParams.TotalOrderQuantity < 0.0m)
            {
                size = -1.0m * size;
                //round down because size is negative
                return InstrumentHelper.RoundQuantityStepSizeUp(_accountInstrumentAtCreation, size); ;
            }
            else
            {
                return InstrumentHelper.RoundQuantityStepSizeDown(_accountInstrumentAtCreation, size);
            }
        }

        /// <summary>
        /// Used for the minimum-size calculation and the sell-side floors in ApplyPriceCap. A tie
        /// returns the second argument, which is the same value.
        /// </summary>
        private static decimal Max(decimal d1, decimal d2)
        {
            if (d1 > d2)
            {
                return d1;
            }
            else
            {
                return d2;
            }
        }

        /// <summary>
        /// Used for the buy-side ceilings in ApplyPriceCap.
        /// </summary>
        private static decimal Min(decimal d1, decimal d2)
        {
            if (d1 < d2)
            {
                return d1;
            }
            else
            {
                return d2;
            }
        }

        /// <summary>
        /// Builds the per-tick snapshot the scenarios work from. It throws if the algo has no start
        /// time, or if the clock reads earlier than the start. Elapsed seconds are rounded to the
        /// nearest whole second by Convert.ToInt32 on the double.
        /// </summary>
        private async Task<SmartTWAPInternalModel> GetInternalModel()
        {
            var im = new SmartTWAPInternalModel();

            im.DateTimeUTC = _clock.UTCNow;

            if (!_algoInfoBase.StartedUTC.HasValue)
            {
                throw new Exception("Timer running but no starttime set on Algo!");
            }

            im.SecondsSinceStart = System.Convert.ToInt32((im.DateTimeUTC - _algoInfoBase.StartedUTC.Value).TotalSeconds);

            if (im.SecondsSinceStart < 0)
            {
                throw new Exception("Seconds since starting the algo cannot be negative!");
            }

            var adjustedDeviationLines = await GetAdjustedDeviationLines(
                totalOrderQuantityToPreventUndertrading: _totalOrderQuantityToPreventUndertrading,
                secondsSinceStart: im.SecondsSinceStart,
                logVerboselyForDebugging: _logVerboselyForDebugging,
                upperBoundaryVolumeModel: _upperBoundaryVolumeModel,
                targetVolumeModel: _targetVolumeModel,
                lowerBoundaryVolumeModel: _lowerBoundaryVolumeModel,
                logCallback: AddDebugLogEntryAndNotify);
            im.UpperDeviationLine = adjustedDeviationLines.Upper;
            im.TargetVolumeLine = adjustedDeviationLines.Target;
            im.LowerDeviationLine = adjustedDeviationLines.Lower;
            // The signed fill is kept alongside its absolute value. The scenarios compare the
            // signed one against the live feedback to detect fills that arrived mid-tick.
            im.FilledVolume = _smartTwapFeedback.FilledVolume;
            im.FilledVolumeAbs = Math.Abs(im.FilledVolume);

            return im;
        }

        /// <summary>
        /// Clamps the raw curve values in a fixed order, so that lower ≤ target ≤ upper ≤ |reduced
        /// total| always holds. With a reduced total of 9.8 and raw values upper 10.2, target 9.9
        /// and lower 9.5, the result is target 9.8, lower 9.5, upper 9.8. The log calls happen only
        /// in verbose mode with a callback.
        /// </summary>
        private static async Task<AdjustedDeviationLines> GetAdjustedDeviationLines(decimal totalOrderQuantityToPreventUndertrading, int secondsSinceStart, bool logVerboselyForDebugging, VolumeModel upperBoundaryVolumeModel, VolumeModel targetVolumeModel, VolumeModel lowerBoundaryVolumeModel, Func<string, Task> logCallback)
        {
            var upper = upperBoundaryVolumeModel.GetRoundedVolume(secondsSinceStart);
            var target = targetVolumeModel.GetRoundedVolume(secondsSinceStart);
            var lower = lowerBoundaryVolumeModel.GetRoundedVolume(secondsSinceStart);

            if (target > Math.Abs(totalOrderQuantityToPreventUndertrading))
            {
                target = Math.Abs(totalOrderQuantityToPreventUndertrading);

                if (logVerboselyForDebugging && logCallback != null)
                {
                    await logCallback.Invoke($"Algo had to adjust TargetVolumeLine so that TargetVolumeLine <= TotalOrderQuantityToPreventUndertrading. TargetVolumeLine is now {target}");
                }
            }

            // Lower is clamped after target has been capped, so it is measured against the final
            // target.
            if (lower > target)
            {
                lower = target;

                if (logVerboselyForDebugging && logCallback != null)
                {
                    await logCallback.Invoke($"Algo had to adjust LowerDeviationLine so that LowerDeviationLine <= TargetVolumeLine. LowerDeviationLine is now {lower}");
                }
            }

            if (upper > Math.Abs(totalOrderQuantityToPreventUndertrading))
            {
                upper = Math.Abs(totalOrderQuantityToPreventUndertrading);

                if (logVerboselyForDebugging && logCallback != null)
                {
                    await logCallback.Invoke($"Algo had to adjust UppderDeviationLine so that UppderDeviationLine <= TotalOrderQuantityToPreventUndertrading. UpperDeviationLine is now {upper}");
                }
            }

            // Upper is raised to target after its own cap. Target is already within the reduced
            // total, so this cannot push upper above it.
            if (upper < target)
            {
                upper = target;

                if (logVerboselyForDebugging && logCallback != null)
                {
                    await logCallback.Invoke($"Algo had to adjust UppderDeviationLine so that UppderDeviationLine >= TargetVolumeLine. UpperDeviationLine is now {upper}");
                }
            }

            return new AdjustedDeviationLines { Lower = lower, Target = target, Upper = upper };
        }

        /// <summary>
        /// NextDouble is in [0, 1), so subtracting a fraction of the gap from the upper bound gives
        /// a value in (lower, upper]. It is then step-rounded up, and anything that overshoots
        /// becomes the upper bound. With bounds 3 and 4, a draw of 0.37 gives 3.63, which is 3.7 at
        /// a 0.1 step. Equal bounds return that bound.
        /// </summary>
        private decimal GetRandomOrderSizeBetween(decimal exclusiveLowerBound, decimal inclusiveUpperBound)
        {
            if (exclusiveLowerBound == inclusiveUpperBound)
            {
                return inclusiveUpperBound;
            }

            decimal rawRandom = inclusiveUpperBound - ((decimal)_random.NextDouble() * (inclusiveUpperBound - exclusiveLowerBound));

            var candidate = InstrumentHelper.RoundQuantityStepSizeUp(_accountInstrumentAtCreation, rawRandom);

            if (candidate > inclusiveUpperBound)
            {
                return inclusiveUpperBound;
            }
            else
            {
                return candidate;
            }
        }

        /// <summary>
        /// Joins the best price on the order's own side: the best bid rounded down for a buy, the
        /// best offer rounded up for a sell. A missing side counts as 0 before capping.
        /// </summary>
        private decimal GetOrder1Price()
        {
            var bbo = _orderbookSnapshot.GetBBO();

            decimal price;

            if (_algoParams.BuySell == BuySell.Buy)
            {
                price = InstrumentHelper.RoundPriceStepSizeDown(_accountInstrumentAtCreation, bbo?.Bid ?? 0.0m);
            }
            else
            {
                price = InstrumentHelper.RoundPriceStepSizeUp(_accountInstrumentAtCreation, bbo?.Offer ?? 0.0m);
            }

            return ApplyPriceCap(price);
        }

        /// <summary>
        /// Sits 5 bps behind the best price on the order's own side: a best bid of 100 gives 99.95
        /// for a buy, and a best offer of 100 gives 100.05 for a sell. Rounding moves the price
        /// further away, never closer.
        /// </summary>
        private decimal GetOrder2Price()
        {
            var fivebps = 0.0005m;

            var bbo = _orderbookSnapshot.GetBBO();

            decimal price;

            if (_algoParams.BuySell == BuySell.Buy)
            {
                price = InstrumentHelper.RoundPriceStepSizeDown(_accountInstrumentAtCreation, (bbo?.Bid ?? 0.0m) * (1.0m - fivebps));
            }
            else
            {
                price = InstrumentHelper.RoundPriceStepSizeUp(_accountInstrumentAtCreation, (bbo?.Offer ?? 0.0m) * (1.0m + fivebps));
            }

            return ApplyPriceCap(price);
        }

        /// <summary>
        /// Aims well through the opposite side of the book, at twice the best offer for a buy or 1%
        /// of the best bid for a sell, so ApplyPriceCap decides the real price. PlaceImmediateOrder
        /// calls this only when slippage or a limit price is set. With an offer of 100 and 0.01
        /// slippage, 200 is capped to 101.
        /// </summary>
        private decimal GetCappedPriceForImmediateOrders() //always gonna be inside the book
        {
            decimal price;

            var bbo = _orderbookSnapshot.GetBBO();

            if (_algoParams.BuySell == BuySell.Buy)
            {
                price = (bbo?.Offer ?? 0.0m) * 2; //sweep the book to get a fill;
                price = InstrumentHelper.RoundPriceStepSizeDown(_accountInstrumentAtCreation, price); //round just incase, can only be more conservative
            }
            else
            {
                price = (bbo?.Bid ?? 0.0m) * 0.01m; //sweep the book to get a fill;
                price = InstrumentHelper.RoundPriceStepSizeUp(_accountInstrumentAtCreation, price); //round just incase, can only be more conservative
            }

            return ApplyPriceCap(price);
        }

        /// <summary>
        /// Slippage is measured from the opposite side of the book: a buy is capped at offer × (1 +
        /// slippage) and a sell floored at bid × (1 - slippage). The limit price then caps or
        /// floors again, and the final rounding moves toward the order's own side. An offer of 100
        /// with 0.02 slippage caps a buy at 102, and a limit of 101 lowers that to 101.
        /// </summary>
        private decimal ApplyPriceCap(decimal uncappedPrice) //priceCap is relative to bbo. 
        {
            decimal cappedPrice = uncappedPrice;

            if (_algoParams.MaxSlippage != null)
            {
                var bbo = _orderbookSnapshot.GetBBO();

                decimal maxSlippage = _algoParams.MaxSlippage.Value;

                if (_algoParams.BuySell == BuySell.Buy)
                {
                    cappedPrice = Min(cappedPrice, (bbo?.Offer ?? 0.0m) * (1.0m + maxSlippage));
                }
                else
                {
                    cappedPrice = Max(cappedPrice, (bbo?.Bid ?? 0.0m) * (1.0m - maxSlippage));
                }
            }

            if (_algoParams.LimitPrice != null)
            {
                if (_algoParams.BuySell == BuySell.Buy)
                {
                    cappedPrice = Min(cappedPrice, _algoParams.LimitPrice.Value);
                }
                else
                {
                    cappedPrice = Max(cappedPrice, _algoParams.LimitPrice.Value);
                }
            }

            if (_algoParams.BuySell == BuySell.Buy)
            {
                cappedPrice = InstrumentHelper.RoundPriceStepSizeDown(_accountInstrumentAtCreation, cappedPrice);
            }
            else
            {
                cappedPrice = InstrumentHelper.RoundPriceStepSizeUp(_accountInstrumentAtCreation, cappedPrice);
            }

            return cappedPrice;
        }

        /// <summary>
        /// While Running, disposal is refused and only a warning is logged, on a background task
        /// whose failures are swallowed. Any other state disposes through the base class.
        /// </summary>
        public override void Dispose()
        {
            var disallowedState = AlgorithmState.Running;

            if (_algoInfoBase.State == disallowedState) //not having this creates all sorts of horrible issues
            {
                Task.Run(async () =>
                {
                    try
                    {
                        await AddWarningLogEntryAndNotify($"Cannot Dispose of {_algoInfoBase.AlgoName.ToString()} Algo when it is in a '{disallowedState.ToString()}' state. Please stop it or wait for completion, then try again.", onceOnly: false);
                    }
                    catch (Exception ex)
                    {

                    }
                });
            }
            else
            {
                base.Dispose();
            }
        }
    }
}
