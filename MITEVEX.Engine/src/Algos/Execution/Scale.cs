/*
 * Plans and runs a scale execution algo that spreads a total quantity over a ladder of limit
 * orders between a lower and an upper price. GetTradeQuantitiesAndPrices builds two parallel
 * arrays, one of quantities and one of prices in ascending price order. Create validates the
 * parameters, stores these arrays in the working lists and the expectations, and registers the
 * algo; the serialised constructor rebuilds the same lists from the stored expectations. In normal
 * mode the timer places every level in one batch. In off-book mode the timer and OnOrders each
 * place one level at a time, only after the previous order has stopped being active, and a
 * semaphore keeps those passes from running concurrently.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Algos.Execution.Models;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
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
using MITEVEX.Engine.Exchanges;
using MITEVEX.WebService.Models;
using System.Text.Json;

namespace MITEVEX.Engine.Algos.Execution
{
    /// <summary>
    /// Class encapsulating logic for submitting orders within a given range (Bounded by lower and upper prices).
    /// Once ordered are submitted, they are not updated.
    /// </summary>
    /// <remarks>
    /// Default Algo setup for first time setup.
    /// </remarks>
    public class Scale : SessionAlgoBase<ScaleParams, ScaleFeedbackDTO, ScaleExpectations>
    {
        /// <summary>
        /// Typed view of the base feedback object. It is valid only because both constructors
        /// assign a ScaleFeedback to _algoFeedbackBase.
        /// </summary>
        protected ScaleFeedback _scaleFeedback => (ScaleFeedback)_algoFeedbackBase;

        /// <summary>
        /// Planned limit prices, indexed by order level in ascending price order. Entries are not
        /// yet rounded to the price step; each placement path rounds them.
        /// </summary>
        private List<decimal> _tradePrices = new List<decimal>();
        /// <summary>
        /// Planned quantities, parallel to _tradePrices. For sell algos every entry is negated, so
        /// each one carries the order sign.
        /// </summary>
        private List<decimal> _tradeQuantities = new List<decimal>();

        /// <summary>
        /// Client order id from the last placement feedback. The off-book path looks this id up in
        /// _orders to decide whether the next level may be placed.
        /// </summary>
        private string _clientOrderIdOfMostRecentOrder;
        /// <summary>
        /// Set when the algo is constructed and reset on every placement. The off-book path uses it
        /// to measure how long a placed order has gone without appearing in _orders.
        /// </summary>
        private DateTime _mostRecentOrderPlacedUTC = SWDateTime.UTCNow;

        /// <summary>
        /// Initial count of one lets a single off-book pass hold it at a time. Other callers use a
        /// zero timeout, so they skip their pass rather than wait.
        /// </summary>
        private SemaphoreSlim _mainLogicSemaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Throttles the background order refresh to once per five minutes. Because it starts at
        /// construction time, no refresh can happen during the first five minutes.
        /// </summary>
        private DateTime _lastOrderRefreshTime = SWDateTime.UTCNow;

        public Scale(ILogger logger, IClock clock, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper) : base(logger, clock, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
            // A fresh algo starts with empty feedback bound to this algo's guid. The serialised
            // constructor builds its feedback from the stored DTO instead.
            _algoFeedbackBase = new ScaleFeedback(_clock, GetAlgoGuid());
        }

        /// <summary>
        /// Constructor intended for re-instantiating algo from previous serialised form.
        /// </summary>
        public Scale(ILogger logger, IClock clock, string serialisedAlgo, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper) : base(logger, clock, serialisedAlgo, algosServicePackage, executionAlgoManager, executionAlgoHelper)
        {
        }

        /// <summary>
        /// Returns feedback in accordance with how to set up Scale algo.
        /// </summary>
        public static async Task<List<ValidationFeedback>> Validate(ExecutionAlgoParameters prms, ExecutionAlgoHelper executionAlgoHelper, OrderCreationSource orderCreationSource)
        {
            // Inclusive bounds for DistributionFactor. A null factor compares false against both,
            // so it passes the range check below.
            const decimal extremeThreshold = 1;
            const decimal extremeThresholdNegative = -1;
            List<ValidationFeedback> feedback = new();

            ScaleParams typedParams;
            try
            {
                // An explicit cast of the wrong runtime type throws InvalidCastException. The
                // catch turns that into a single error entry and skips all other checks.
                typedParams = (ScaleParams)prms;
            }
            catch (Exception)
            {
                feedback.Add(new ValidationFeedback
                {
                    PropertyName = nameof(prms),
                    Message = "Could not cast prms into the correct type. Are you passing the correct object?",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                });
                return feedback;
            }

            AccountInstrumentDTO accountInstrument;
            try
            {
                // Every later check needs the instrument. A lookup failure returns its message as
                // the only error.
                accountInstrument = executionAlgoHelper.GetAccountInstrument(prms.ApiKeyDTO.UniqueId, prms.SymbolSW);
            }
            catch (Exception e)
            {
                feedback.Add(new ValidationFeedback
                {
                    PropertyName = nameof(prms),
                    Message = e.Message,
                    ValidationFeedbackType = ValidationFeedbackType.Error
                });
                return feedback;
            }

            // AlgosRaw is OR-ed into the caller's creation source flags before the shared checks
            // run.
            feedback.AddRange(await DefaultAlgoValidation(ExecutionAlgoName.Scale, prms, executionAlgoHelper, OrderCreationSource.AlgosRaw | orderCreationSource, accountInstrument));
            feedback.AddRange(IndividualClipSizeAlgoValidation(prms, typedParams.IndividualOrderQuantity, accountInstrument));

            if (typedParams.UpperPrice < typedParams.LowerPrice)
            {
                feedback.Add(new ValidationFeedback
                {
                    PropertyName = "Price Bounds",
                    Message = "Upper price bound cannot be less than lower price bound",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                });
            }
            // Equal bounds would give a zero price range, so every level would sit at the same
            // price.
            if (typedParams.UpperPrice == typedParams.LowerPrice)
            {
                feedback.Add(new ValidationFeedback
                {
                    PropertyName = "Price Bounds",
                    Message = "Upper price bound cannot be equal to lower price bound",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                });
            }

            // Exponential distribution needs a factor, while uniform works with a null factor.
            // GetTradeQuantitiesAndPrices treats a null factor as 0.
            if (typedParams.DistributionType == ScaleDistributionType.Exponential)
            {
                if (!typedParams.DistributionFactor.HasValue)
                {
                    feedback.Add(new ValidationFeedback
                    {
                        PropertyName = nameof(typedParams.DistributionFactor),
                        Message = "DistributionFactor cannot be null for exponential distribution.",
                        ValidationFeedbackType = ValidationFeedbackType.Error
                    });
                }
            }

            if (typedParams.DistributionFactor > extremeThreshold || typedParams.DistributionFactor < extremeThresholdNegative)
            {
                feedback.Add(new ValidationFeedback
                {
                    PropertyName = nameof(typedParams.DistributionFactor),
                    Message = "DistributionFactor must be a value between -1 and 1.",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                });
            }
            return feedback;
        }

        public override async Task<AlgoCreationFeedback> Create(ExecutionAlgoParameters prms, OrderCreationSource creationSource)
        {
            try
            {
                try
                {
                    // The instrument is fetched before SetupAlgoInfoOnCreation because that call
                    // needs its SymbolExchange.
                    _accountInstrumentAtCreation = _executionAlgoHelper.GetAccountInstrument(prms.ApiKeyDTO.UniqueId, prms.SymbolSW);
                }
                catch (Exception e)
                {
                    return new AlgoCreationFeedback(e);
                }

                SetupAlgoInfoOnCreation(prms, ExecutionAlgoName.Scale, _clock.UTCNow, creationSource, _accountInstrumentAtCreation.SymbolExchange);

                // A second Create call on the same instance finds a state other than Created and
                // is refused.
                if (_algoInfoBase.State != AlgorithmState.Created)
                {
                    string errorMessage = $"Cannot create {_algoInfoBase.AlgoName} Algo more than once.";
                    await AddWarningLogEntryAndNotify(errorMessage, false);
                    return new AlgoCreationFeedback(new Exception(errorMessage));
                }

                // Only entries that are not Ok count. The first one's message is thrown and then
                // handled by the outer catch, which returns it as creation feedback.
                List<ValidationFeedback> validationFailures = (await Validate(prms, _executionAlgoHelper, creationSource)).Where(f => f.ValidationFeedbackType != ValidationFeedbackType.Ok).ToList();
                if (validationFailures.Count > 0)
                {
                    throw new Exception(validationFailures.FirstOrDefault()?.Message ?? "null");
                }

                // The cast is done only after Validate has confirmed that prms is a ScaleParams.
                _algoParams = (ScaleParams)prms;

                CreateAlgoEventLogger();

                // Both timers are created without a due time, so neither fires until something
                // arms it.
                _dataCaptureAndFeedbackTimer = new Timer(DataCaptureAndFeedback_Timer_Tick);
                _timer = new Timer(Timer_Tick);

                if (_accountInstrumentAtCreation.QuantityStepSize != null)
                {
                    // Rounding down to the quantity step means the planned ladder never exceeds
                    // the requested total.
                    _algoParams.TotalOrderQuantity = InstrumentHelper.RoundQuantityStepSizeDown(_accountInstrumentAtCreation, _algoParams.TotalOrderQuantity);
                }

                if (_algoParams.DistributionFactor != null)
                {
                    // A zero factor produces evenly spaced prices, so the stored type is switched
                    // to Uniform to match.
                    if (_algoParams.DistributionFactor == 0.00m)
                    {
                        _algoParams.DistributionType = ScaleDistributionType.Uniform;
                    }
                }

                SetupTradeQuantitiesAndPricesAndExpectations();
                // The level count is taken from the planned quantities. The off-book path and
                // SubmitAllOrders both iterate up to this count.
                _scaleFeedback.TotalNumberOfOrdersToPlace = _tradeQuantities.Count();

                if (_algoParams.BuySell == BuySell.Sell)
                {
                    // Negation happens after the expectations are stored, so the expectations keep
                    // positive quantities. The serialised constructor reapplies the sign when it
                    // reloads them.
                    _tradeQuantities = _tradeQuantities.Select(x => -1 * x).ToList();
                }

                // For a sell algo this total is negative. Completion checks therefore compare
                // absolute values.
                _scaleFeedback.TotalVolumeToPlace = _tradeQuantities.Sum();

                await SetUserCurrencyTotalOrderAmountAtCreation();
                // The algo is registered with the manager before its state moves to Ready.
                await _executionAlgoManager.AddAlgo(this);

                _algoInfoBase.State = AlgorithmState.Ready;
                await AddLogEntryAndNotify(_algoInfoBase);
                await AddLogEntryAndNotify(_scaleFeedback, writeToLogs: true);

                return new AlgoCreationFeedback(GetAlgoGuid().ToString());
            }
            catch (Exception ex)
            {
                // The same handlers run as in the timer path. The event logger created above is
                // then disposed, because creation failed.
                await HandleExceptionInMainCodePath(ex);
                await AlgoSpecificExceptionHandling(ex);
                DisposeAlgoEventLogger();
                return new AlgoCreationFeedback(ex);
            }

        }

        protected override void ConstructAlgoFromSerialisedFileContents(string serialisedAlgo)
        {
            // The ?? throw turns a null deserialisation result into a failure before any field is
            // assigned.
            PersistedAlgo<ScaleParams, ScaleFeedbackDTO, ScaleExpectations>? algorithm = SWSerializer.Deserialize<PersistedAlgo<ScaleParams, ScaleFeedbackDTO, ScaleExpectations>>(serialisedAlgo)
                 ?? throw new Exception($"Failed to deserialize {GetType().Name} algo.");

            if (algorithm.AlgoInfo == null)
            {
                throw new Exception($"Failed to deserialize {GetType().Name} algo.");
            }

            try
            {
                _algoInfoBase = new InternalAlgoInfo(_clock, algorithm.AlgoInfo.AlgoGuid, algorithm.AlgoInfo);
                // A persisted ShuttingDown state is reported as Crashed after a reload, so the
                // reloaded algo is not left in the state that blocks Dispose.
                if (_algoInfoBase.State == AlgorithmState.ShuttingDown)
                {
                    _algoInfoBase.State = AlgorithmState.Crashed;
                }
                _algoParams = algorithm.AlgoParams;
                _algoFeedbackBase = new ScaleFeedback(_clock, algorithm.AlgoFeedback);
                _algoExpectations = algorithm.AlgoExpectationsBase;
                _accountInstrumentAtCreation = algorithm.AccountInstrumentAtCreation;
                // The working lists come back from the stored expectations, with the sell sign
                // applied as at creation.
                _tradeQuantities = _algoExpectations.TradeQuantities.Select(x => _algoParams.BuySell == BuySell.Sell ? -1 * x : x).ToList();
                // Prices were stored unsigned and unrounded, so they are copied as they are.
                _tradePrices = _algoExpectations.TradePrices.ToList();

                _cachedLogs = algorithm.RecentAlgoLogs;
                _feedbackSnapshots.AddRange(algorithm.AlgoFeedbackSnapshots);
                _uniqueOrderIds = algorithm.AlgoInfo.UniqueOrderIds;

                // This flag marks the instance as restored rather than newly created.
                _wasLoadedFromCache = true;
            }
            catch (Exception)
            {
                _logger.Warn($"Failed to construct {GetType().Name} algo from serialised file contents.");
                throw;
            }
        }

        public override ScaleFeedbackDTO GetFeedback()
        {
            return _scaleFeedback.GetDTO();
        }

        protected override long GetNextTimerMillisecondInterval(bool firstRequest = false)
        {
            // The first request fires immediately. After that, each tick is scheduled two seconds
            // after the previous one finished.
            if (firstRequest) { return 0; } else { return 2000; }
        }

        /// <summary>
        /// async void is required by the TimerCallback signature. All exceptions are therefore
        /// caught inside the method, including any thrown by the handlers themselves.
        /// </summary>
        private async void Timer_Tick(object state)
        {
            try  
            {
                if (IsInTerminalState())
                {
                    return;
                }

                // Throws if the account or exchange is missing. That sends the tick into the catch
                // block, which skips rearming the timer.
                RaiseExceptionIfAccountOrSWExchangeIsNull(out SWExchangeBase exchange);

                if (_algoParams.OffBook)
                {
                    await SubmitNextOffBookOrderIfNecessary();
                    // An off-book algo completes only when every level has been placed and none of
                    // its orders is still active.
                    if (_scaleFeedback.TotalNumberOfOrdersPlaced >= _scaleFeedback.TotalNumberOfOrdersToPlace && GetActiveOrders().Count() == 0)
                    {
                        if (_algoInfoBase.State == AlgorithmState.Active)
                        {
                            await TerminateScaleAlgo();
                        }
                    }
                }
                else
                {
                    // In normal mode the whole ladder is submitted on a tick until volume or order
                    // count reaches its target.
                    if (!ScaleNormalConditionHasDoneTheWorkItIsSupposedToDo())
                    {
                        await SubmitAllOrders();
                    }
                    else
                    {
                        if (_algoInfoBase.State == AlgorithmState.Active)
                        {
                            await TerminateScaleAlgo();
                        }
                    }
                }

                // The timer is one-shot (period Infinite). It is rearmed here only after a pass
                // that threw no exception.
                _timer?.Change(GetNextTimerMillisecondInterval(), Timeout.Infinite);
            }
            catch (Exception ex)
            {
                try
                {
                    await HandleExceptionInMainCodePath(ex);
                    await AlgoSpecificExceptionHandling(ex);
                }
                catch (Exception) { }
            }
        }

        protected override async Task OnOrders(SWOrderNotification incoming)
        {
            try
            {
                // Notifications that hold none of this algo's orders are ignored before the base
                // class sees them.
                if (_disposed || !incoming.AddedOrUpdated.Any(o => o.SourceGuid == GetAlgoGuid()))
                {
                    return;
                }

                await base.OnOrders(incoming);

                // Nothing placed yet means the first off-book order comes from the timer, not from
                // order updates.
                if (_scaleFeedback.TotalNumberOfOrdersPlaced == 0)
                {
                    // Wait until first part of normal scale tranche has been completed.
                    return;
                }

                // for offbook the logic for placing next orders needs to be here.
                // the main timer may be too irregular to confirm when the orders were fully filled.
                // such that we rarely place the next order only when a special event is triggered.
                if (_algoParams.OffBook)
                {
                    await SubmitNextOffBookOrderIfNecessary();
                    return;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await HandleExceptionInMainCodePath(ex);
                    await AlgoSpecificExceptionHandling(ex);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Builds one limit order per planned level and sends them all in a single batch. It is
        /// used only in normal mode.
        /// </summary>
        private async Task SubmitAllOrders()
        {
            List<SWPlaceOrder> allOrders = new List<SWPlaceOrder>();

            for (int i = 0; i < _scaleFeedback.TotalNumberOfOrdersToPlace; i++)
            {
                var order = new SWPlaceLimitOrder();
                order.SourceGuid = GetAlgoGuid();
                order.SymbolSW = _accountInstrumentAtCreation.SymbolSW;
                order.Quantity = _tradeQuantities[i];
                // Buy prices are rounded down and sell prices up to the price step, so rounding
                // never moves an order to a worse price for the trader.
                order.Price = _algoParams.BuySell == BuySell.Buy ?
                    InstrumentHelper.RoundPriceStepSizeDown(_accountInstrumentAtCreation, _tradePrices[i]) :
                    InstrumentHelper.RoundPriceStepSizeUp(_accountInstrumentAtCreation, _tradePrices[i]);
                order.OrderSide = _algoParams.OrderSide;
                order.MarginMode = _accountInstrumentAtCreation.MarginMode;
                order.TimeInForce = TimeInForce.GoodTillCancel;
                if (_algoParams.ReduceOnly)
                {
                    order.ReduceOnly = true; // Will be supported going forward on all exchanges.
                }
                allOrders.Add(order);
            }

            // Only the last feedback's client order id is kept. The off-book path is the only
            // reader of that field.
            List<SWPlaceOrderFeedback> placeOrderFeedbacks = await PlaceBatchOrder(allOrders, _scaleFeedback.LastPrice);
            if (placeOrderFeedbacks.Count > 0)
            {
                _clientOrderIdOfMostRecentOrder = placeOrderFeedbacks.LastOrDefault().ClientOrderId;
                _mostRecentOrderPlacedUTC = SWDateTime.UTCNow;
            }
            await ProcessOrderPlacementFeedback(placeOrderFeedbacks);
        }

        /// <summary>
        /// Places the single level at orderIndex, using the same order fields as SubmitAllOrders.
        /// It is used only by the off-book path.
        /// </summary>
        private async Task SubmitOrder(int orderIndex)
        {
            // Scale algo doesn't continually update already placed orders,
            // so nothing needs to be stored between the method calls (unlike TWAP).

            var order = new SWPlaceLimitOrder();
            order.SourceGuid = GetAlgoGuid();
            order.SymbolSW = _accountInstrumentAtCreation.SymbolSW;
            // The stored quantity already carries the sell sign, so no sign handling is needed
            // here.
            order.Quantity = GetNextTradeSize(orderIndex);
            order.Price = GetNextTradePrice(orderIndex);
            order.OrderSide = _algoParams.OrderSide;
            order.MarginMode = _accountInstrumentAtCreation.MarginMode;
            order.TimeInForce = TimeInForce.GoodTillCancel;
            if (_algoParams.ReduceOnly)
            {
                order.ReduceOnly = true; // Will be supported going forward on all exchanges.
            }

            List<SWPlaceOrderFeedback> placeOrderFeedbacks = await PlaceOrder(order, _scaleFeedback.LastPrice);
            if (placeOrderFeedbacks.Count > 0)
            {
                _clientOrderIdOfMostRecentOrder = placeOrderFeedbacks.LastOrDefault().ClientOrderId;
                _mostRecentOrderPlacedUTC = SWDateTime.UTCNow;
            }
            await ProcessOrderPlacementFeedback(placeOrderFeedbacks);
        }

        private decimal GetNextTradeSize(int orderIndex)
        {
            // This bound check turns an out-of-range index into a descriptive exception instead of
            // an ArgumentOutOfRangeException.
            if (orderIndex >= _tradeQuantities.Count)
            {
                throw new Exception($"Unable to get next trade volume - {_algoInfoBase.AlgoName} algo in invalid internal state.");
            }

            return _tradeQuantities[orderIndex];
        }

        private decimal GetNextTradePrice(int orderIndex)
        {
            if (orderIndex >= _tradePrices.Count)
            {
                throw new Exception($"Unable to get next trade price - {_algoInfoBase.AlgoName} algo in invalid internal state.");
            }

            // The price is read unrounded and then rounded toward the trader's side in the
            // branches below.
            decimal price = _tradePrices[orderIndex];

            if (_algoParams.BuySell == BuySell.Buy)
            {
                return InstrumentHelper.RoundPriceStepSizeDown(_accountInstrumentAtCreation, price);
            }
            else
            {
                return InstrumentHelper.RoundPriceStepSizeUp(_accountInstrumentAtCreation, price);
            }
        }

        private async Task SubmitNextOffBookOrderIfNecessary()
        {
            // When doing off book scale order, we wait to see when the last order is filled before creating a new one.
            // Also, OnOrders() could be called multiple times before OffBookScale is sufficiently complete. 
            // Thus, we use a semaphore to ensure it executes one at a time.
            if (!await _mainLogicSemaphore.WaitAsync(0))
            {
                return;
            }

            try
            {
                if (IsInCompletedState())
                {
                    return;
                }

                // Sell ladders start at index 0 (the lowest price) and move up. Buy ladders start
                // at the last index (the highest price) and move down. For example, with 5 levels
                // and 2 placed, a sell takes index 2 and a buy takes index 2 as well (5-2-1).
                int nextOrderIndex = _algoParams.BuySell == BuySell.Sell ? _scaleFeedback.TotalNumberOfOrdersPlaced : _scaleFeedback.TotalNumberOfOrdersToPlace - _scaleFeedback.TotalNumberOfOrdersPlaced - 1;

                if (nextOrderIndex < 0 || nextOrderIndex == _scaleFeedback.TotalNumberOfOrdersToPlace)
                {
                    // all done with the tranche (we should never hit the < 0 case but its a safeguard).
                    return;
                }

                // The first level needs no prior order to wait for.
                if (_scaleFeedback.TotalNumberOfOrdersPlaced == 0) // Place initial order.
                {
                    await SubmitOrder(nextOrderIndex);
                    return;
                }

                if (Math.Abs(_scaleFeedback.VolumePlaced) >= Math.Abs(_scaleFeedback.TotalVolumeToPlace))
                {
                    return;
                }

                // The order is looked up by the client order id recorded at placement. It may be
                // absent until the order arrives through OnOrders.
                _orders.TryGetValue(_clientOrderIdOfMostRecentOrder, out var mostRecentOrder);

                if (mostRecentOrder == null)
                {
                    // Five minutes after placement with no matching order, a background refresh
                    // from the exchange is requested. Either way this pass ends without placing
                    // anything.
                    if (_mostRecentOrderPlacedUTC.AddMinutes(5) < SWDateTime.UTCNow)
                    {
                        string cachedClientOrderId = _clientOrderIdOfMostRecentOrder;
                        RefreshMostRecentOrderFromSWExchangeIfItHasntBeenRefreshedInAWhile(cachedClientOrderId, $"Scale algo encountered a state where _clientOrderIdOfMostRecentOrder was populated from orderplacement feedback, but the order has not arrived via OnOrders channel yet. _clientOrderIdOfMostRecentOrder = {_clientOrderIdOfMostRecentOrder}");
                    }
                    return;
                }

                if (mostRecentOrder.IsActive)
                {
                    // An order that is still active but already fully filled is treated as a stale
                    // status.
                    if (Math.Abs(mostRecentOrder.FilledQuantity ?? 0) >= Math.Abs(mostRecentOrder.QuantityExchange))
                    {
                        // A refresh is requested only if the order's last update is more than one
                        // minute old. Otherwise the pass waits for a normal update.
                        if (mostRecentOrder.LastUpdateTimeUTC.AddMinutes(1) > SWDateTime.UTCNow)
                        {
                            return;
                        }
                        // The id is copied so that the background refresh targets this order even
                        // if the field changes later.
                        string cachedClientOrderId = _clientOrderIdOfMostRecentOrder;
                        RefreshMostRecentOrderFromSWExchangeIfItHasntBeenRefreshedInAWhile(cachedClientOrderId, $"Scale algo encountered a contradictory state where mostRecentOrder with Id {mostRecentOrder.Id} is marked as an active order but order shows filled volume is equal to placed volume.");
                        return;
                    }
                }

                // this case is simple, filled order is not active so submit next.
                if (!mostRecentOrder.IsActive)
                {
                    // Any order that is no longer active lets the next level be placed.
                    await SubmitOrder(nextOrderIndex);
                }
            }
            catch (Exception ex)
            {
                await HandleExceptionInMainCodePath(ex);
                await AlgoSpecificExceptionHandling(ex);
            }
            finally
            {
                // The release is in finally, so the semaphore is freed on every path, including
                // early returns and exceptions.
                _mainLogicSemaphore?.Release();
            }
        }

        /// <summary>
        /// For some strange reason when doing large amounts of scale algos via the web interface, sometimes orders don't level feedback.
        /// </summary>
        private void RefreshMostRecentOrderFromSWExchangeIfItHasntBeenRefreshedInAWhile(string clientOrderIdOfMostRecentOrder, string debugMessageToLog)
        {
            // The throttle is shared across calls, so at most one refresh is started per five
            // minutes, whichever order triggered it.
            if (_lastOrderRefreshTime.AddMinutes(5) < SWDateTime.UTCNow)
            {
                _lastOrderRefreshTime = SWDateTime.UTCNow;
                // The refresh runs as a fire-and-forget task, so the calling pass returns while
                // the semaphore is still held.
                Task.Run(async () =>
                {
                    try
                    {
                        await AddDebugLogEntryAndNotify(debugMessageToLog);
                        await AddDebugLogEntryAndNotify($"Going to refresh mostRecentOrder with ClientOrderId {clientOrderIdOfMostRecentOrder} from SWExchange and feed it to the algo again.");
                        // A short pause comes before the order list is read. A re-entrant OnOrders
                        // pass gets past the semaphore only if the caller has already released it.
                        await Task.Delay(50);
                        var orders = _swExchange.GetOrders();
                        SWOrderDTO? mostRecentOrder = orders.Where(x => x.ClientOrderId == clientOrderIdOfMostRecentOrder).FirstOrDefault();
                        if (mostRecentOrder != null)
                        {
                            SWOrderNotification orderUpdateNotification = new SWOrderNotification();
                            orderUpdateNotification.ApiKeyUniqueId = _algoParams.ApiKeyDTO.UniqueId;
                            orderUpdateNotification.AddedOrUpdated.Add(mostRecentOrder);
                            // The fetched order is replayed through this algo's own OnOrders, as
                            // if the exchange had sent it, so the normal off-book logic evaluates
                            // it.
                            await OnOrders(orderUpdateNotification);
                        }
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            await _logger.Error(e, nameof(RefreshMostRecentOrderFromSWExchangeIfItHasntBeenRefreshedInAWhile));
                        }
                        catch (Exception) { }
                    }
                });
            }
        }

        private bool ScaleNormalConditionHasDoneTheWorkItIsSupposedToDo()
        {
            // Either measure is enough. Volumes are compared by magnitude, because sell quantities
            // are negative.
            return (Math.Abs(_scaleFeedback.VolumePlaced) >= Math.Abs(_scaleFeedback.TotalVolumeToPlace) || _scaleFeedback.TotalNumberOfOrdersPlaced >= _scaleFeedback.TotalNumberOfOrdersToPlace);
        }

        private async Task TerminateScaleAlgo()
        {
            if (_algoInfoBase.State != AlgorithmState.Completed)
            {
                // Disables the timer (due time and period both Infinite) before the state changes.
                // Any pass already running still completes.
                _timer?.Change(-1, -1);
                await Task.Delay(500);
                // The Completed check above makes repeated calls a no-op, so the end time is
                // written only once.
                _algoInfoBase.State = AlgorithmState.Completed;
                _algoInfoBase.EndedUTC = _clock.UTCNow;
                await AddLogEntryAndNotify(_algoInfoBase);
            }
        }

        /// <summary>
        /// Returns the trade volumes that the Scale algo will need to place during operation.
        /// Attempts to utilise the largest possible stepsize to generate efficient quantities if all else is equal.
        /// </summary>
        private void SetupTradeQuantitiesAndPricesAndExpectations()
        {
            // The working lists are replaced from scratch on each call, so repeated calls never
            // keep old levels.
            _tradeQuantities.Clear();
            _tradePrices.Clear();

            // A null factor is passed as 0, which selects evenly spaced prices.
            var export = GetTradeQuantitiesAndPrices(_accountInstrumentAtCreation, _algoParams.TotalOrderQuantity, _algoParams.IndividualOrderQuantity, _algoParams.LowerPrice, _algoParams.UpperPrice, _algoParams.DistributionFactor ?? 0, _algoParams.MinValueInDefaultQuantityCurrency);
            _tradeQuantities = export[0].ToList();
            _tradePrices = export[1].ToList();
            // The expectations get their own copies of the arrays, so negating the working
            // quantities later leaves them positive.
            _algoExpectations = new ScaleExpectations();
            _algoExpectations.TradeQuantities = export[0].ToList();
            _algoExpectations.TradePrices = export[1].ToList();
        }

        /// <summary>
        /// Returns the trade volumes and prices that will be required by the Scale algo during execution.
        /// </summary>
        /// <param name="instrument"></param>
        /// <param name="totalOrderQty"></param>
        /// <param name="individualOrderQty"></param>
        /// <param name="lowerPrice"></param>
        /// <param name="upperPrice"></param>
        /// <param name="scaleFactor">Ranging -1 to 1. Scale algo's exponential distribution will use this value to redistribute order quantities and prices.</param>
        /// <returns>List of decimal arrays. First array contains order quantities, second array contains order prices.</returns>
        public static List<decimal[]> GetTradeQuantitiesAndPrices(ISWInstrument instrument, decimal totalOrderQty, decimal individualOrderQty, decimal lowerPrice, decimal upperPrice, decimal scaleFactor = 0.00m, decimal minValueInDefaultCurrency = 0m)
        {
            // Sanitise quantities
            totalOrderQty = Math.Abs(totalOrderQty);
            // Both quantities are taken as magnitudes, so callers may pass signed values.
            individualOrderQty = Math.Abs(individualOrderQty);

            if (instrument.QuantityStepSize != null)
            {
                totalOrderQty = InstrumentHelper.RoundQuantityStepSizeDown(instrument, totalOrderQty);
                // The per-order minimum is rounded up to the step, then raised to the instrument's
                // MinQuantity on the next line.
                minValueInDefaultCurrency = InstrumentHelper.RoundQuantityStepSizeUp(instrument, minValueInDefaultCurrency);
            }

            minValueInDefaultCurrency = Math.Max(instrument.MinQuantity ?? 0, minValueInDefaultCurrency);

            decimal totalQty;
            totalQty = 0m;

            // Convert.ToInt32 on a decimal rounds to the nearest integer, with ties to even. For
            // example, 10/3 gives 3 orders and 10/4 = 2.5 gives 2.
            int orders = Convert.ToInt32(totalOrderQty / individualOrderQty);

            int orderRange = orders - 1;
            decimal priceRange = upperPrice - lowerPrice;

            // For example, a factor of 0.5 gives 0.1 + 0.05*0.4 = 0.12. Negative factors give
            // constants below 0.1.
            decimal scaleConstant = scaleFactor == 0.00m ? 0.00m : 0.1m + (scaleFactor / 10m) * 0.4m;
            // if less than 100 orders then the constant should be closer to 0 so that the final price will be close to upper and lower price.
            if (orders > 100 && scaleFactor > 0)
            {
                // for values greater than 100 we want to reduce the scale constant so that all the orders arent at the same price.
                // this reduction has to be more significant with scale constant that are larger (i.e more exponential).
                decimal maxReduction = Math.Min(0.1m, (orders - 100) / 1000m);
                // For example, 150 orders with constant 0.12 give a reduction of min(0.1, 0.05) =
                // 0.05, so the constant becomes 0.07. The constant never drops below 0.05.
                scaleConstant = Math.Max(0.05m, scaleConstant - maxReduction);
            }

            decimal[] tradeVolumes = new decimal[orders];
            decimal[] tradePrices = new decimal[orders];

            // With a single order, orderRange is 0 and this block is skipped, so neither a price
            // nor a minimum quantity is set here.
            if (orderRange > 0)
            {
                for (int i = 0; i < orders; i++)
                {
                    decimal range;
                    if (scaleFactor == 0.00m)
                    {
                        // For example, a range of 100 to 110 with 6 orders gives a step of 2, so
                        // the prices are 100, 102, …, 110.
                        decimal stepSize = priceRange / orderRange;
                        range = lowerPrice + (i * stepSize);
                    }
                    else
                    {
                        // This is the ratio r between successive price gaps. For example, factor
                        // 0.5 with constant 0.12 gives r = 0.94. A positive factor makes r < 1, so
                        // the gaps shrink and orders bunch toward the upper price. A negative
                        // factor makes r > 1, so orders bunch toward the lower price.
                        decimal scaleFactorLocal = 1 - scaleFactor * scaleConstant;
                        // Efficient way to calculate the progressively larger orders closer to the upperPrice using geometric series sum

                        /* Efficient way of calculating the range up to scaleFactor i */
                        decimal delta = (scaleFactorLocal - 1) / (((decimal)Math.Pow((double)scaleFactorLocal, orderRange)) - 1) * priceRange;
                        // The gaps delta·r^0 … delta·r^(orderRange-1) form a geometric series
                        // whose sum is delta·(r^orderRange − 1)/(r − 1) = priceRange. So the last
                        // price reaches upperPrice, apart from double rounding in Math.Pow.
                        range = i == 0 ? lowerPrice : tradePrices[(i) - 1] + (delta * (decimal)Math.Pow((double)scaleFactorLocal, i - 1));
                    }

                    tradePrices[i] = range;

                    if (totalQty + minValueInDefaultCurrency > totalOrderQty)
                    {
                        // we cant give this order the minimum, so it keeps its price and waits for the distribution.
                        continue;
                    }

                    totalQty += minValueInDefaultCurrency;
                    // Levels are filled with the minimum in price order until the total runs out.
                    // Any later level that cannot get it stays at zero for now.
                    tradeVolumes[i] = minValueInDefaultCurrency;
                }
            }

            decimal volumeLeftover = totalOrderQty - tradeVolumes.Sum(x => x);
            // For example, a total of 10 with 3 orders, a minimum of 1 and a step of 0.1 leaves 7.
            // Each order then gets 7/3 rounded down to 2.3, which leaves 0.1.
            decimal volumeDistribute = volumeLeftover / orders;

            int j = 0;
            while (volumeLeftover > 0 && j < orders)
            {
                // Rounding the share down to the step keeps every addition a whole number of
                // steps, and keeps this pass from allocating more than the leftover.
                decimal realStepSize = Math.Abs(InstrumentHelper.RoundQuantityStepSizeDown(instrument, volumeDistribute));
                tradeVolumes[j] = tradeVolumes[j] + realStepSize;
                volumeLeftover -= realStepSize;

                j++;
            }

            // reinitialize variables
            volumeLeftover = totalOrderQty - tradeVolumes.Sum(x => x);
            Random rand = new Random();

            // A null step falls back to whole units of 1.
            var stepSize1 = instrument.QuantityStepSize ?? 1;
            var range2 = (decimal)orderRange * stepSize1 * 1000; // This is the amount of leftover trade quantities allocated with very large 1.0 trade volumes.
            var range3 = (decimal)orderRange * stepSize1 * 100; // This is the amount of leftover trade quantities allocated with very large 1.0 trade volumes.
            // The remainder is spread in chunks of 100 steps while it exceeds
            // orderRange·step·1000, then in chunks of 10 steps while it exceeds
            // orderRange·step·100, then one step at a time. For example, with step 0.01 and
            // orderRange 9, the thresholds are 90 and 9.
            var range4 = stepSize1 * 100;
            var range5 = stepSize1 * 10;
            while (volumeLeftover > 0)
            {
                // Each increment goes to a randomly chosen order, so two calls with the same
                // inputs can return different quantity arrays.
                int randomIndex = rand.Next(0, orderRange - 1);
                if (volumeLeftover > range2)
                {
                    tradeVolumes[randomIndex] += range4;
                    volumeLeftover -= range4;
                }
                else if (volumeLeftover > range3)
                {
                    tradeVolumes[randomIndex] += range5;
                    volumeLeftover -= range5;
                }
                else
                {
                    tradeVolumes[randomIndex] += stepSize1;
                    volumeLeftover -= stepSize1;
                }
            }

            // Index 0 holds the unsigned quantities and index 1 the unrounded prices, both in
            // ascending price order.
            return new List<decimal[]> { tradeVolumes, tradePrices };
        }

        /// <summary>
        /// Returns the orders that Scale has yet to place.
        /// </summary>
        public List<SWOrderDTO> GetOffBookScaleOrders()
        {
            List<SWOrderDTO> offBookOrders = new List<SWOrderDTO>();
            // Once the algo has an end time, nothing is reported as still to place.
            if (_algoInfoBase.EndedUTC != null)
            {
                return offBookOrders;
            }

            // Uses the same index rule as the off-book placement, so the list starts with the
            // level that will be placed next.
            int nextOrderIndex = _algoParams.BuySell == BuySell.Sell ? _scaleFeedback.TotalNumberOfOrdersPlaced : _scaleFeedback.TotalNumberOfOrdersToPlace - _scaleFeedback.TotalNumberOfOrdersPlaced - 1;

            ExecutionAlgoParameters prms = GetParamsBase();
            if (prms.BuySell == BuySell.Buy)
            {
                // A buy ladder is listed from the next index down to 0, i.e. in descending price
                // order, which matches its placement order.
                for (int i = nextOrderIndex; i >= 0; i--)
                {
                    SWOrderDTO order = new SWOrderDTO();
                    order.BuySell = prms.BuySell;
                    // These prices are the planned values, without the step rounding applied at
                    // placement.
                    order.Price = _tradePrices[i];
                    order.QuantityExchangeUnit = _accountInstrumentAtCreation.GetDefaultQuantityCurrency();
                    order.QuantityExchange = _tradeQuantities[i];
                    order.OrderSide = prms.OrderSide;
                    offBookOrders.Add(order);
                }
            }
            else
            {
                // A sell ladder is listed from the next index up to the highest price.
                for (int i = nextOrderIndex; i < _tradePrices.Count; i++)
                {
                    SWOrderDTO order = new SWOrderDTO();
                    order.BuySell = prms.BuySell;
                    order.Price = _tradePrices[i];
                    order.QuantityExchangeUnit = _accountInstrumentAtCreation.GetDefaultQuantityCurrency();
                    // For a sell, these quantities keep the negative sign from the working list.
                    order.QuantityExchange = _tradeQuantities[i];
                    order.OrderSide = prms.OrderSide;
                    offBookOrders.Add(order);
                }
            }

            return offBookOrders;
        }

        public override void Dispose()
        {
            // Disposal is refused while the algo is ShuttingDown. The warning is sent on a
            // background task so that Dispose itself never awaits.
            AlgorithmState pendingState = AlgorithmState.ShuttingDown;
            if (_algoInfoBase.State == pendingState)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await AddWarningLogEntryAndNotify($"Cannot Dispose of {_algoInfoBase.AlgoName} Algo when it is in a '{pendingState}' state. Please stop it or wait for completion, then try again.", false);
                    }
                    catch (Exception) { }
                });
                return;
            }
            // Every other state falls through to the base disposal.
            base.Dispose();
        }
    }
}
