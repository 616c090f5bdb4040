/*
 * Runs an iceberg execution algo that splits a total quantity into clips and sends them one at a
 * time as IOC limit orders at a fixed limit price. Create validates the parameters, rounds the
 * quantity and price to the instrument, builds the clip list and registers the algo as Ready.
 * After that, a self-rescheduling timer and this algo's order notifications both drive
 * AlgoMainLogic. A semaphore lets only one pass run at a time. Each pass places the next clip once
 * every earlier order has completed, and the algo marks itself Completed when the clip count or
 * the total volume is reached.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Algos.Execution.Models;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace MITEVEX.Engine.Algos.Execution
{
    public class Iceberg : SessionAlgoBase<IcebergParams, IcebergFeedbackDTO, AlgoExpectations>
    {
        protected Models.IcebergFeedback _icebergFeedback => (Models.IcebergFeedback)_algoFeedbackBase;
        /// <summary>
        /// Count of SubmitOrder calls that reached PlaceOrder; it also serves as the index of the
        /// next clip in _tradeQuantities.
        /// </summary>
        private int _numberOfOrderPlacements;
        /// <summary>
        /// Extra orders beyond one that single placements produced, so ShouldPlaceOrder waits for
        /// those orders to complete as well.
        /// </summary>
        private int _numberOfExtraOrderEntries;
        /// <summary>
        /// Per-clip quantities built in SetupTradeQuantities and read in order by GetNextTradeSize.
        /// </summary>
        private List<decimal> _tradeQuantities = new List<decimal>();
        /// <summary>
        /// Initial count 1, so passes started by the timer and by OnOrders never overlap.
        /// </summary>
        private SemaphoreSlim _mainLogicSemaphore = new SemaphoreSlim(1);
        public Iceberg (
            ILogger logger,
            IClock clock,
            ServicePackages.AlgosServicePackage algosServicePackage,
            ExecutionAlgoManager executionAlgoManager,
            ExecutionAlgoHelper executionAlgoHelper)
            : base(logger, clock, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            _algoFeedbackBase = new Models.IcebergFeedback(clock, GetAlgoGuid());
            // With this set, SubmitOrder sends nothing while any of this algo's orders are in
            // recon.
            AlgoShouldStopWhenReconFails = true;
        }
        public Iceberg(
            ILogger logger,
            IClock clock,
            string serialisedAlgo,
            ServicePackages.AlgosServicePackage algosServicePackage,
            ExecutionAlgoManager executionAlgoManager,
            ExecutionAlgoHelper executionAlgoHelper)
            : base(logger, clock, serialisedAlgo, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            AlgoShouldStopWhenReconFails = true;
        }
        /// <summary>
        /// Returns on the first error when the cast or the instrument lookup fails; otherwise it
        /// collects every rule's feedback. A null prms casts to null and then fails in the
        /// instrument lookup, which is reported as an error.
        /// </summary>
        public async static Task<List<ValidationFeedback>> Validate(ExecutionAlgoParameters prms, ExecutionAlgoHelper executionAlgoHelper, WebService.Models.OrderCreationSource orderCreationSource)
        {
            List<ValidationFeedback> feedback = new List<ValidationFeedback>();
            IcebergParams typedParams;
            try
            {
                typedParams = (IcebergParams)prms;
            }
            catch (Exception)
            {
                feedback.Add(new ValidationFeedback() { PropertyName = "prms", Message = "Could not cast prms into the correct type. Are you passing the correct object?", ValidationFeedbackType = ValidationFeedbackType.Error });
                return feedback;
            }
            AccountInstrumentDTO accountInstrument;
            try
            {
                accountInstrument = executionAlgoHelper.GetAccountInstrument(prms.ApiKeyDTO.UniqueId, prms.SymbolSW);
            }
            catch (Exception ex)
            {
                feedback.Add(new ValidationFeedback() { PropertyName = "prms", Message = ex.Message, ValidationFeedbackType = ValidationFeedbackType.Error });
                return feedback;
            }
            // The shared validation sees the caller's source with
            // SourceAllowsTradingWhileSeedMinutesNotPassed added.
            feedback.AddRange(await DefaultAlgoValidation(ExecutionAlgoName.Iceberg, prms, executionAlgoHelper, orderCreationSource | WebService.Models.OrderCreationSource.SourceAllowsTradingWhileSeedMinutesNotPassed, accountInstrument));
            feedback.AddRange(IndividualClipSizeAlgoValidation(prms, typedParams.IndividualOrderQuantity, accountInstrument));
            // A null SizeVariability skips these checks; values from 0 through 0.5 inclusive pass.
            if (typedParams.SizeVariability != null)
            {
                if (typedParams.SizeVariability < 0)
                {
                    feedback.Add(new ValidationFeedback() { PropertyName = nameof(typedParams.SizeVariability), Message = $"SizeVariability cannot be negative.", ValidationFeedbackType = ValidationFeedbackType.Error });
                }
                if (typedParams.SizeVariability > 0.5m)
                {
                    feedback.Add(new ValidationFeedback() { PropertyName = nameof(typedParams.SizeVariability), Message = $"SizeVariability must be less than 50%.", ValidationFeedbackType = ValidationFeedbackType.Error });
                }
            }

            return feedback;
        }
        public override async Task<AlgoCreationFeedback> Create(
            ExecutionAlgoParameters prms,
            WebService.Models.OrderCreationSource creationSource)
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
                // Runs before the state check, and the check below refuses any algo whose state is
                // not Created after this setup.
                SetupAlgoInfoOnCreation(prms, ExecutionAlgoName.Iceberg, _clock.UTCNow, creationSource, _accountInstrumentAtCreation.SymbolExchange);
                if (_algoInfoBase.State != AlgorithmState.Created)
                {
                    string errorMessage = $"Cannot create {_algoInfoBase.AlgoName.ToString()} Algo more than once.";
                    await AddWarningLogEntryAndNotify(errorMessage);
                    return new AlgoCreationFeedback(new Exception(errorMessage));
                }
                // Info-level entries are ignored; the first remaining message is thrown and
                // handled by the outer catch.
                var feedbackValidationResults = (await Validate(prms, _executionAlgoHelper, creationSource)).Where(f => f.ValidationFeedbackType != ValidationFeedbackType.Info).ToList();
                if (feedbackValidationResults.Count > 0)
                {
                    throw new Exception(feedbackValidationResults.FirstOrDefault()?.Message ?? "null");
                }
                _algoParams = (IcebergParams)prms;
                CreateAlgoEventLogger();
                // Rounds the total down to the quantity step only when the instrument defines one.
                if (_accountInstrumentAtCreation.QuantityStepSize.HasValue)
                {
                    _algoParams.TotalOrderQuantity = InstrumentHelper.RoundQuantityStepSizeDown(_accountInstrumentAtCreation, _algoParams.TotalOrderQuantity);
                }
                // Convert.ToInt32 rounds to the nearest integer, with ties going to even. For
                // example, a total of 10 and clips of 3 give 3.33, which becomes 3 orders. A total
                // of 10 and clips of 4 give 2.5, which becomes 2.
                _icebergFeedback.TotalNumberOfOrdersToPlace = Convert.ToInt32(_algoParams.TotalOrderQuantity / _algoParams.IndividualOrderQuantity);
                // Buys round the limit down and sells round it up, so the stored price is never
                // worse for the user than the one requested.
                _algoParams.LimitPrice = _algoParams.BuySell == BuySell.Buy ? InstrumentHelper.RoundPriceStepSizeDown(_accountInstrumentAtCreation, _algoParams.LimitPrice) : InstrumentHelper.RoundPriceStepSizeUp(_accountInstrumentAtCreation, _algoParams.LimitPrice);
                // Must run after TotalNumberOfOrdersToPlace is set, because the clip list is built
                // from that count.
                SetupTradeQuantities();
                // Both timers are created without a due time, so nothing runs until they are
                // started elsewhere.
                _dataCaptureAndFeedbackTimer = new Timer(DataCaptureAndFeedback_Timer_Tick);
                _timer = new Timer(Timer_Tick);

                // The volume target is the sum of the generated clips rather than
                // TotalOrderQuantity, so the volume checks compare against what is actually sent.
                _icebergFeedback.TotalVolumeToPlace = _tradeQuantities.Sum();
                await SetUserCurrencyTotalOrderAmountAtCreation();

                await _executionAlgoManager.AddAlgo(this);

                _algoInfoBase.State = AlgorithmState.Ready;
                await AddLogEntryAndNotify(_algoInfoBase);
                await AddLogEntryAndNotify(_icebergFeedback, true, false);
                return new AlgoCreationFeedback(GetAlgoGuid().ToString());
            }
            catch (Exception ex)
            {
                // Any failure is handled the same way as in the main path, the next-size feedback
                // is cleared, and the event logger is disposed before the error is returned.
                await HandleExceptionInMainCodePath(ex);
                await AlgoSpecificExceptionHandling(ex);
                DisposeAlgoEventLogger();
                return new AlgoCreationFeedback(ex);
            }
        }

        /// <summary>
        /// Restores the algo from its persisted form. An algo saved as Started comes back as
        /// UserStopped, so it does not appear to be running after the reload.
        /// </summary>
        protected override void ConstructAlgoFromSerialisedFileContents(string serialisedAlgo)
        {
            var deserializedObject = SWSerializer.Deserialize<PersistedAlgo<IcebergParams, IcebergFeedbackDTO, AlgoExpectations>>(serialisedAlgo);
            if (deserializedObject == null ||
                deserializedObject.AlgoInfo == null)
            {
                throw new Exception($"Failed to deserialize {GetType().Name} algo.");
            }
            try
            {
                _algoInfoBase = new InternalAlgoInfo(_clock, deserializedObject.AlgoInfo.AlgoGuid, deserializedObject.AlgoInfo);
                if (_algoInfoBase.State == AlgorithmState.Started)
                {
                    _algoInfoBase.State = AlgorithmState.UserStopped;
                }
                _algoParams = deserializedObject.AlgoParams;
                _algoFeedbackBase = new Models.IcebergFeedback(_clock, deserializedObject.AlgoFeedback);
                _algoExpectations = deserializedObject.AlgoExpectationsBase;
                _accountInstrumentAtCreation = deserializedObject.AccountInstrumentAtCreation;
                _cachedLogs = deserializedObject.RecentAlgoLogs;
                _feedbackSnapshots.AddRange(deserializedObject.AlgoFeedbackSnapshots);
                _uniqueOrderIds = deserializedObject.AlgoInfo.UniqueOrderIds;
                _wasLoadedFromCache = true;
            }
            catch (Exception)
            {
                _logger.Warn($"Failed to construct {GetType().Name} algo from serialised file contents.");
                throw;
            }
        }

        public override IcebergFeedbackDTO GetFeedback()
        {
            return _icebergFeedback.GetDTO();
        }

        /// <summary>
        /// Clears the pending clip size so that published feedback shows no next order once the
        /// algo is stopped.
        /// </summary>
        protected override Task AlgoSpecificStopWork()
        {
            _icebergFeedback.NextOrderPlacementSize = null;
            return AddLogEntryAndNotify(_icebergFeedback, true, false);
        }

        /// <summary>
        /// Same cleanup as the stop path, used after any exception in the main flow.
        /// </summary>
        protected override Task AlgoSpecificExceptionHandling(Exception ex)
        {
            _icebergFeedback.NextOrderPlacementSize = null;
            return AddLogEntryAndNotify(_icebergFeedback, true, false);
        }

        /// <summary>
        /// The first tick fires at once; later ticks follow at 2-second intervals.
        /// </summary>
        protected override long GetNextTimerMillisecondInterval(bool firstRequest = false)
        {
            if (firstRequest)
            {
                return 0;
            }
            return 2000;
        }

        /// <summary>
        /// One-shot timer callback. The next tick is scheduled only after the main logic finishes,
        /// so ticks cannot queue up. Exceptions are handled here because nothing can observe an
        /// exception that leaves an async void method.
        /// </summary>
        private async void Timer_Tick(Object state)
        {
            try
            {
                await AlgoMainLogic();
                _timer?.Change(GetNextTimerMillisecondInterval(), Timeout.Infinite);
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
        /// Order of each pass: leave if already completed, require Started, apply reduce-only
        /// checks, maybe place one clip, then either finish or publish the next clip size.
        /// </summary>
        private async Task AlgoMainLogic()
        {
            await _mainLogicSemaphore.WaitAsync();
            try
            {
                // Returning here still reaches the finally block, so the semaphore is released.
                if (IsInCompletedState())
                {
                    return;
                }

                RaiseExceptionIfAlgoIsNotInExpectedState(AlgorithmState.Started);
                RaiseExceptionIfAccountOrSWExchangeIsNull(out SWExchangeBase swExchange);

                if (_algoParams.ReduceOnly)
                {
                    await StopReduceOnlyAlgoIfNecessary();
                }

                if (ShouldPlaceOrder())
                {
                    await SubmitOrder();
                }

                if (StoppingConditionMet())
                {
                    await KillIceberg();
                }
                else
                {
                    // GetNextTradeSize throws when no clip is left; that exception is caught below
                    // and goes through the normal exception handling.
                    _icebergFeedback.NextOrderPlacementSize = GetNextTradeSize();
                }

                await AddLogEntryAndNotify(_icebergFeedback, true, false);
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
                _mainLogicSemaphore?.Release();
            }
        }

        /// <summary>
        /// Ignores notifications that contain none of this algo's orders. For the rest, the base
        /// class updates its order state first, and then a pass runs so the next clip can go out
        /// without waiting for the timer.
        /// </summary>
        protected async override Task OnOrders(SWOrderNotification incoming)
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

        private async Task SubmitOrder()
        {
            // Returns before the placement counter changes, so the same clip is tried again on a
            // later pass.
            if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
            {
                await AddInfoLogEntryAndNotify($"There are algo orders in recon - this algo will not place new orders whilst we wait for recon.");
                return;
            }
            // With IOC, each clip fills what it can at the limit price right away and stops being
            // active, which lets the completed-order count catch up.
            var orderData = new SWPlaceLimitOrder
            {
                SourceGuid = GetAlgoGuid(),
                SymbolSW = _accountInstrumentAtCreation.SymbolSW,
                Quantity = GetNextTradeSize(),
                OrderSide = _algoParams.OrderSide,
                MarginMode = _accountInstrumentAtCreation.MarginMode,
                TimeInForce = TimeInForce.IOC,
                Price = _algoParams.LimitPrice
            };
            if (_algoParams.ReduceOnly)
            {
                orderData.ReduceOnly = true;
            }
            // Incremented before placing, so the GetNextTradeSize call later in the same pass
            // already points at the following clip. With 3 clips, after the first placement the
            // count is 1 and the next size is clip index 1.
            _numberOfOrderPlacements++;
            var placeOrderFeedback = await PlaceOrder(orderData, orderData.Price);
            // More than one feedback entry means one request became several orders. Three entries
            // raise both the target count and the extra entries by 2.
            if (placeOrderFeedback.Count > 1)
            {
                _icebergFeedback.TotalNumberOfOrdersToPlace += placeOrderFeedback.Count - 1;
                _numberOfExtraOrderEntries += placeOrderFeedback.Count - 1;
            }

            await ProcessOrderPlacementFeedback(placeOrderFeedback);
        }

        /// <summary>
        /// Finishes on either the order count or the volume. Volumes are compared by absolute value
        /// so that the sign of the volume does not matter.
        /// </summary>
        private bool StoppingConditionMet()
        {
            return _icebergFeedback.TotalNumberOfOrdersPlaced >= _icebergFeedback.TotalNumberOfOrdersToPlace || Math.Abs(_icebergFeedback.VolumePlaced) >= Math.Abs(_icebergFeedback.TotalVolumeToPlace);
        }

        /// <summary>
        /// The state check prevents a second completion. The timer is stopped before the state
        /// changes so that no further tick schedules another pass.
        /// </summary>
        private async Task KillIceberg()
        {
            if (_algoInfoBase.State != AlgorithmState.Completed)
            {
                _timer?.Change(Timeout.Infinite, Timeout.Infinite);
                await Task.Delay(500);
                _algoInfoBase.State = AlgorithmState.Completed;
                _algoInfoBase.EndedUTC = _clock.UTCNow;
                _icebergFeedback.NextOrderPlacementSize = null;
                await AddLogEntryAndNotify(_algoInfoBase);
                await AddLogEntryAndNotify(_icebergFeedback, true, false);
            }
        }

        private bool ShouldPlaceOrder()
        {
            // Once the whole clip volume has been placed, nothing more is sent, even if the order
            // count has not yet reached its target.
            if (Math.Abs(_icebergFeedback.VolumePlaced) >= Math.Abs(_icebergFeedback.TotalVolumeToPlace))
            {
                return false;
            }
            // The completed count is below the expected entries while any placed clip is still
            // active, and no new clip is sent until it catches up.
            if (CompletedOrderCount() < _numberOfOrderPlacements + _numberOfExtraOrderEntries)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Inactive orders still tracked in _orders plus the ids of completed unfilled orders that
        /// were removed. For example, 2 inactive orders and 1 removed id give 3.
        /// </summary>
        private int CompletedOrderCount()
        {
            return _orders.ValuesList.Count(o => o.IsActive == false) + _removedCompletedUnfilledOrderIds.Count;
        }

        /// <summary>
        /// Guards the index into _tradeQuantities so the method throws a clear exception instead of
        /// an index error.
        /// </summary>
        private decimal GetNextTradeSize()
        {
            if (_numberOfOrderPlacements >= _tradeQuantities.Count)
            {
                throw new Exception($"Unable to get next trade volume - {_algoInfoBase.AlgoName.ToString()} algo in invalid internal state.");
            }
            return _tradeQuantities[_numberOfOrderPlacements];
        }

        private void SetupTradeQuantities()
        {
            _tradeQuantities = GetCorrectlyFormattedClipQuantities(_algoParams.SizeVariability, _icebergFeedback.TotalNumberOfOrdersToPlace, _accountInstrumentAtCreation).ToList();
        }

        /// <summary>
        /// Refuses to dispose a Started algo. The warning is posted on a background task whose
        /// exceptions are dropped, and the method returns without calling base.Dispose.
        /// </summary>
        public override void Dispose()
        {
            AlgorithmState state = AlgorithmState.Started;
            if (_algoInfoBase.State == state)
            {
                Task.Run(async () =>
                {
                    try
                    {
                        await AddWarningLogEntryAndNotify($"Cannot Dispose of {(_algoInfoBase.AlgoName.ToString())} Algo when it is in a '{state.ToString()}' state. Please stop it or wait for completion, then try again.");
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
