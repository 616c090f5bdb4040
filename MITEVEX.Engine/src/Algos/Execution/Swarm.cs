/*
 * Runs a swarm execution as a session algo: Create fixes the whole list of clip quantities up
 * front, and ConstructAlgoFromSerialisedFileContents rebuilds an algo from a persisted snapshot. A
 * one-shot timer drives Timer_Tick, which sends the next clip as a market order, advances the clip
 * counter, and either reschedules itself by the orders-per-second gap or marks the algo Completed
 * once every clip has gone. The semaphore keeps ticks from overlapping.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Execution
{
    /// <summary>
    /// Fragments a large order into market clips and sends them as fast as the orders-per-second
    /// setting allows, without waiting for earlier clips to fill.
    /// </summary>
    public class Swarm : SessionAlgoBase<SwarmParams, SwarmFeedbackDTO, AlgoExpectations>
    {
        /// <summary>
        /// Typed view of the base feedback field; the constructor and the reload path both store a
        /// SwarmFeedback there.
        /// </summary>
        private Models.SwarmFeedback _swarmFeedback => (Models.SwarmFeedback)_algoFeedbackBase;
        /// <summary>
        /// Clip sizes worked out once in Create, with zeros removed; ticks send them in list order.
        /// </summary>
        private List<decimal> _clipQuantities = new();
        /// <summary>
        /// Index of the next clip to send; reaching the list's length ends the algo.
        /// </summary>
        private int _clipsSent;
        /// <summary>
        /// Keeps one tick in the main logic at a time.
        /// </summary>
        private readonly SemaphoreSlim _mainLogicSemaphore = new(1, 1);

        public Swarm(ILogger logger, IClock clock, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper)
            : base(logger, clock, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            // A new algo gets fresh feedback tied to its guid; the reload path takes its feedback
            // from the persisted record.
            _algoFeedbackBase = new Models.SwarmFeedback(clock, GetAlgoGuid());
            // While any of this algo's orders are in reconciliation, ticks send no clips.
            AlgoShouldStopWhenReconFails = true;
        }

        public Swarm(ILogger logger, IClock clock, string serialisedAlgo, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper)
            : base(logger, clock, serialisedAlgo, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            AlgoShouldStopWhenReconFails = true;
        }

        /// <summary>
        /// Returns at once with a single error when the parameters are the wrong type or the
        /// instrument lookup fails; otherwise collects every problem. Market order support is
        /// required because every clip is sent as a market order.
        /// </summary>
        public static async Task<List<ValidationFeedback>> Validate(ExecutionAlgoParameters prms, ExecutionAlgoHelper executionAlgoHelper, OrderCreationSource orderCreationSource)
        {
            var feedback = new List<ValidationFeedback>();
            if (prms is not SwarmParams typedParams)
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
            feedback.AddRange(await DefaultAlgoValidation(ExecutionAlgoName.Swarm, prms, executionAlgoHelper, orderCreationSource, accountInstrument));
            feedback.AddRange(IndividualClipSizeAlgoValidation(prms, typedParams.IndividualOrderQuantity, accountInstrument));
            if (!accountInstrument.MarketOrdersSupported)
            {
                feedback.Add(new ValidationFeedback { PropertyName = "AccountInstrument", Message = "This instrument does not support market orders. Please try another instrument.", ValidationFeedbackType = ValidationFeedbackType.Error });
            }
            if (typedParams.OrdersPerSecond <= 0)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.OrdersPerSecond), Message = "OrdersPerSecond must be greater than zero.", ValidationFeedbackType = ValidationFeedbackType.Error });
            }
            // SizeVariability feeds the clip-size calculation in Create and must lie between 0 and
            // 0.5.
            if (typedParams.SizeVariability is < 0 or > 0.5m)
            {
                feedback.Add(new ValidationFeedback { PropertyName = nameof(typedParams.SizeVariability), Message = "SizeVariability must be between zero and 50%.", ValidationFeedbackType = ValidationFeedbackType.Error });
            }
            return feedback;
        }

        /// <summary>
        /// Looks up the instrument, sets up the info, refuses a second create and validates before
        /// changing any algo state. Failures after the lookup are logged, handled and returned as
        /// failure feedback, with the event logger disposed.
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
                SetupAlgoInfoOnCreation(prms, ExecutionAlgoName.Swarm, _clock.UTCNow, creationSource, _accountInstrumentAtCreation.SymbolExchange);
                // Anything but Created means Create has already run for this algo.
                if (_algoInfoBase.State != AlgorithmState.Created)
                {
                    string errorMessage = $"Cannot create {_algoInfoBase.AlgoName} Algo more than once.";
                    await AddWarningLogEntryAndNotify(errorMessage);
                    return new AlgoCreationFeedback(new Exception(errorMessage));
                }
                // Only feedback above Warning level stops creation; the first message is thrown to
                // the catch below.
                var validationErrors = (await Validate(prms, _executionAlgoHelper, creationSource)).Where(f => f.ValidationFeedbackType > ValidationFeedbackType.Warning).ToList();
                if (validationErrors.Count > 0)
                {
                    throw new Exception(validationErrors[0].Message);
                }
                _algoParams = (SwarmParams)prms;
                CreateAlgoEventLogger();
                // Buys round down to the quantity step and sells round up; without a step size the
                // quantity stays as given.
                if (_accountInstrumentAtCreation.QuantityStepSize.HasValue)
                {
                    _algoParams.TotalOrderQuantity = _algoParams.BuySell == BuySell.Buy
                        ? InstrumentHelper.RoundQuantityStepSizeDown(_accountInstrumentAtCreation, _algoParams.TotalOrderQuantity)
                        : InstrumentHelper.RoundQuantityStepSizeUp(_accountInstrumentAtCreation, _algoParams.TotalOrderQuantity);
                }
                // NumberOfClips is floored at one, and zero-sized clips are dropped, so fewer
                // orders than requested may be sent.
                _clipQuantities = GetCorrectlyFormattedClipQuantities(_algoParams.SizeVariability, Math.Max(1, _algoParams.NumberOfClips), _accountInstrumentAtCreation).Where(q => q != 0).ToList();
                // Totals come from the clip list, not the parameters, so they match what the ticks
                // will actually send.
                _swarmFeedback.TotalNumberOfOrdersToPlace = _clipQuantities.Count;
                _swarmFeedback.TotalVolumeToPlace = _clipQuantities.Sum();
                _dataCaptureAndFeedbackTimer = new Timer(DataCaptureAndFeedback_Timer_Tick);
                // Created unscheduled; the tick runs only once something sets its due time.
                _timer = new Timer(Timer_Tick);
                await SetUserCurrencyTotalOrderAmountAtCreation();
                await _executionAlgoManager.AddAlgo(this);
                _algoInfoBase.State = AlgorithmState.Ready;
                await AddLogEntryAndNotify(_algoInfoBase);
                await AddLogEntryAndNotify(_swarmFeedback, true, false);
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
        /// Rebuilds from the persisted form; the info is marked dirty only when its state is
        /// changed below.
        /// </summary>
        protected override void ConstructAlgoFromSerialisedFileContents(string serialisedAlgo)
        {
            var persisted = SWSerializer.Deserialize<PersistedAlgo<SwarmParams, SwarmFeedbackDTO, AlgoExpectations>>(serialisedAlgo);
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
            _algoFeedbackBase = new Models.SwarmFeedback(_clock, persisted.AlgoFeedback);
            _algoExpectations = persisted.AlgoExpectationsBase;
            _accountInstrumentAtCreation = persisted.AccountInstrumentAtCreation;
            _cachedLogs = persisted.RecentAlgoLogs;
            // A missing snapshot list is treated as empty.
            _feedbackSnapshots.AddRange(persisted.AlgoFeedbackSnapshots ?? new());
            _uniqueOrderIds = persisted.AlgoInfo.UniqueOrderIds;
            _wasLoadedFromCache = true;
        }

        public override SwarmFeedbackDTO GetFeedback() => _swarmFeedback.GetDTO();

        /// <summary>
        /// One clip per tick, the ticks spaced to the orders-per-second setting.
        /// </summary>
        protected override long GetNextTimerMillisecondInterval(bool firstRequest = false)
            => firstRequest ? 0 : Math.Max(1, 1000 / Math.Max(1, _algoParams.OrdersPerSecond));

        /// <summary>
        /// Runs on the timer thread as async void, so every exception is caught here and one thrown
        /// by the handlers is swallowed. An exception before the reschedule leaves the timer
        /// unscheduled, since it fires again only when Change is called.
        /// </summary>
        private async void Timer_Tick(object? state)
        {
            await _mainLogicSemaphore.WaitAsync();
            try
            {
                // A tick arriving after completion does nothing.
                if (IsInCompletedState())
                {
                    return;
                }
                RaiseExceptionIfAlgoIsNotInExpectedState(AlgorithmState.Running);
                RaiseExceptionIfAccountOrSWExchangeIsNull(out _);
                if (_algoParams.ReduceOnly)
                {
                    await StopReduceOnlyAlgoIfNecessary();
                }
                // In recon no clip is sent, yet the tick still reschedules below.
                if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
                {
                    await AddInfoLogEntryAndNotify("There are algo orders in recon - this algo will not place new orders whilst we wait for recon.");
                }
                else if (_clipsSent < _clipQuantities.Count)
                {
                    // Each clip goes out as a plain market order with no price cap, using the
                    // stored quantity as is.
                    var order = new SWPlaceMarketOrder
                    {
                        SymbolSW = _accountInstrumentAtCreation!.SymbolSW,
                        Quantity = _clipQuantities[_clipsSent],
                        OrderSide = _algoParams.OrderSide,
                        MarginMode = _accountInstrumentAtCreation.MarginMode,
                        ReduceOnly = _algoParams.ReduceOnly,
                    };
                    // Advanced before the order is placed, so a placement that throws does not
                    // send the same clip again on a later tick.
                    _clipsSent++;
                    // The last price is passed as the reference, since a market order carries no
                    // price of its own.
                    await ProcessOrderPlacementFeedback(await PlaceOrder(order, _swarmFeedback.LastPrice));
                }
                // Completion follows the last send at once; with an empty clip list the first tick
                // completes the algo.
                if (_clipsSent >= _clipQuantities.Count)
                {
                    _algoInfoBase.State = AlgorithmState.Completed;
                    _algoInfoBase.EndedUTC = _clock.UTCNow;
                    await AddLogEntryAndNotify(_algoInfoBase);
                }
                else
                {
                    // Example: OrdersPerSecond 3 gives 1000 / 3 = 333 ms by integer division; 2000
                    // per second gives 0, which is floored to 1 ms.
                    _timer?.Change(GetNextTimerMillisecondInterval(), Timeout.Infinite);
                }
                // Logged on every tick that gets this far, including the final one.
                await AddLogEntryAndNotify(_swarmFeedback, true, false);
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
                // Released on every path, including the early return after completion.
                _mainLogicSemaphore.Release();
            }
        }
    }
}
