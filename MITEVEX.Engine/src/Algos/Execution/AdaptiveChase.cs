/*
 * Runs an adaptive chase execution algo that works a total order quantity as a series of randomly
 * sized good-till-cancel limit clips at the best bid for buys or the best offer for sells,
 * re-pricing them when the touch moves past a reference price set a chase distance away.
 * Order-book updates, order notifications and a one-shot five-second timer all lead into
 * AlgoMainLogic. The would-fill sweep shares the same non-blocking semaphore, so only one of these
 * passes acts at a time, and overlapping triggers are dropped rather than queued. A slice of the
 * total is held back at creation; once fills cross a threshold, open clips are cancelled and the
 * rest goes out as one final market or limit order. Validate must report no errors before Create
 * stores the parameters, derives the thresholds and registers the algo; a reloaded instance is
 * rebuilt from its persisted form instead.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Algos.Execution.Models;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Algos.Execution;

/// <summary>
/// Execution algo built on SessionAlgoBase with its own parameter, feedback-DTO and expectations
/// types. The base class supplies order placement, cancellation, logging and the order-book
/// snapshot used throughout.
/// </summary>
public class AdaptiveChase
    : SessionAlgoBase
        <AdaptiveChaseParams,
        AdaptiveChaseFeedbackDTO,
        AlgoExpectations>
{
    #region Members
    /// <summary>
    /// Typed view of the base feedback field. The first constructor and
    /// ConstructAlgoFromSerialisedFileContents both store an AdaptiveChaseFeedback there; any other
    /// type in the field would make this cast throw.
    /// </summary>
    protected Models.AdaptiveChaseFeedback _adaptiveChaseFeedback => (Models.AdaptiveChaseFeedback)_algoFeedbackBase;

    /// <summary>
    /// Latest completion time among terminal orders, taken from order notifications. It stays null
    /// until one completes, which keeps IsInLockOutPeriod returning false.
    /// </summary>
    private DateTime? _lastCompleteFillTime;
    /// <summary>
    /// Set after every clip and final-order placement. AlgoMainLogic waits an exchange-specific
    /// time after it before the next clip, and PlaceFinalTrade waits three seconds after it.
    /// </summary>
    private DateTime _lastTradeTime;
    /// <summary>
    /// Volatile because PlaceFinalTrade writes it while the timer, order-book, notification and
    /// would-fill paths read it. Once it is true, no further clips, sweeps or final trades are
    /// placed, and nothing here resets it.
    /// </summary>
    private volatile bool _finalTradeHasBeenPlacedSuccessfully = false;
    /// <summary>
    /// Time of the last would-fill IOC sweep. Clip and sweep placement both skip for two seconds
    /// after it; MinValue lets the first attempt through.
    /// </summary>
    private DateTime _lastTimeBookWasSweptUtc = DateTime.MinValue;
    /// <summary>
    /// Capacity one. AlgoMainLogic and AlgoSpecificWouldFillWork take it with a zero timeout, so a
    /// second caller returns at once instead of waiting.
    /// </summary>
    private SemaphoreSlim _mainLogicSemaphore = new(1, 1);
    #endregion

    #region Ctor
    /// <summary>
    /// Builds a new instance for Create, which must run next to supply parameters and thresholds.
    /// The feedback object is created here, keyed by the algo GUID.
    /// </summary>
    public AdaptiveChase(ILogger logger,
                         IClock clock,
                         AlgosServicePackage algosServicePackage,
                         ExecutionAlgoManager executionAlgoManager,
                         ExecutionAlgoHelper executionAlgoHelper)
        : base(logger,
              clock,
              algosServicePackage,
              executionAlgoManager,
              executionAlgoHelper)
    {
        this._algoFeedbackBase = new Models.AdaptiveChaseFeedback(_clock, GetAlgoGuid());
        // A failed reconciliation stops the algo. PlaceRunOfTheMillLimitOrder and PlaceFinalTrade
        // read this flag before placing anything.
        AlgoShouldStopWhenReconFails = true;
    }
    /// <summary>
    /// Rebuilds an algo from a persisted string. This overload creates no feedback object of its
    /// own; ConstructAlgoFromSerialisedFileContents fills it from the persisted data.
    /// </summary>
    public AdaptiveChase(ILogger logger,
                         IClock clock,
                         string serialisedAlgo,
                         AlgosServicePackage algosServicePackage,
                         ExecutionAlgoManager executionAlgoManager,
                         ExecutionAlgoHelper executionAlgoHelper)
        : base(logger,
              clock,
              serialisedAlgo,
              algosServicePackage,
              executionAlgoManager,
              executionAlgoHelper)
    {
        AlgoShouldStopWhenReconFails = true;
    }

    /// <summary>
    /// Restores parameters, feedback, expectations, instrument snapshot, logs, feedback snapshots
    /// and order ids from a serialised PersistedAlgo. Null data or a missing AlgoInfo throws before
    /// anything is assigned. A failure part-way through is logged and rethrown, and fields assigned
    /// before it keep their new values.
    /// </summary>
    protected override void ConstructAlgoFromSerialisedFileContents(string serialisedAlgo)
    {
        var deserialisedPersistedAlgo
            = SWSerializer.Deserialize<PersistedAlgo<AdaptiveChaseParams, AdaptiveChaseFeedbackDTO, AlgoExpectations>>(serialisedAlgo);

        if (deserialisedPersistedAlgo is null || deserialisedPersistedAlgo.AlgoInfo is null)
        {
            throw new Exception($"Failed to deserialize {GetType().Name} algo.");
        }

        try
        {
            _algoInfoBase = new InternalAlgoInfo(_clock, deserialisedPersistedAlgo.AlgoInfo.AlgoGuid, deserialisedPersistedAlgo.AlgoInfo);

            // A reload never resumes trading directly: an algo persisted as Working comes back as
            // StopRequested, and every other state is kept as it was.
            if (_algoInfoBase.State == AlgorithmState.Working)
            {
                _algoInfoBase.State = AlgorithmState.StopRequested;
            }

            _algoParams = deserialisedPersistedAlgo.AlgoParams;
            _algoFeedbackBase = new Models.AdaptiveChaseFeedback(_clock, deserialisedPersistedAlgo.AlgoFeedback);
            _algoExpectations = deserialisedPersistedAlgo.AlgoExpectationsBase;
            _accountInstrumentAtCreation = deserialisedPersistedAlgo.AccountInstrumentAtCreation;
            _cachedLogs = deserialisedPersistedAlgo.RecentAlgoLogs;
            _feedbackSnapshots.AddRange(deserialisedPersistedAlgo.AlgoFeedbackSnapshots);
            _uniqueOrderIds = deserialisedPersistedAlgo.AlgoInfo.UniqueOrderIds;

            // Set only at the end of a successful load.
            _wasLoadedFromCache = true;
        }
        catch (Exception)
        {
            _logger.Warn("Failed to construct " + GetType().Name + " algo from serialised file contents.");
            throw;
        }
    }
    #endregion
    #region Static Methods

    /// <summary>
    /// Checks parameters against the account instrument and returns every finding rather than
    /// stopping at the first. Errors block creation, since Create discards warnings; warnings
    /// describe adjustments. castedParams is the same object as prms, so the roundings written to
    /// MinOrderSize, MaxOrderSize and LimitPrice stay on the caller's parameters.
    /// </summary>
    public static async Task<List<ValidationFeedback>> Validate(ExecutionAlgoParameters prms, ExecutionAlgoHelper executionAlgoHelper, OrderCreationSource orderCreationSource)
    {
        List<ValidationFeedback> feedback = [];

        AdaptiveChaseParams castedParams;

        // A wrong parameter type is reported as one error and ends validation, because every later
        // check needs the typed fields.
        try
        {
            castedParams = (AdaptiveChaseParams)prms;
        }
        catch (Exception)
        {
            feedback.Add(new()
            {
                PropertyName = "prms",
                Message = "Could not cast prms into the correct type. Are you passing the correct object?",
                ValidationFeedbackType = ValidationFeedbackType.Error
            });
            return feedback;
        }

        AccountInstrumentDTO accountInstrument;
        // An instrument lookup failure becomes an error carrying the exception message. No further
        // check runs without the instrument.
        try
        {
            accountInstrument = executionAlgoHelper.GetAccountInstrument(prms.ApiKeyDTO.UniqueId, prms.SymbolSW);
        }
        catch (Exception ex)
        {
            feedback.Add(new()
            {
                PropertyName = "prms",
                Message = ex.Message,
                ValidationFeedbackType = ValidationFeedbackType.Error
            });
            return feedback;
        }

        // Shared checks run first, with the Defaults flag OR'ed into the caller's creation source.
        feedback.AddRange(await DefaultAlgoValidation(ExecutionAlgoName.AdaptiveChase, prms, executionAlgoHelper, OrderCreationSource.Defaults | orderCreationSource, accountInstrument));

        if (accountInstrument.QuantityStepSize is not null)
        {
            var roundedMinOrderSize = InstrumentHelper.RoundQuantityStepSizeUp(accountInstrument, castedParams.MinOrderSize);
            if (roundedMinOrderSize != castedParams.MinOrderSize)
            {
                feedback.Add(new()
                {
                    PropertyName = "MinOrderSize",
                    Message = $"MinOrderSize will be rounded to {roundedMinOrderSize}.",
                    ValidationFeedbackType = ValidationFeedbackType.Warn
                });
                castedParams.MinOrderSize = roundedMinOrderSize;
            }
        }

        // Compared against the absolute clip size, so the sign of a sell-side MinOrderSize does
        // not matter. This check and the next one only warn.
        if (accountInstrument.MinQuantity is not null && accountInstrument.MinQuantity.Value > Math.Abs(castedParams.MinOrderSize))
        {
            feedback.Add(new()
            {
                PropertyName = "MinOrderSize",
                Message = $"MinOrderSize is less than minimum order size that the exchange requires",
                ValidationFeedbackType = ValidationFeedbackType.Warn
            });
        }

        if (prms.MinValueInDefaultQuantityCurrency > Math.Abs(castedParams.MinOrderSize))
        {
            feedback.Add(new()
            {
                PropertyName = "MinOrderSize",
                Message = $"MinOrderSize size is less than minimum order value that the exchange requires",
                ValidationFeedbackType = ValidationFeedbackType.Warn
            });
        }

        if (accountInstrument.QuantityStepSize is not null)
        {
            var roundedMaxOrderSize = InstrumentHelper.RoundQuantityStepSizeUp(accountInstrument, castedParams.MaxOrderSize);
            if (roundedMaxOrderSize != castedParams.MaxOrderSize)
            {
                feedback.Add(new()
                {
                    PropertyName = "MaxOrderSize",
                    Message = $"MaxOrderSize will be rounded to {roundedMaxOrderSize}.",
                    ValidationFeedbackType = ValidationFeedbackType.Warn
                });
                castedParams.MaxOrderSize = roundedMaxOrderSize;
            }
        }

        // Compares signed values, whereas the two checks against TotalOrderQuantity below use
        // absolute values.
        if (castedParams.MinOrderSize >= castedParams.MaxOrderSize)
        {
            feedback.Add(new()
            {
                PropertyName = "Min and MaxOrderSize",
                Message = "MinOrderSize must be less than MaxOrderSize.",
                ValidationFeedbackType = ValidationFeedbackType.Error
            });
        }

        // Both clip bounds must be strictly below the total. For example, a total of 10 rejects a
        // MinOrderSize or MaxOrderSize of 10 or more.
        if (Math.Abs(castedParams.MinOrderSize) >= Math.Abs(castedParams.TotalOrderQuantity))
        {
            feedback.Add(new()
            {
                PropertyName = "MinOrderSize",
                Message = "MinOrderSize must be less than TotalOrderQuantity.",
                ValidationFeedbackType = ValidationFeedbackType.Error
            });
        }

        if (Math.Abs(castedParams.MaxOrderSize) >= Math.Abs(castedParams.TotalOrderQuantity))
        {
            feedback.Add(new()
            {
                PropertyName = "MaxOrderSize",
                Message = "MaxOrderSize must be less than TotalOrderQuantity.",
                ValidationFeedbackType = ValidationFeedbackType.Error
            });
        }

        if (castedParams.PostOnly && !accountInstrument.PostOnlySupported)
        {
            feedback.Add(new()
            {
                PropertyName = "PostOnly",
                Message = "PostOnly is not supported by this instrument on this exchange. If you have checked on their website and confirmed that it is supported, please send us a mail with the exchange & symbol.",
                ValidationFeedbackType = ValidationFeedbackType.Error
            });
        }

        if (castedParams.ChaseDistance < 0)
        {
            feedback.Add(new()
            {
                PropertyName = "ChaseDistance",
                Message = "ChaseDistance must be greater than or equal to zero.",
                ValidationFeedbackType = ValidationFeedbackType.Error
            });
        }
        // The decimal remainder must be exactly zero. With step 0.01, a distance of 0.05 passes,
        // while 0.055 leaves 0.005 and is rejected. This check runs even when the previous one
        // already found a negative distance.
        if (castedParams.ChaseDistance % accountInstrument.PriceStepSize != 0)
        {
            feedback.Add(new()
            {
                PropertyName = "ChaseDistance",
                Message = "ChaseDistance must be in increments of price step size.",
                ValidationFeedbackType = ValidationFeedbackType.Error
            });
        }

        if (castedParams.LimitPrice is not null)
        {
            if (castedParams.LimitPrice <= 0)
            {
                feedback.Add(new()
                {
                    PropertyName = "LimitPrice",
                    Message = $"The algo noticed that you set a limit price that is less than or equal to zero.",
                    ValidationFeedbackType = ValidationFeedbackType.Warn
                });
            }

            // A non-positive limit only warns and is still rounded here: buy limits are rounded
            // down and sell limits up to the price step, and a changed value is written back with
            // a warning.
            var roundedLimitPrice = prms.BuySell == BuySell.Buy ?
                InstrumentHelper.RoundPriceStepSizeDown(accountInstrument, castedParams.LimitPrice.Value) :
                InstrumentHelper.RoundPriceStepSizeUp(accountInstrument, castedParams.LimitPrice.Value);

            if (roundedLimitPrice != castedParams.LimitPrice)
            {
                feedback.Add(new()
                {
                    PropertyName = "LimitPrice",
                    Message = $"LimitPrice will be adjusted to match the exchange's price step interval.",
                    ValidationFeedbackType = ValidationFeedbackType.Warn
                });
                castedParams.LimitPrice = roundedLimitPrice;
            }
        }

        // A zero or negative would-fill price is an error, unlike a non-positive limit price,
        // which only warns.
        if (castedParams.WouldFillPrice is not null)
        {
            if (castedParams.WouldFillPrice <= 0)
            {
                feedback.Add(new()
                {
                    PropertyName = "WouldFillPrice",
                    Message = $"WouldFillPrice must be greater than zero.",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                });
            }
        }

        if (castedParams.LockoutPeriod is not null)
        {
            // A lockout of zero or less is rejected. Leaving it null disables the lockout in
            // IsInLockOutPeriod.
            if (castedParams.LockoutPeriod <= TimeSpan.Zero)
            {
                feedback.Add(new()
                {
                    PropertyName = "LockoutPeriod",
                    Message = $"LockoutPeriod must be greater than zero if enabled.",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                });
            }
        }

        // The smallest meaningful order is the larger of the minimum order value and the exchange
        // minimum quantity, with a null minimum quantity treated as 0. The total must be at least
        // a per-algo multiple of it: with a floor of 0.5 and a multiplier of 4, the total must be
        // at least 2.
        var preAdjustedMinOrderSize = Math.Max(prms.MinValueInDefaultQuantityCurrency, accountInstrument.MinQuantity ?? 0);

        var multiplier = executionAlgoHelper.GetMinQuantityOrValueMultiplier(ExecutionAlgoName.AdaptiveChase);

        if (Math.Abs(prms.TotalOrderQuantity) < multiplier * (preAdjustedMinOrderSize))
        {
            feedback.Add(new()
            {
                PropertyName = "TotalOrderQuantity",
                Message = $"Please adjust TotalOrderQuantity to be at least {multiplier * (preAdjustedMinOrderSize)}",
                ValidationFeedbackType = ValidationFeedbackType.Error
            });
        }

        // The largest clip must fit within the instrument's maximum good-till-cancel limit order
        // size in the default quantity currency. A null maximum skips the check.
        var maxQuantityInQuantityCurrency =
                InstrumentHelper.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(accountInstrument, OrderType.Limit, TimeInForce.GoodTillCancel);
        if (maxQuantityInQuantityCurrency != null &&
            Math.Abs(castedParams.MaxOrderSize) > maxQuantityInQuantityCurrency.Value)
        {
            feedback.Add(new()
            {
                PropertyName = "MaxOrderSize",
                Message = $"Please adjust the Max Clip Size to be less than or equal to the maximum limit order size of {maxQuantityInQuantityCurrency.Value:N2} {accountInstrument.GetDefaultQuantityCurrency()} for this instrument.",
                ValidationFeedbackType = ValidationFeedbackType.Error
            });
        }

        return feedback;
    }

    #endregion
    #region Base Class Overrides

    /// <summary>
    /// Registers a new algo in this order: load the instrument, fill the algo info, reject a second
    /// creation, validate, store the parameters, derive the volume thresholds, add to the manager
    /// and move to Ready. Any exception after the instrument lookup runs the shared and
    /// algo-specific handlers and disposes the event logger. The exception is then returned inside
    /// the feedback rather than thrown.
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
                return new(ex);
            }

            SetupAlgoInfoOnCreation(prms, ExecutionAlgoName.AdaptiveChase, _clock.UTCNow, creationSource, _accountInstrumentAtCreation.SymbolExchange);

            // Only an instance whose info is still Uninitialized after setup may continue.
            if (_algoInfoBase.State != AlgorithmState.Uninitialized)
            {
                string errorMessage = "Cannot create " + _algoInfoBase.AlgoName.ToString() + " Algo more than once.";
                await AddWarningLogEntryAndNotify(errorMessage);
                return new(new Exception(errorMessage));
            }

            // Only non-warning results block creation, and only the first one's message is
            // reported.
            var algoValidationResult = (await Validate(prms, _executionAlgoHelper, creationSource)).Where(f => f.ValidationFeedbackType != ValidationFeedbackType.Warn).ToList();
            if (algoValidationResult.Count > 0)
            {
                throw new Exception(algoValidationResult.FirstOrDefault()?.Message ?? "null");
            }

            // Parameters are stored only after validation, so the algo trades with the roundings
            // Validate applied.
            _algoParams = (AdaptiveChaseParams)prms;

            CreateAlgoEventLogger();

            _adaptiveChaseFeedback.TotalVolumeToPlace = _algoParams.TotalOrderQuantity;
            await SetUserCurrencyTotalOrderAmountAtCreation();

            // Worked buy example: total 10, minimum value 0.5, minimum quantity 0.1, MinOrderSize
            // 1. The significant size is 0.5, the reserved-adjusted total is 10 − 1 = 9 and the
            // final-trade threshold is 9 − 1 = 8. Clips are sized against 9, and once 8 is filled
            // the rest goes out as the final trade. For a sell total of −10, the same inputs give
            // −9 and −8.
            var significantOrderQuantity = Math.Max(_algoParams.MinValueInDefaultQuantityCurrency, _accountInstrumentAtCreation.MinQuantity ?? 0);

            if (_algoParams.BuySell == BuySell.Buy)
            {
                _adaptiveChaseFeedback.TotalVolumeLessReservedVolume = _algoParams.TotalOrderQuantity - (2 * significantOrderQuantity);
                _adaptiveChaseFeedback.VolumeBeyondWhichToPlaceFinalTrade = _adaptiveChaseFeedback.TotalVolumeLessReservedVolume - _algoParams.MinOrderSize;
            }
            else // Sell
            {
                _adaptiveChaseFeedback.TotalVolumeLessReservedVolume = _algoParams.TotalOrderQuantity + (2 * significantOrderQuantity);
                _adaptiveChaseFeedback.VolumeBeyondWhichToPlaceFinalTrade = _adaptiveChaseFeedback.TotalVolumeLessReservedVolume + _algoParams.MinOrderSize;
            }

            // Both timers are constructed without a due time, so neither fires until it is started
            // elsewhere. Timer_Tick re-arms the main timer on each successful pass.
            _dataCaptureAndFeedbackTimer = new Timer(DataCaptureAndFeedback_Timer_Tick);
            _timer = new Timer(Timer_Tick);

            // The algo is added to the manager before its state becomes Ready.
            await _executionAlgoManager.AddAlgo(this);

            _algoInfoBase.State = AlgorithmState.Ready;

            await AddLogEntryAndNotify(_algoInfoBase);
            await AddLogEntryAndNotify(_adaptiveChaseFeedback, false, false);

            return new(GetAlgoGuid().ToString());
        }
        catch (Exception ex)
        {
            await HandleExceptionInMainCodePath(ex);
            await AlgoSpecificExceptionHandling(ex);
            DisposeAlgoEventLogger();
            return new(ex);
        }
    }

    /// <summary>
    /// Returns a DTO snapshot of the live feedback.
    /// </summary>
    public override AdaptiveChaseFeedbackDTO GetFeedback()
    {
        return _adaptiveChaseFeedback.GetDTO();
    }

    /// <summary>
    /// Fixed five-second gap between timer passes; firstRequest has no effect.
    /// </summary>
    protected override long GetNextTimerMillisecondInterval(bool firstRequest = false)
    {
        return 5000;
    }

    /// <summary>
    /// Sweeps the remainder when the price needed to fill it is at or better than WouldFillPrice.
    /// It cancels every open clip, waits, recomputes the signed remainder, and places one IOC limit
    /// at WouldFillPrice only if the book estimate fills the whole remainder. Every skip simply
    /// returns, and the semaphore is released in finally on every path after it was acquired.
    /// </summary>
    protected override async Task AlgoSpecificWouldFillWork(decimal priceToSweepRemainder, decimal remainingVolume)
    {
        // Use non-blocking semaphore wait to avoid contention between WouldFill and OnOrders
        // If another thread is processing, skip this tick
        if (!await _mainLogicSemaphore.WaitAsync(0))
        {
            return;
        }

        try
        {
            if (_algoParams.WouldFillPrice is null)
            {
                return;
            }

            if (_finalTradeHasBeenPlacedSuccessfully)
            {
                return;
            }

            // Debounce: Skip if we already swept the book in the last 2 seconds
            if (_clock.UTCNow < _lastTimeBookWasSweptUtc.AddSeconds(2))
            {
                return;
            }

            // Buy example: with a would-fill price of 100, a sweep price of 99.5 qualifies and
            // 100.5 does not. Sells qualify at or above the would-fill price.
            bool shouldRepriceLimit =
                (_algoParams.BuySell == BuySell.Buy && priceToSweepRemainder <= _algoParams.WouldFillPrice.Value) ||
                (_algoParams.BuySell == BuySell.Sell && priceToSweepRemainder >= _algoParams.WouldFillPrice.Value);

            if (shouldRepriceLimit)
            {
                await AddInfoLogEntryAndNotify(
                    $"{_algoInfoBase.AlgoName} price to sweep remainder of {remainingVolume} is {priceToSweepRemainder} - better than would fill price. Cancelling all open orders.");

                await CancelAllOpenOrdersInternal();
                // Waits an exchange-specific time before checking order states. If any order is
                // still active afterwards, nothing is placed on this call.
                await Task.Delay(await _algosServicePackage.OnlineMonitor.GetExchangeSpecificWaitTimeMilliseconds(_algoInfoBase.ExchangeName));

                var orderStillOpen = GetOrders().Any(o => o.IsActive);

                if (orderStillOpen)
                {
                    return;
                }

                // Recalculate remaining volume after cancellation to ensure accuracy
                remainingVolume = Math.Abs(_adaptiveChaseFeedback.TotalVolumeToPlace) - Math.Abs(_adaptiveChaseFeedback.FilledVolume);
                // For a sell of −10 with −7 filled: |−10| − |−7| = 3, which becomes −3 to match
                // the sign that sell orders carry.
                if (_algoParams.BuySell == BuySell.Sell)
                {
                    remainingVolume *= -1;
                }

                // Check if remaining volume valid (safe-guard against floating point errors)
                bool volumeNotActionable =
                    (_algoParams.BuySell == BuySell.Buy && remainingVolume <= 0) ||
                    (_algoParams.BuySell == BuySell.Sell && remainingVolume >= 0);

                // Stops here if the algo reached a terminal state or finished while the cancels
                // were pending.
                if (IsInTerminalState() || AdaptiveChaseIsFinished() || volumeNotActionable)
                {
                    return;
                }

                // Sized from the recomputed remainder rather than the caller's value, so fills
                // that landed during the cancel wait are excluded.
                var estimatedFill = _orderbookSnapshot.EstimateMarketFill(remainingVolume);

                // The estimated fillable size must equal the remainder exactly. A book too thin
                // for the whole remainder means no sweep.
                if (estimatedFill.FilledSize == remainingVolume)
                {
                    if (estimatedFill.AveragePrice.HasValue)
                    {
                        await AddInfoLogEntryAndNotify($"{_algoInfoBase.AlgoName} price to sweep remainder of {remainingVolume} is {priceToSweepRemainder} - better than would fill price. Placing Limit IOC order for remaining quantity.");

                        // Priced at WouldFillPrice, not at the estimated average, with
                        // immediate-or-cancel, so any unfilled part does not rest on the book.
                        SWPlaceLimitOrder limitOrderRequest = new()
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
                            limitOrderRequest.ReduceOnly = true;
                        }

                        var tradeFeedback = await PlaceOrder(limitOrderRequest, limitOrderRequest.Price);
                        await ProcessOrderPlacementFeedback(tradeFeedback);
                        // Stamped after placement whatever the outcome, which starts the
                        // two-second pause for both sweeps and clips.
                        _lastTimeBookWasSweptUtc = _clock.UTCNow;
                    }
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
    /// One decision pass of the chase, run from the timer, the order book and order notifications.
    /// It checks, in order: snapshot present, not terminal, within activation range, outside
    /// lockout, not finished. It then takes either the final-trade branch, once past the threshold,
    /// or the chase branch. The chase branch places a clip when nothing is open, or cancels open
    /// clips when the touch has moved past the reference price. Cancelled clips are replaced on a
    /// later pass, once HasUnfilledOrders turns false.
    /// </summary>
    private async Task AlgoMainLogic(OrderBookSnapshot obs = null)
    {
        // Falls back to the stored snapshot when called without one, as OnOrders does.
        if (obs is null)
        {
            obs = _orderbookSnapshot;
        }

        // Non-blocking semaphore - skip if another thread is already processing
        if (!await _mainLogicSemaphore.WaitAsync(0))
        {
            return;
        }

        try
        {
            // The snapshot can still be null before the first book arrives.
            if (obs is null)
            {
                return;
            }

            if (IsInTerminalState())
            {
                return;
            }

            if (!await IsWithinPriceRangeToTrade(obs))
            {
                return;
            }

            if (IsInLockOutPeriod())
            {
                return;
            }

            // Finished means enough volume is filled. TerminateAdaptiveChase disarms the timer,
            // marks the algo Completed and cancels whatever is still open.
            if (AdaptiveChaseIsFinished())
            {
                await TerminateAdaptiveChase();
                return;
            }

            // Final trade logic: when filled volume reaches threshold, wait for orders to complete
            // Check if we should place final trade (same for both buy and sell - just compare absolute values)
            if (Math.Abs(_adaptiveChaseFeedback.FilledVolume) >= Math.Abs(_adaptiveChaseFeedback.VolumeBeyondWhichToPlaceFinalTrade))
            {
                // If we have non-terminal orders, just cancel them and return (no position change yet, will re-evaluate)
                if (HasUnfilledOrders())
                {
                    // Open clips are cancelled rather than left to fill. Prices are cleared so the
                    // feedback shows no active chase, and a later pass reaches PlaceFinalTrade
                    // only once no unfilled orders remain.
                    await CancelAllOpenOrdersInternal();
                    _adaptiveChaseFeedback.BestPrice = null;
                    _adaptiveChaseFeedback.ReferencePrice = null;
                    await AddLogEntryAndNotify(_adaptiveChaseFeedback);
                    // Rate limit to avoid hammering exchange
                    await Task.Delay(500);
                    return;
                }
                else
                {
                    // No non-terminal orders - safe to place final trade
                    await PlaceFinalTrade();
                    return;
                }
            }
            // Normal order-following logic (when we haven't reached threshold yet)
            else
            {
                // With no open clips, new placements are paced by the exchange-specific wait after
                // the last trade. With a 300 ms wait and the last clip at T, nothing is placed
                // before T + 300 ms.
                if (!(HasUnfilledOrders()))
                {
                    var millisecondWaitTime = await _algosServicePackage.OnlineMonitor.GetExchangeSpecificWaitTimeMilliseconds(_algoInfoBase.ExchangeName);
                    if (_lastTradeTime.AddMilliseconds(millisecondWaitTime) >= _clock.UTCNow)
                    {
                        return;
                    }

                    // Start following price (no orders to manage yet)
                    if (_algoParams.BuySell == BuySell.Buy)
                    {
                        // Validate order prices exist
                        if (obs.Bids.Count <= 0)
                        {
                            return;
                        }

                        var bestBid = obs.Bids[0].Price;
                        if (bestBid is null)
                        {
                            return;
                        }

                        // The buy reference sits ChaseDistance above the bid: a bid of 100 with a
                        // distance of 0.5 gives 100.5. The clip itself goes at the bid, capped by
                        // LimitPrice; the reference only decides when to chase.
                        var refPriceNullable = bestBid + _algoParams.ChaseDistance;
                        if (refPriceNullable is null)
                        {
                            return;
                        }

                        _adaptiveChaseFeedback.BestPrice = bestBid.Value;
                        _adaptiveChaseFeedback.ReferencePrice = refPriceNullable.Value;

                        await PlaceRunOfTheMillLimitOrder(bestBid.Value);
                        await AddLogEntryAndNotify(_adaptiveChaseFeedback);
                    }
                    else if (_algoParams.BuySell == BuySell.Sell)
                    {
                        // Validate order prices exist
                        if (obs.Offers.Count <= 0)
                        {
                            return;
                        }

                        var bestOffer = obs.Offers[0].Price;
                        if (bestOffer is null)
                        {
                            return;
                        }

                        // Sell mirror: an offer of 101 with a distance of 0.5 gives a reference of
                        // 100.5, and the clip rests at the offer.
                        var refPriceNullable = bestOffer - _algoParams.ChaseDistance;
                        if (refPriceNullable is null)
                        {
                            return;
                        }

                        _adaptiveChaseFeedback.BestPrice = bestOffer.Value;
                        _adaptiveChaseFeedback.ReferencePrice = refPriceNullable.Value;

                        await PlaceRunOfTheMillLimitOrder(bestOffer.Value);
                        await AddLogEntryAndNotify(_adaptiveChaseFeedback);
                    }
                }
                else
                {
                    // Follow orders (orders already active, adjust price if needed)
                    var allActiveOrders = GetActiveOrders();

                    // If there's only one non-terminal order and it is at the limit price
                    if (_algoParams.LimitPrice != null &&
                        allActiveOrders.Count == 1 &&
                        allActiveOrders[0].Price == _algoParams.LimitPrice.Value)
                    {
                        // A lone order resting exactly at LimitPrice is left alone, because
                        // ApplyPriceCap would not let a replacement go past the cap.
                        return;
                    }

                    if (_adaptiveChaseFeedback.ReferencePrice is null)
                    {
                        // Open orders with no reference price are all cancelled, so the next pass
                        // can place a fresh clip with a new reference. Exception handling, the
                        // final-trade branch and termination all clear the reference price.
                        await CancelAllOpenOrdersInternal();
                        _adaptiveChaseFeedback.BestPrice = null;
                        _adaptiveChaseFeedback.ReferencePrice = null;
                        await AddLogEntryAndNotify(_adaptiveChaseFeedback);
                        return;
                    }

                    if (_algoParams.BuySell == BuySell.Buy)
                    {
                        // Validate order prices exist
                        if (obs.Bids.Count <= 0)
                        {
                            return;
                        }

                        var bestbid = obs.Bids[0].Price;
                        if (bestbid is null)
                        {
                            return;
                        }

                        // Chases only when the bid has risen to or above the reference. With a
                        // reference of 100.5, a bid of 100.4 keeps the clip, while 100.5 cancels
                        // it and moves the reference to 101. A falling bid never triggers a
                        // cancel.
                        if (bestbid >= _adaptiveChaseFeedback.ReferencePrice)
                        {
                            if (_algoParams.LimitPrice != null &&
                                allActiveOrders.Count == 1 &&
                                allActiveOrders[0].Price == _algoParams.LimitPrice.Value)
                            {
                                // If the lone open order is at LimitPrice, the prices are cleared
                                // instead; the next pass then returns early at the lone-order
                                // check above.
                                _adaptiveChaseFeedback.BestPrice = null;
                                _adaptiveChaseFeedback.ReferencePrice = null;
                                await AddLogEntryAndNotify(_adaptiveChaseFeedback);
                                return;
                            }

                            var refPrice = bestbid + _algoParams.ChaseDistance;
                            if (refPrice is null)
                            {
                                return;
                            }

                            _adaptiveChaseFeedback.BestPrice = bestbid.Value;
                            _adaptiveChaseFeedback.ReferencePrice = refPrice.Value;

                            // Only cancels here. The replacement clip is placed on a later pass,
                            // once no unfilled orders remain, at the bid seen then.
                            await CancelOrders(allActiveOrders);
                            await AddLogEntryAndNotify(_adaptiveChaseFeedback);
                        }
                    }
                    else if (_algoParams.BuySell == BuySell.Sell)
                    {
                        // Validate order prices exist
                        if (obs.Offers.Count <= 0)
                        {
                            return;
                        }

                        var bestOffer = obs.Offers[0].Price;
                        if (bestOffer is null)
                        {
                            return;
                        }

                        // The sell side chases only when the offer falls to or below the
                        // reference.
                        if (bestOffer <= _adaptiveChaseFeedback.ReferencePrice)
                        {
                            if (_algoParams.LimitPrice != null &&
                                allActiveOrders.Count == 1 &&
                                allActiveOrders[0].Price == _algoParams.LimitPrice.Value)
                            {
                                _adaptiveChaseFeedback.BestPrice = null;
                                _adaptiveChaseFeedback.ReferencePrice = null;
                                await AddLogEntryAndNotify(_adaptiveChaseFeedback);
                                return;
                            }

                            var refPrice = bestOffer - _algoParams.ChaseDistance;
                            if (refPrice is null)
                            {
                                return;
                            }

                            _adaptiveChaseFeedback.BestPrice = bestOffer.Value;
                            _adaptiveChaseFeedback.ReferencePrice = refPrice.Value;

                            await CancelOrders(allActiveOrders);
                            await AddLogEntryAndNotify(_adaptiveChaseFeedback);
                        }
                    }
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
            _mainLogicSemaphore.Release();
        }
    }

    /// <summary>
    /// Timer callback, declared async void, so every exception is caught locally. It works only in
    /// the Working state: it checks the exchange and account, applies the reduce-only stop check,
    /// runs one main-logic pass, publishes feedback and re-arms for another interval. Any exception
    /// skips the re-arm, including the one thrown for states other than Working, Completed or
    /// Sleep, so this callback leaves the timer unarmed.
    /// </summary>
    private async void Timer_Tick(object state)
    {
        try
        {
            // Returns without re-arming. A completed or sleeping algo's timer therefore stays idle.
            if (_algoInfoBase.State is AlgorithmState.Completed or AlgorithmState.Sleep)
            {
                return;
            }

            AlgorithmState expectedState = AlgorithmState.Working;
            if (_algoInfoBase.State != AlgorithmState.Working)
            {
                throw new Exception($"{_algoInfoBase.AlgoName} Algo's timer fired but its state is not '{expectedState.ToString()}'. Race condition enountered.");
            }

            // Throws when the account or exchange is missing; the returned exchange is not used
            // further here.
            RaiseExceptionIfAccountOrSWExchangeIsNull(out SWExchangeBase exchange);

            if (_algoParams.ReduceOnly)
            {
                await StopReduceOnlyAlgoIfNecessary();
            }

            if (_orderbookSnapshot != null)
            {
                await AlgoMainLogic(_orderbookSnapshot);
            }

            await AddLogEntryAndNotify(_adaptiveChaseFeedback);

            // One-shot re-arm with an Infinite period. A null timer is skipped.
            _timer?.Change(GetNextTimerMillisecondInterval(), Timeout.Infinite);
        }
        catch (Exception ex)
        {
            // The handlers run in their own try, so a failure inside them cannot escape the async
            // void callback and bring down the process.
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
    /// Reacts to notifications that include at least one of this algo's orders. It records the
    /// latest terminal completion time for the lockout, passes the notification to the base
    /// handler, then runs a main-logic pass against the stored snapshot.
    /// </summary>
    protected override async Task OnOrders(SWOrderNotification incoming)
    {
        try
        {
            if (_disposed)
            {
                return;
            }

            if (!incoming.AddedOrUpdated.Any(o => o.SourceGuid == GetAlgoGuid()))
            {
                return;
            }

            // Max over nullable times ignores nulls and yields null when no terminal order is
            // present, so the stored time is only replaced, never cleared.
            var val = incoming.AddedOrUpdated.Where(o => o.OrderState == OrderState.Terminal).Select(o => o.OrderCompletionTimeSWUTC).Max();
            if (val is not null)
            {
                _lastCompleteFillTime = val;
            }

            // The base handler runs before the pass below.
            await base.OnOrders(incoming);
            await AlgoMainLogic();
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
    /// Book updates go through the base handler and then drive a pass with the new snapshot.
    /// Exceptions are only logged here; the algo-specific handler that clears prices is not called.
    /// </summary>
    protected async override Task OnOrderBook(OrderBookSnapshot obs)
    {
        try
        {
            if (_disposed)
            {
                return;
            }

            await base.OnOrderBook(obs);
            await AlgoMainLogic(obs);
        }
        catch (Exception ex)
        {
            await AddLogEntryAndNotify(ex);
        }
    }

    /// <summary>
    /// Places one good-till-cancel clip at the given price, capped and rounded by ApplyPriceCap.
    /// The size is random, between MinOrderSize and the smaller of MaxOrderSize and the unfilled
    /// part of the reserved-adjusted total. It skips while algo orders are in recon, after the
    /// final trade, or within two seconds of a sweep.
    /// </summary>
    private async Task PlaceRunOfTheMillLimitOrder(decimal price)
    {
        // Check if algo orders are in recon - if so, don't place new orders
        if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
        {
            await AddInfoLogEntryAndNotify($"There are algo orders in recon - this algo will not place new orders whilst we wait for recon.");
            return;
        }

        if (_finalTradeHasBeenPlacedSuccessfully)
        {
            return;
        }

        // Debounce: Skip if we already swept the book in the last 2 seconds
        if (_clock.UTCNow < _lastTimeBookWasSweptUtc.AddSeconds(2))
        {
            return;
        }

        // Worked example: reserved-adjusted total 9, filled 6 and MaxOrderSize 2 give min(3, 2) =
        // 2; with 8.5 filled the result is 0.5.
        var remainingVolume = Math.Min(Math.Abs(_adaptiveChaseFeedback.TotalVolumeLessReservedVolume) - Math.Abs(_adaptiveChaseFeedback.FilledVolume), _algoParams.MaxOrderSize);

        // We want to obfuscate our true order size. The below gives a random order size between the max and min order size.
        var amountToPlace = (decimal)System.Random.Shared.NextDouble() * (remainingVolume - _algoParams.MinOrderSize) + _algoParams.MinOrderSize;

        // With MinOrderSize 1, a remaining amount of 2 and NextDouble 0.25, the draw is 0.25 × (2
        // − 1) + 1 = 1.25 before rounding to the quantity step. When the remaining amount is below
        // MinOrderSize, the draw lands between the two values and the clamp below lifts it to
        // MinOrderSize.
        amountToPlace = InstrumentHelper.RoundToQuantityStepSize(_accountInstrumentAtCreation, amountToPlace);

        // Clamping after rounding keeps the final size within MinOrderSize and MaxOrderSize
        // whatever the rounding did.
        if (amountToPlace >= _algoParams.MaxOrderSize)
        {
            amountToPlace = _algoParams.MaxOrderSize;
        }
        else if (amountToPlace <= _algoParams.MinOrderSize)
        {
            amountToPlace = _algoParams.MinOrderSize;
        }

        // Sell clips carry a negative quantity.
        if (_algoParams.BuySell == BuySell.Sell)
        {
            amountToPlace = -1.0m * amountToPlace;
        }

        SWPlaceLimitOrder limitOrderRequest = new()
        {
            SourceGuid = GetAlgoGuid(),
            SymbolSW = _accountInstrumentAtCreation.SymbolSW,
            Quantity = amountToPlace,
            OrderSide = _algoParams.OrderSide,
            MarginMode = _accountInstrumentAtCreation.MarginMode
        };

        limitOrderRequest.Price = ApplyPriceCap(price);

        limitOrderRequest.TimeInForce = TimeInForce.GoodTillCancel;

        limitOrderRequest.PostOnly = _algoParams.PostOnly;

        if (_algoParams.ReduceOnly)
        {
            limitOrderRequest.ReduceOnly = true;
        }

        var feedback = await PlaceOrder(limitOrderRequest, limitOrderRequest.Price);

        await ProcessOrderPlacementFeedback(feedback);

        // Stamped whatever the placement outcome, so a failed placement still delays the next
        // clip.
        _lastTradeTime = _clock.UTCNow;
    }

    /// <summary>
    /// Caps the price at LimitPrice in the trader's favour, then rounds it to the price step: down
    /// for buys, up for sells. A buy at 101.2 with a limit of 101 becomes 101, and a sell at 99
    /// with a limit of 100 becomes 100. Without a limit, only the rounding applies.
    /// </summary>
    private decimal ApplyPriceCap(decimal uncappedPrice)
    {
        decimal cappedPrice = uncappedPrice;

        if (_algoParams.LimitPrice != null)
        {
            if (_algoParams.BuySell == BuySell.Buy)
            {
                cappedPrice = Math.Min(cappedPrice, _algoParams.LimitPrice.Value);
            }
            else
            {
                cappedPrice = Math.Max(cappedPrice, _algoParams.LimitPrice.Value);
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
    /// Sends whatever is still unfilled, measured against the full TotalOrderQuantity rather than
    /// the reserved-adjusted one, as a single order. While orders are in recon it stops the algo
    /// instead. It waits three seconds after the last trade and does nothing once a final trade has
    /// succeeded. It uses a market order where the instrument supports one, otherwise a
    /// good-till-cancel limit priced into the book.
    /// </summary>
    private async Task PlaceFinalTrade()
    {
        // Check if algo orders are in recon - if so, don't place final trade
        if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
        {
            await AddInfoLogEntryAndNotify($"There are algo orders in recon - this algo will not place the final trade whilst we wait for orders to be reconciled.");
            await Stop(AlgorithmStopReason.OrdersInRecon);
            return;
        }

        if (_lastTradeTime.AddSeconds(3) >= _clock.UTCNow)
        {
            return;
        }

        if (_finalTradeHasBeenPlacedSuccessfully)
        {
            return;
        }

        // Use absolute values for both buy and sell
        var remainingVolume = Math.Abs(_algoParams.TotalOrderQuantity) - Math.Abs(_adaptiveChaseFeedback.FilledVolume);

        // If nothing is left, or more than the total is filled, no final order is sent. Example: a
        // total of 10 with 8.3 filled leaves 1.7.
        if (remainingVolume <= 0)
        {
            return;
        }

        remainingVolume = InstrumentHelper.RoundQuantityStepSizeUp(_accountInstrumentAtCreation, remainingVolume);

        if (_algoParams.BuySell == BuySell.Sell)
        {
            remainingVolume = -1.0m * remainingVolume;
        }

        if (_accountInstrumentAtCreation.MarketOrdersSupported)
        {
            SWPlaceMarketOrder marketOrderRequest = new()
            {
                SourceGuid = GetAlgoGuid(),
                SymbolSW = _accountInstrumentAtCreation.SymbolSW,
                Quantity = remainingVolume,
                OrderSide = _algoParams.OrderSide,
                MarginMode = _accountInstrumentAtCreation.MarginMode
            };

            if (_algoParams.ReduceOnly)
            {
                marketOrderRequest.ReduceOnly = true;
            }

            // The last traded price is passed along as the reference price for the market order.
            var marketFeedback = await PlaceOrder(marketOrderRequest, _adaptiveChaseFeedback.LastPrice);

            await ProcessOrderPlacementFeedback(marketFeedback);

            _lastTradeTime = _clock.UTCNow;

            // Any failed feedback entry leaves the flag false, so a later pass may try the final
            // trade again.
            _finalTradeHasBeenPlacedSuccessfully = marketFeedback.All(f => f.TradeState == TradeState.Success);

            return;
        }

        decimal price;

        // The price comes from the last traded price, or else from the best bid in the current
        // snapshot, which is also used for sells. With neither available this throws, and the
        // caller's exception handler takes over.
        if (_adaptiveChaseFeedback.LastPrice is null)
        {
            var bbo = _orderbookSnapshot?.GetBBO();

            if (bbo is null || bbo.Bid is null)
            {
                throw new Exception("Unable to determine price for final trade of algo.");
            }

            price = bbo.Bid!.Value;
        }
        else
        {
            price = _adaptiveChaseFeedback.LastPrice.Value;
        }

        if (_algoParams.BuySell == BuySell.Buy)
        {
            price = InstrumentHelper.GetHighestIntoTheBookBuyPrice(_accountInstrumentAtCreation, price);
        }
        else
        {
            price = InstrumentHelper.GetLowestIntoTheBookSellPrice(_accountInstrumentAtCreation, price);
        }

        SWPlaceLimitOrder limitOrderRequest = new()
        {
            SourceGuid = GetAlgoGuid(),
            SymbolSW = _accountInstrumentAtCreation.SymbolSW,
            Quantity = remainingVolume,
            OrderSide = _algoParams.OrderSide,
            MarginMode = _accountInstrumentAtCreation.MarginMode,
            Price = price,
            TimeInForce = TimeInForce.GoodTillCancel,
            PostOnly = _algoParams.PostOnly
        };

        if (_algoParams.ReduceOnly)
        {
            limitOrderRequest.ReduceOnly = true;
        }

        var feedback = await PlaceOrder(limitOrderRequest, limitOrderRequest.Price);

        await ProcessOrderPlacementFeedback(feedback);

        _lastTradeTime = _clock.UTCNow;

        _finalTradeHasBeenPlacedSuccessfully = feedback.All(f => f.TradeState == TradeState.Success);
    }

    /// <summary>
    /// There are three ways to count as finished. Generally, the filled amount must reach the full
    /// TotalOrderQuantity. For one exchange's perpetuals, reaching the reserved-adjusted total is
    /// enough, so no final trade is needed there. For another exchange's perpetual buys, a
    /// successful final trade is enough. Example: total 10, reserved-adjusted 9, filled 9.1
    /// finishes only under the first exchange-specific rule.
    /// </summary>
    private bool AdaptiveChaseIsFinished()
    {
        var bybitFinishCondition = ((ExecutionAlgoParameters)_algoParams).ApiKeyDTO.ExchangeName == ExchangeName.Bybit &&
                                 _accountInstrumentAtCreation.InstrumentKind == InstrumentKind.Perpetual &&
                                 Math.Abs(_adaptiveChaseFeedback.FilledVolume) >= Math.Abs(_adaptiveChaseFeedback.TotalVolumeLessReservedVolume);

        var huobiFinishCondition = ((ExecutionAlgoParameters)_algoParams).ApiKeyDTO.ExchangeName == ExchangeName.HTX &&
                                    _accountInstrumentAtCreation.InstrumentKind == InstrumentKind.Perpetual &&
                                    _algoParams.BuySell == BuySell.Buy && // this condition is here as a short circuit for the sell side.
                                    _finalTradeHasBeenPlacedSuccessfully;

        var generalFinishCondition = Math.Abs(_adaptiveChaseFeedback.FilledVolume) >= Math.Abs(_algoParams.TotalOrderQuantity);

        return (bybitFinishCondition || huobiFinishCondition || generalFinishCondition);
    }

    /// <summary>
    /// Null arithmetic does the gating: with no completed order yet, or no LockoutPeriod, the sum
    /// is null and trading is allowed. With a completion at T and a 30-second lockout, passes
    /// before T + 30 s return early.
    /// </summary>
    private bool IsInLockOutPeriod()
    {
        var utcNow = _clock.UTCNow;

        var lockoutEndTimeNullable = _lastCompleteFillTime + _algoParams.LockoutPeriod;

        if (lockoutEndTimeNullable is null)
        {
            return false;
        }

        return utcNow < lockoutEndTimeNullable.Value;
    }

    /// <summary>
    /// The Completed guard makes this run only once. After the timer is disarmed and a 100 ms
    /// pause, the state, end time and cleared prices are published, and only then are the remaining
    /// orders cancelled.
    /// </summary>
    private async Task TerminateAdaptiveChase()
    {
        if (_algoInfoBase.State != AlgorithmState.Completed)
        {
            // The timer is stopped before the state becomes Completed, so no new tick starts during
            // termination. Open orders are cancelled last.
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);

            await Task.Delay(100);

            _algoInfoBase.State = AlgorithmState.Completed;
            _algoInfoBase.EndedUTC = _clock.UTCNow;

            await AddLogEntryAndNotify(_algoInfoBase);

            _adaptiveChaseFeedback.BestPrice = null;
            _adaptiveChaseFeedback.ReferencePrice = null;

            await AddLogEntryAndNotify(_adaptiveChaseFeedback);

            await CancelAllOpenOrdersInternal();
        }
    }

    /// <summary>
    /// Throttle timestamp for the activation-price message. It is read and written with SWDateTime
    /// rather than the injected clock.
    /// </summary>
    private DateTime _lastTimePriceRangeMessageWasLogged = DateTime.MinValue;

    /// <summary>
    /// Gate for ActivationPrice; with none set, every pass may trade. Buys need the best bid at or
    /// above it and sells need the best offer at or below it; for example, a buy activation of 100
    /// blocks while the bid is 99.9. A missing BBO also blocks. The reason is logged at most once
    /// per ten seconds, but false is returned on every blocked pass.
    /// </summary>
    private async Task<bool> IsWithinPriceRangeToTrade(OrderBookSnapshot obs)
    {
        if (_algoParams.ActivationPrice is null)
        {
            return true;
        }

        var bbo = obs.GetBBO();

        string errorMessage = string.Empty;

        if (bbo == null)
        {
            errorMessage = $"BBO is not set yet. Adaptive Chase algo will not place order.";
        }
        else if (_algoParams.BuySell == BuySell.Buy && bbo.Bid < _algoParams.ActivationPrice!.Value)
        {
            errorMessage = $"You've set an activation price on the Adaptive Chase Algo. Currently, best bid is lower than that activation price. The algo will not place an order at this point in time: it is programmed to start buying above the activation price.";
        }
        else if (_algoParams.BuySell == BuySell.Sell && bbo.Offer > _algoParams.ActivationPrice!.Value)
        {
            errorMessage = $"You've set an activation price on the Adaptive Chase Algo. Currently, best offer is higher than that activation price. The algo will not place an order at this point in time: it is programmed to start selling below the activation price.";
        }

        if (!string.IsNullOrEmpty(errorMessage))
        {
            if (SWDateTime.UTCNow > _lastTimePriceRangeMessageWasLogged.AddSeconds(10))
            {
                await AddInfoLogEntryAndNotify(errorMessage);
                _lastTimePriceRangeMessageWasLogged = SWDateTime.UTCNow;
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Clearing the reference price makes the next main-logic pass that finds open clips cancel
    /// them all and restart the chase from the current touch.
    /// </summary>
    protected override Task AlgoSpecificExceptionHandling(Exception ex)
    {
        _adaptiveChaseFeedback.BestPrice = null;
        _adaptiveChaseFeedback.ReferencePrice = null;

        return AddLogEntryAndNotify(_adaptiveChaseFeedback);
    }

    /// <summary>
    /// Clears best and reference prices and publishes the feedback, the same reset the exception
    /// handler performs.
    /// </summary>
    protected virtual Task AlgoSpecificStopWork(Exception ex)
    {
        _adaptiveChaseFeedback.BestPrice = null;
        _adaptiveChaseFeedback.ReferencePrice = null;

        return AddLogEntryAndNotify(_adaptiveChaseFeedback);
    }

    /// <summary>
    /// Refuses disposal while Working: a warning is logged on a background task whose own failures
    /// are swallowed, and base disposal is skipped. Any other state disposes normally.
    /// </summary>
    public override void Dispose()
    {
        AlgorithmState disposalBlockState = AlgorithmState.Working;
        if (_algoInfoBase.State == disposalBlockState)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await AddWarningLogEntryAndNotify($"Cannot Dispose of {_algoInfoBase.AlgoName} Algo when it is in a '{disposalBlockState}' state. " +
                                                      $"Please stop it or wait for completion, then try again.");
                }
                catch (Exception)
                {
                }
            });

            return;
        }

        base.Dispose();
    }
    #endregion
}
