/*
 * Drives a live chart for one execution algorithm. It draws price series (average execution,
 * arrival, sweep, sweep remainder, market VWAP/TWAP, last trade), order markers, and rectangular
 * sections for the limit price, offline periods and scale-algo orders. The constructor builds the
 * series, then a background task replays stored feedback snapshots and current orders. Unless the
 * algo came from cache, that task also subscribes to info, feedback, order-delta and trade
 * notifications. Info, feedback, order-delta and limit-price work take one SemaphoreSlim, while
 * trades pass through a buffer without it. After data changes, UpdateZoom recomputes the Y range
 * from the legend's visible items and pushes time and price bounds to the chart.
 */
using System.Collections.ObjectModel;
using DynamicData.Binding;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.ViewModels.Services.Charts;
using MITEVEX.ViewModels.ViewModels.Charts;
using System.Collections.Concurrent;
using MITEVEX.ViewModels.Services;
using LiveChartsCore.Defaults;
using MITEVEX.Core.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.Algos.Charting;

public class AlgoMainChartViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Plotting cap for feedback points. OnFeedbackNotification compares the running count against
    /// it; once the count is exceeded, everything is re-plotted from the stored snapshots with
    /// down-sampling, which resets the count to 0.
    /// </summary>
    private const int _maxAlgoFeedbackSnapshotsToPlot = 800;
    private AlgoInfoDTO? _algoInfo;
    private ExecutionAlgoFeedbackDTO? _lastAlgoFeedback;

    private IBob? _bob;
    private SWBuffer<SWTradeDTO>? _tradesBuffer;
    private DateTime? _endTimeUtc;
    private DateTime? _startTimeUtc;
    private DateTime? _firstDataPointTimestamp;
    /// <summary>
    /// Timestamp of the newest last-price point. It keeps that series strictly increasing in time
    /// and is reset to UnixEpoch before snapshot prices are replayed.
    /// </summary>
    private DateTime _lastPxPointTimeStampLocal;
    private decimal? _limitPx;
    /// <summary>
    /// Extremes found by UpdateZoom across visible series and sections. They keep their previous
    /// value when nothing visible has data, and stay null until something does.
    /// </summary>
    private decimal? _minYAxisValue;
    private decimal? _maxYAxisValue;

    /// <summary>
    /// Incremented both in OnFeedbackNotification before its cap check and in PopulateSeriesData
    /// for each point set it adds; PopulateAlgoFromSnapshot resets it to 0.
    /// </summary>
    private int _algoFeedbackSnapshotsCurrentlyPlotted;
    /// <summary>
    /// Scales the instrument's price step for the Y-axis labeler, e.g. a price step of 0.5 gives a
    /// labeler step of 0.05.
    /// </summary>
    private const decimal _priceStepSizeToLabelerStepSizeMultiplier = 0.1m;

    /// <summary>
    /// Starts true so that the first feedback reporting a non-online status opens a new offline
    /// band.
    /// </summary>
    private bool _lastStateOnline = true;
    /// <summary>
    /// While true, live last-price points are dropped so they cannot interleave with the series
    /// being rebuilt from snapshots.
    /// </summary>
    private bool _populatingAlgoFromSnapshot;
    /// <summary>
    /// After the first successful drawing of off-book sections, later calls to
    /// TryGetScaleAlgoOffBookOrders only remove sections for prices that have since been placed.
    /// </summary>
    private bool _populatedOffBookOrders;

    #region Chart streaming data source
    private SwChartSeries<DateTimePoint>? _avgExecPxSeries;
    private SwChartSeries<DateTimePoint>? _arrivalPxSeries;
    private SwChartSeries<DateTimePoint>? _sweepPxSeries;
    private SwChartSeries<DateTimePoint>? _sweepRemainingSeries;
    private SwChartSeries<DateTimePoint>? _marketVwapSeries;
    private SwChartSeries<DateTimePoint>? _marketTwapSeries;
    private SwChartSeries<DateTimePoint>? _lastPxSeries;
    private SwChartSeries<DateTimePoint>? _activeOrdersSeries;
    private SwChartSeries<DateTimePoint>? _scaleFilledOrdersSeries;
    private SwChartSection? _limitPxSection;

    /// <summary>
    /// Observed by the chart through a DynamicData change set. UpdateZoom, the legend and the timer
    /// pause/resume helpers all iterate it.
    /// </summary>
    private readonly ObservableCollection<ChartSeries<DateTimePoint>> _allDataCollectionsForChart = new();
    /// <summary>
    /// Filled scale orders keyed by client order id, so each fill is plotted once even when the
    /// same order arrives again in later deltas.
    /// </summary>
    private readonly Dictionary<string, DateTimePoint> _scaleFilledOrderSeriesItems = new();
    /// <summary>
    /// Sections for active scale orders keyed by client order id. They are removed once the id
    /// appears in _handledOrders.
    /// </summary>
    private readonly Dictionary<string, SwChartSection> _scaleActiveOrderSectionItems = new();
    /// <summary>
    /// Off-book sections keyed by price, so expected trades that share a price get a single
    /// section.
    /// </summary>
    private readonly Dictionary<decimal, SwChartSection> _scaleOffBookOrderSectionItems = new();
    /// <summary>
    /// Offline bands in creation order. The last entry is the one extended while the algo stays
    /// offline.
    /// </summary>
    private readonly List<SwChartSection> _onlineStatusData = new();
    private readonly ObservableCollection<ChartSection> _chartSectionCollection = new();

    #endregion
    /// <summary>
    /// Re-runs UpdateZoom whenever a legend item is shown or hidden, so hidden series stop
    /// affecting the Y range.
    /// </summary>
    private readonly IDisposable? _legendItemVisibilitySubscription;

    private readonly bool _hasOffBookOrders;
    private readonly IBufferManager _bufferManager;
    private readonly BuySell _algoBuySell;
    private readonly ISessionAlgo _algo;
    private readonly AccountInstrumentDTO? _accountInstrumentAtCreation;
    private readonly ExecutionAlgoParameters _algoParams;
    private readonly AlgoExpectations _algoExpectations;
    private readonly SemaphoreSlim _chartSourceSemaphore = new(1);
    private readonly bool _isScaleAlgo;
    /// <summary>
    /// Active, non-market orders that have a price, keyed by client order id. This is the source
    /// for active-order points and sections.
    /// </summary>
    private readonly Dictionary<string, SWOrderDTO> _managedOrdersData = new();
    /// <summary>
    /// Client order ids of orders seen inactive or as market orders, with their price or 0 when
    /// none. Entries are only ever added; the first price recorded for an id is kept.
    /// </summary>
    private readonly Dictionary<string, decimal> _handledOrders = new();

    public CartesianChartViewModel Chart { get; }

    public AlgoSwCartesianChartLegendViewModel Legend { get; }
    
    /// <summary>
    /// The order matters here. The series exist before Legend is built, so the legend sees them.
    /// Legend is assigned after the background replay has started, so UpdateZoom calls made before
    /// that return without effect.
    /// </summary>
    public AlgoMainChartViewModel(ISessionAlgo algo, IBufferManager bufferManager)
    {
        _algo = algo;
        _accountInstrumentAtCreation = algo.GetAccountInstrumentAtCreation();
        _algoParams = _algo.GetParamsBase();
        // Only ScaleParams turns on the scale-order drawing; every other parameter type leaves
        // both flags false.
        if (_algoParams is ScaleParams scaleParams)
        {
            _isScaleAlgo = true;
            _hasOffBookOrders = scaleParams.OffBook;
        }
        _algoExpectations = algo.GetAlgoExpectationsBase();
        _bufferManager = bufferManager;
        _algoBuySell = _algoParams.BuySell;

        // When the account instrument is missing, the null propagates and the default labeler is
        // asked for with a null step.
        Chart = new CartesianChartViewModel(
            _allDataCollectionsForChart.ToObservableChangeSet(),
            LiveChartsSwCartesianChartService.CreateSeries,
            _chartSectionCollection.ToObservableChangeSet(),
            LiveChartsSwCartesianChartService.CreateRectangularSection,
           yAxisLabeler: LiveChartsAxisFormatHelper.GetDefaultYAxisLabeler(_accountInstrumentAtCreation?.PriceStepSize * _priceStepSizeToLabelerStepSizeMultiplier));

        _algoInfo = _algo.GetAlgoInfo();
        
        InitializeChartSeriesCollection();
        // Returns at once; the replay and the subscriptions run on a background task.
        InitializeChartDataSource(_algo, _algoInfo);
        
        Legend = new AlgoSwCartesianChartLegendViewModel(Chart, _allDataCollectionsForChart, _algoParams, _algo.GetAccountInstrumentAtCreation());
        _legendItemVisibilitySubscription = Legend?.VisibilityChanged.Subscribe(_ => UpdateZoom());
        
      
        // Not awaited. It competes with the replay task for the semaphore, so the limit section
        // may be added before or after the replay.
        _ = TryGetLimitPrice(_algoParams);
    }

    /// <summary>
    /// Stores the new info, refreshes off-book sections and the zoom. Once the algo is completed or
    /// was loaded from cache, it drops the trade subscription through Cleanup, while the algo
    /// notifications stay subscribed until Dispose.
    /// </summary>
    private async Task OnAlgoInfoNotification(AlgoInfoDTO algoInfo)
    {
        await _chartSourceSemaphore.WaitAsync();
        try
        {
            _algoInfo = algoInfo;
            await TryGetScaleAlgoOffBookOrders(algoInfo);
            UpdateZoom();
            if (!ShouldProcessEvent())
            {
                Cleanup();            
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(OnAlgoInfoNotification));
        }
        finally
        {
            _chartSourceSemaphore.Release();
        }
    }
    
    private async Task OnFeedbackNotification(ExecutionAlgoFeedbackDTO algoFeedback)
    {
        await _chartSourceSemaphore.WaitAsync();
        try
        {
            // A feedback with the same timestamp as the previous one is ignored, so repeated
            // notifications add no duplicate points.
            if (_lastAlgoFeedback != null && _lastAlgoFeedback.FeedbackDateTimeUTC == algoFeedback.FeedbackDateTimeUTC)
            {
                return;
            }
            if (++_algoFeedbackSnapshotsCurrentlyPlotted > _maxAlgoFeedbackSnapshotsToPlot)
            {
                // Runs while this handler already holds the semaphore; PopulateAlgoFromSnapshot
                // does not take it itself. The replay clears the series and resets the count, and
                // the current feedback is then appended below.
                await PopulateAlgoFromSnapshot(_algo.GetFeedbackSnapshotBases().ToList(), _algoInfo);
            }
            var algoFeedbackTimeUtc = algoFeedback.FeedbackDateTimeUTC;
            await PopulateSeriesData(algoFeedbackTimeUtc, algoFeedback);
            // Offline bands are updated for every live feedback, including ones whose price fields
            // are all empty.
            await UpdateOnlineBands(algoFeedbackTimeUtc, algoFeedback);

            _lastAlgoFeedback = algoFeedback;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(OnFeedbackNotification));
        }
        finally
        {
            _chartSourceSemaphore.Release();
        }
    }

    private async Task OnAlgoOrderDeltaFeedback(AlgoOrders algoOrders)
    {
        await _chartSourceSemaphore.WaitAsync();
        try
        {
            await PopulateOrderData(algoOrders);
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(OnAlgoOrderDeltaFeedback));
        }
        finally
        {
            _chartSourceSemaphore.Release();
        }
    }
    
    /// <summary>
    /// Trades arriving before the background task has created the buffer are discarded. The buffer
    /// hands queued trades to PopulateLastPriceFromTradeData.
    /// </summary>
    private async Task OnTrades(SWTradeDTO trade)
    {
        try
        {
            if (_tradesBuffer == null) return;
            await _tradesBuffer.Enqueue(trade);
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(OnTrades));
        }
    }

    /// <summary>
    /// Gets a trade source for the algo's exchange and site and subscribes OnTrades to the algo's
    /// symbol. Nothing happens while _algoInfo is null.
    /// </summary>
    private async Task InitializeBobTradeSubscription()
    {
        try
		{
            if (_algoInfo != null)
            {
                _bob = await DesktopServices.Subway.GetBob(_algoInfo.ExchangeName, _algoInfo.Site, true);
                await _bob.SubscribeToSWTrades(SWSubscribeType.Subscribe, _algoInfo.SymbolSW, OnTrades);
            }
		}
		catch (Exception e)
		{
            await GlobalServices.Logger.Error_UI(e, nameof(InitializeBobTradeSubscription));
		}
    }

    /// <summary>
    /// The seven price series are always added in this fixed order, followed by exactly one order
    /// series: filled-order points for scale algos, active-order points otherwise.
    /// </summary>
    private void InitializeChartSeriesCollection()
    {
        _avgExecPxSeries = GetNewChartSeries(SwChartSeriesType.AvgExecPx, "Avg Exec Px");
        _arrivalPxSeries = GetNewChartSeries(SwChartSeriesType.ArrivalPx, "Arrival Px");
        _sweepPxSeries = GetNewChartSeries(SwChartSeriesType.SweepPx, "Sweep Px");
        _sweepRemainingSeries = GetNewChartSeries(SwChartSeriesType.SweepRemaining, "Sweep Remaining");
        _marketVwapSeries = GetNewChartSeries(SwChartSeriesType.MarketVwap, "Market VWAP");
        _marketTwapSeries = GetNewChartSeries(SwChartSeriesType.MarketTwap, "Market TWAP");
        _lastPxSeries = GetNewChartSeries(SwChartSeriesType.LastPx, "Last Price");
        _allDataCollectionsForChart.Add(_avgExecPxSeries);
        _allDataCollectionsForChart.Add(_arrivalPxSeries);
        _allDataCollectionsForChart.Add(_sweepPxSeries);
        _allDataCollectionsForChart.Add(_sweepRemainingSeries);
        _allDataCollectionsForChart.Add(_marketVwapSeries);
        _allDataCollectionsForChart.Add(_marketTwapSeries);
        _allDataCollectionsForChart.Add(_lastPxSeries);

        if (_isScaleAlgo)
        {
            _scaleFilledOrdersSeries = GetNewChartOrderSeries(SwChartSeriesType.ScaleAlgoFilledOrders, "Filled");
            _allDataCollectionsForChart.Add(_scaleFilledOrdersSeries);
        }
        else
        {
            _activeOrdersSeries = GetNewChartOrderSeries(SwChartSeriesType.ActiveOrders, "Active");
            _allDataCollectionsForChart.Add(_activeOrdersSeries);
        }
    }

    /// <summary>
    /// The replay of snapshots and orders runs under the semaphore. The semaphore is released
    /// before subscribing because each handler acquires it itself. Algos loaded from cache get only
    /// the replay and no live subscriptions.
    /// </summary>
    private void InitializeChartDataSource(ISessionAlgo algo, AlgoInfoDTO algoInfo)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _chartSourceSemaphore.WaitAsync();
                try
                {
                    await PopulateAlgoFromSnapshot(algo.GetFeedbackSnapshotBases().ToList(), algoInfo);
                    await PopulateOrderData(new AlgoOrders { Orders = _algo.GetOrders() });
                }
                finally
                {
                    _chartSourceSemaphore.Release();
                }
                if (!algo.WasLoadedFromCache())
                {
                    await _algo.SubscribeToInfoNotifications(SWSubscribeType.Subscribe, OnAlgoInfoNotification);
                    await _algo.SubscribeToFeedbackNotifications(SWSubscribeType.Subscribe, OnFeedbackNotification);
                    // The trade buffer is created before the trade subscription, so OnTrades has a
                    // buffer once trades begin to arrive.
                    _tradesBuffer = _bufferManager.CreateLastItemBuffer<SWTradeDTO>(PopulateLastPriceFromTradeData, 0, name: "AlgoChartGeneral_Trades");
                    await _algo.SubscribeToOrderDeltaNotifications(SWSubscribeType.Subscribe, OnAlgoOrderDeltaFeedback);
                    await InitializeBobTradeSubscription();
                }
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error_UI(e, nameof(InitializeChartDataSource));
            }
        });
    }
    /// <summary>
    /// Rebuilds every price series and all offline bands from the full snapshot list. Both callers
    /// hold the semaphore. Series update timers are paused on the dispatcher for the whole rebuild
    /// and resumed in the finally block, even if the rebuild fails.
    /// </summary>
    private async Task PopulateAlgoFromSnapshot(List<ExecutionAlgoFeedbackDTO> algoFeedbackSnapshots, AlgoInfoDTO? algoInfo)
    {
        try
        {
            if (algoInfo == null) return;
            _startTimeUtc = algoInfo.StartedUTC;

            _populatingAlgoFromSnapshot = true;

            await PauseAllSeriesUpdateTimersAsync();

            try
            {
                // Keyed by local time, so a snapshot's last price replaces a trade that has the
                // same timestamp. The entries are sorted by time before they are plotted.
                var snapshotPriceData = new ConcurrentDictionary<DateTime, decimal>();

                if (!_algo.WasLoadedFromCache())
                {
                    // For live algos, trades from the first two minutes after start seed the
                    // last-price line before any snapshot prices.
                    foreach (var trade in _algo.GetSWTradesInTheFirstTwoMinutesFromStartTime())
                    {
                        snapshotPriceData[trade.DateTimeUTC.ToLocalTime()] = trade.Price;
                    }
                }

                // Divisor used to derive the sampling stride: the plotting cap for cached algos,
                // otherwise the rounded constant shown.
                decimal processEveryXSnapshot = _algo.WasLoadedFromCache()
                    ? _maxAlgoFeedbackSnapshotsToPlot
                    : Math.Round(533.33333333333333333333333336m);
                // The stride is the snapshot count divided by the divisor, rounded up. For
                // example, 2000 cached snapshots / 800 = 2.5 gives 3, so snapshots 0, 3, 6 and so
                // on are plotted. An empty list gives 0, which the floor below raises to 1 so the
                // modulo never divides by zero.
                processEveryXSnapshot = Math.Round(algoFeedbackSnapshots.Count / processEveryXSnapshot, MidpointRounding.ToPositiveInfinity);
                if (processEveryXSnapshot < decimal.One)
                {
                    processEveryXSnapshot = decimal.One;
                }
                _algoFeedbackSnapshotsCurrentlyPlotted = 0;
                var feedbackSnapshotBaseCounter = 0;

                ClearSeriesData(_avgExecPxSeries);
                ClearSeriesData(_arrivalPxSeries);
                ClearSeriesData(_sweepPxSeries);
                ClearSeriesData(_sweepRemainingSeries);
                ClearSeriesData(_marketVwapSeries);
                ClearSeriesData(_marketTwapSeries);
                ClearSeriesData(_lastPxSeries);
                // Only the offline bands are removed here. The limit-price and order sections stay
                // in the section collection.
                foreach (var onlineStatusData in _onlineStatusData)
                {
                    _chartSectionCollection.Remove(onlineStatusData);
                }
                _onlineStatusData.Clear();
                // Reset so that the first offline snapshot in the replay opens a fresh band.
                _lastStateOnline = true;

                foreach (var algoFeedbackDto in algoFeedbackSnapshots)
                {
                    // Band tracking runs for every snapshot before the stride check, so
                    // down-sampling cannot hide short offline periods.
                    await UpdateOnlineBandsFromSnapshot(algoFeedbackDto.FeedbackDateTimeUTC, algoFeedbackDto);
                    if (feedbackSnapshotBaseCounter++ % processEveryXSnapshot != 0)
                    {
                        continue;
                    }

                    if (algoFeedbackDto.LastPrice.HasValue)
                        snapshotPriceData[algoFeedbackDto.FeedbackDateTimeUTC.ToLocalTime()] = algoFeedbackDto.LastPrice.Value;

                    // The time is already local here; calling ToLocalTime again on a local
                    // DateTime returns it unchanged. isSnapshot skips per-point last-price and
                    // zoom work.
                    await PopulateSeriesData(algoFeedbackDto.FeedbackDateTimeUTC.ToLocalTime(), algoFeedbackDto, true);
                }
                // Reset so the merged prices, replayed in ascending time order, pass the
                // strictly-increasing check in TryAddLastPxDataPoint.
                _lastPxPointTimeStampLocal = DateTime.UnixEpoch;
                foreach (var price in snapshotPriceData.OrderBy(price => price.Key))
                {
                    // The snapshot flag bypasses the live-only and replay-in-progress checks, so
                    // completed or cached algos still get a last-price line. Points at or before
                    // the start time are still dropped.
                    TryAddLastPxDataPoint(price.Key, price.Value, true);
                }
            }
            finally
            {
                await ResumeAllSeriesUpdateTimersAsync();
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(PopulateAlgoFromSnapshot));
        }
        finally
        {
            // Cleared in the outer finally, so live last-price points are accepted again even when
            // the rebuild throws or returns early.
            _populatingAlgoFromSnapshot = false;
        }
    }

    private void ClearSeriesData(ChartSeries<DateTimePoint>? series)
    {
        try
        {
            if (series == null) return;
            series.Clear();
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(ClearSeriesData));
        }
    }

    /// <summary>
    /// Does nothing when all seven price fields are empty. Otherwise each present value is appended
    /// to its series. Live feedback also adds the last price and rezooms; snapshot replay leaves
    /// both of these to PopulateAlgoFromSnapshot.
    /// </summary>
    private async Task PopulateSeriesData(DateTime algoFeedbackUtc, ExecutionAlgoFeedbackDTO algoFeedback, bool isSnapshot = false)
    {
        try
        {
            if (!algoFeedback.AverageExecutionPrice.HasValue
                && !algoFeedback.ArrivalPrice.HasValue
                && !algoFeedback.SweepPriceAtAlgoStart.HasValue
                && !algoFeedback.PriceToSweepRemainder.HasValue
                && !algoFeedback.MarketVWAP.HasValue
                && !algoFeedback.MarketTWAP.HasValue
                && !algoFeedback.LastPrice.HasValue)
            {
                return;
            }

            var localTime = algoFeedbackUtc.ToLocalTime();
            _firstDataPointTimestamp ??= localTime;

            TryAddDataPoint(_avgExecPxSeries, localTime, algoFeedback.AverageExecutionPrice);
            TryAddDataPoint(_arrivalPxSeries, localTime, algoFeedback.ArrivalPrice);
            TryAddDataPoint(_sweepPxSeries, localTime, algoFeedback.SweepPriceAtAlgoStart);
            TryAddDataPoint(_sweepRemainingSeries, localTime, algoFeedback.PriceToSweepRemainder);
            TryAddDataPoint(_marketVwapSeries, localTime, algoFeedback.MarketVWAP);
            TryAddDataPoint(_marketTwapSeries, localTime, algoFeedback.MarketTWAP);
            if (!isSnapshot)
            {
                TryAddLastPxDataPoint(localTime, algoFeedback.LastPrice);
                UpdateZoom();
            }
            _algoFeedbackSnapshotsCurrentlyPlotted++;
        }
        catch (Exception e)
        {
           await GlobalServices.Logger.Error_UI(e, nameof(PopulateSeriesData));
        }
    }

    /// <summary>
    /// Sorts each order into one of two groups. Active non-market orders are tracked, and for an
    /// order already tracked only its price is updated. Every other order is dropped from tracking,
    /// recorded as handled, and, if any quantity filled, collected as a fill for this batch. The
    /// chart is then redrawn by the scale or regular path.
    /// </summary>
    private async Task PopulateOrderData(AlgoOrders algoOrders)
    {
        try
        {
            var newFilledOrders = new Dictionary<string, SWOrderDTO>();
            foreach (var swOrder in algoOrders.Orders)
            {
                // Update active orders
                if (swOrder.IsActive && swOrder.OrderType != OrderType.Market)
                {
                    if (swOrder.Price == null)
                    {
                        break;
                    }
                    if (_managedOrdersData.TryGetValue(swOrder.ClientOrderId, out var order))
                    {
                        order.Price = swOrder.Price;
                    }
                    else
                    {
                        _managedOrdersData[swOrder.ClientOrderId] = swOrder;
                    }

                    continue;
                }
                _managedOrdersData.Remove(swOrder.ClientOrderId);
                _handledOrders.TryAdd(swOrder.ClientOrderId, swOrder.Price.GetValueOrDefault());
                if (swOrder.FilledQuantity != 0)
                {
                    // An inactive order with a fill is collected every time it appears;
                    // UpdateChartFilledScaleOrders ignores ids it has already plotted.
                    newFilledOrders[swOrder.ClientOrderId] = swOrder;
                }
            }
            if (_isScaleAlgo)
            {
                await UpdateChartScaleOrders(newFilledOrders);
                return;
            }
            await UpdateChartRegularOrders();
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(PopulateOrderData));
        }
    }

    /// <summary>
    /// All guard conditions must pass, and trade prices and quantities must have the same count.
    /// The off-book count is the number of expected trade prices minus the orders placed so far.
    /// The first pass draws one horizontal section per off-book price, with no time bounds set;
    /// later passes remove sections whose prices have since been placed.
    /// </summary>
    private async Task TryGetScaleAlgoOffBookOrders(AlgoInfoDTO algoInfo)
    {
        try
        {
            if(!_hasOffBookOrders 
                || algoInfo == null 
                || !algoInfo.StartedUTC.HasValue 
                || _accountInstrumentAtCreation == null 
                || _algoExpectations is not ScaleExpectations scaleExpectations
                || scaleExpectations.TradePrices == null 
                || scaleExpectations.TradeQuantities == null 
                || scaleExpectations.TradePrices.Count != scaleExpectations.TradeQuantities.Count)
            {
                return;
            }

            var algoFeedbackSnapshot = _algo.GetFeedbackBase();
            var totalOffBookOrders = scaleExpectations.TradePrices.Count - algoFeedbackSnapshot.TotalNumberOfOrdersPlaced;
            if (_populatedOffBookOrders)
            {
                // For Buy, the off-book prices are the first N in the list; for Sell, the last N.
                // Example with 10 prices: the first pass with 3 placed gives N=7, drawing indices
                // 0-6 for Buy or 9 down to 3 for Sell. A later pass with 5 placed gives N=5 and
                // removes indices 5-9 for Buy, or 0-4 for Sell.
                var offBookPrices = _algoBuySell == BuySell.Buy
                    ? scaleExpectations.TradePrices.GetRange(totalOffBookOrders, scaleExpectations.TradePrices.Count - totalOffBookOrders)
                    : scaleExpectations.TradePrices.GetRange(0, algoFeedbackSnapshot.TotalNumberOfOrdersPlaced);
                foreach (var price in offBookPrices)
                {
                    if (_scaleOffBookOrderSectionItems.Remove(price, out var chartSection))
                    {
                        _chartSectionCollection.Remove(chartSection);
                    }
                }
                return;
            }
            if (_algoBuySell == BuySell.Buy)
            {
                // When every expected order has been placed, N is 0 and neither loop draws
                // anything, but the flag below is still set.
                for (int i = 0; i < totalOffBookOrders; i++)
                {
                    var orderPrice = scaleExpectations.TradePrices[i];
                    if (_accountInstrumentAtCreation is not null)
                    {
                        var sectionItem = GetNewScaleAlgoOrderChartSection(startTime: null, endTime: null,
                            lowPrice: (double)orderPrice,
                            highPrice: (double)orderPrice,
                            swChartSeriesType: SwChartSeriesType.ScaleAlgoOffBookOrders);
                        if(_scaleOffBookOrderSectionItems.TryAdd(orderPrice, sectionItem))
                        {
                            _chartSectionCollection.Add(sectionItem);
                        }
                    }
                }
            }
            else
            {
                // Clamped at 0 so that the loop's lower bound is never a negative index.
                var lastIndexRelatedToOffBookOrder = Math.Max(0, scaleExpectations.TradePrices.Count - totalOffBookOrders);
                for (var i = scaleExpectations.TradePrices.Count - 1; i >= lastIndexRelatedToOffBookOrder; i--)
                {
                    var orderPrice = scaleExpectations.TradePrices[i];
                    if (_accountInstrumentAtCreation is not null)
                    {
                        var sectionItem = GetNewScaleAlgoOrderChartSection(startTime: null, endTime: null,
                            lowPrice: (double)orderPrice,
                            highPrice: (double)orderPrice,
                            swChartSeriesType: SwChartSeriesType.ScaleAlgoOffBookOrders);
                        if(_scaleOffBookOrderSectionItems.TryAdd(orderPrice, sectionItem))
                        {
                            _chartSectionCollection.Add(sectionItem);
                        }
                    }
                }
            }
            _populatedOffBookOrders = true;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(TryGetScaleAlgoOffBookOrders));
            // Cleared so that the next call tries the initial drawing again.
            _populatedOffBookOrders = false;
        }
    }

    /// <summary>
    /// Handler for the trade buffer. It adds the trade as a last-price point, then keeps the trade
    /// subscription while the algo is live and either has not started or the trade is not past
    /// _endTimeUtc. Otherwise it unsubscribes. With no end time, the comparison with null is false,
    /// so the subscription stays.
    /// </summary>
    private Task PopulateLastPriceFromTradeData(SWTradeDTO trade)
    {
        try
        {
            if (_algoInfo == null || _bob == null)
            {
                return Task.CompletedTask;
            }
            TryAddLastPxDataPoint(trade.DateTimeUTC.ToLocalTime(), trade.Price);
            // Example: with an end time of 12:00 UTC and a trade at 12:01 on a started algo, the
            // comparison is true, so the code falls through and unsubscribes.
            if (ShouldProcessEvent() && (!_algoInfo.StartedUTC.HasValue || !(_endTimeUtc < trade.DateTimeUTC)))
            {
                return Task.CompletedTask;
            }
            return _bob.SubscribeToSWTrades(
                SWSubscribeType.Unsubscribe,
                _algoInfo.SymbolSW,
                OnTrades);
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(PopulateLastPriceFromTradeData));
            return Task.CompletedTask;
        }
    }

    private void TryAddDataPoint(SwChartSeries<DateTimePoint>? chartSeries, DateTime localTime, decimal? value)
    {
        // A missing value or series adds nothing. LastValue is set before the point is added.
        if (!value.HasValue || chartSeries is null) return;
        chartSeries.LastValue = value.Value;
        chartSeries.Add(new DateTimePoint(localTime, (double)value.Value));
    }

    /// <summary>
    /// Live points are ignored for cached or completed algos and during a replay. Every point must
    /// be strictly later than the previous last-price point and later than the algo start. When the
    /// start is null, the start comparison is false and filters nothing.
    /// </summary>
    private void TryAddLastPxDataPoint(DateTime priceTimeStampLocal, decimal? value, bool isSnapshot = false)
    {
        if (!value.HasValue || (!isSnapshot && (!ShouldProcessEvent() || _populatingAlgoFromSnapshot)))
        {
            return;
        }
        if (priceTimeStampLocal <= _lastPxPointTimeStampLocal ||
            priceTimeStampLocal <= _startTimeUtc?.ToLocalTime())
        {
            return;
        }
        _lastPxPointTimeStampLocal = priceTimeStampLocal;
        if (_lastPxSeries != null)
        {
            _lastPxSeries.LastValue = value.Value;
        }
        _lastPxSeries?.Add(new DateTimePoint(priceTimeStampLocal, (double)value));
        UpdateZoom();
    }

    /// <summary>
    /// A change from online to another status opens a zero-width band at the feedback time. While
    /// the status stays non-online, the last band's end moves to each new feedback time. Removing
    /// and re-adding the band makes both collections raise notifications for the edited section.
    /// Going back online closes the band at the current wall-clock time.
    /// </summary>
    private async Task UpdateOnlineBands(DateTime algoFeedbackUtc, ExecutionAlgoFeedbackDTO feedbackSnapshotBase)
    {
        try
        {
            if (feedbackSnapshotBase.OnlineStatus != OnlineStatus.Online)
            {
                if (_lastStateOnline)
                {
                    var fakeSection = GetNewChartSection(startTime: algoFeedbackUtc.ToLocalTime(), endTime: algoFeedbackUtc.ToLocalTime(),
                        lowPrice: null, highPrice: null, swChartSeriesType: SwChartSeriesType.OfflineBands);
                    _onlineStatusData.Add(fakeSection);
                    _chartSectionCollection.Add(fakeSection);
                    _lastStateOnline = false;
                    return;
                }
                var lastSection = _onlineStatusData.LastOrDefault();
                if (lastSection == null) return;
                _onlineStatusData.Remove(lastSection);
                _chartSectionCollection.Remove(lastSection);
                lastSection.XAxisEnd = algoFeedbackUtc.ToLocalTime().Ticks;
                _onlineStatusData.Add(lastSection);
                _chartSectionCollection.Add(lastSection);
                return;
            }

            if (!_lastStateOnline && _onlineStatusData.Count > 0)
            {
                // The end is set in place on the last band without re-adding it, and it uses
                // DateTime.Now rather than the feedback time.
                _onlineStatusData.Last().XAxisEnd = DateTime.Now.Ticks;
            }
            _lastStateOnline = true;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(UpdateOnlineBands));
        }
    }

    /// <summary>
    /// Same offline handling as UpdateOnlineBands, except the closing step. When the status is
    /// online and the last band still has equal start and end, it is widened to this snapshot's
    /// time. Example: offline at 10:00:00 and online at 10:00:05 gives a band from 10:00:00 to
    /// 10:00:05. Bands that already have width are left unchanged.
    /// </summary>
    private async Task UpdateOnlineBandsFromSnapshot(DateTime algoFeedbackUtc, ExecutionAlgoFeedbackDTO feedbackSnapshotBase)
    {
        try
        {
            if (feedbackSnapshotBase.OnlineStatus != OnlineStatus.Online)
            {
                if (_lastStateOnline)
                {
                    var fakeSection = GetNewChartSection(startTime: algoFeedbackUtc.ToLocalTime(), endTime: algoFeedbackUtc.ToLocalTime(),
                        lowPrice: null, highPrice: null, swChartSeriesType: SwChartSeriesType.OfflineBands);
                    _onlineStatusData.Add(fakeSection);
                    _chartSectionCollection.Add(fakeSection);
                    _lastStateOnline = false;
                    return;
                }
                var lastSection = _onlineStatusData.LastOrDefault();
                if (lastSection == null) return;
                _onlineStatusData.Remove(lastSection);
                _chartSectionCollection.Remove(lastSection);
                lastSection.XAxisEnd = algoFeedbackUtc.ToLocalTime().Ticks;
                _onlineStatusData.Add(lastSection);
                _chartSectionCollection.Add(lastSection);
                return;
            }
            if (_onlineStatusData.Count > 0)
            {
                var lastSection = _onlineStatusData.Last();
                if (lastSection != null && lastSection.XAxisStart.HasValue && lastSection.XAxisEnd.HasValue && 
                    Math.Abs(lastSection.XAxisStart.Value - lastSection.XAxisEnd.Value) < 1)
                {
                    _onlineStatusData.Remove(lastSection);
                    _chartSectionCollection.Remove(lastSection);
                    lastSection.XAxisEnd = algoFeedbackUtc.ToLocalTime().Ticks;
                    _onlineStatusData.Add(lastSection);
                    _chartSectionCollection.Add(lastSection);
                }
            }
            _lastStateOnline = true;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(UpdateOnlineBandsFromSnapshot));
        }
    }

    /// <summary>
    /// Pausing and resuming both run on the platform dispatcher and iterate every series in the
    /// chart collection.
    /// </summary>
    private async Task PauseAllSeriesUpdateTimersAsync()
    {
        await PlatformServices.Dispatcher.InvokeAsync(() => 
        { 
            foreach (var chartSeries in _allDataCollectionsForChart)
            {
                chartSeries.PauseUpdateTimer();
            }
            return true;
        });
 
    }
    private async Task ResumeAllSeriesUpdateTimersAsync()
    {
        await PlatformServices.Dispatcher.InvokeAsync(() =>
        {
            foreach (var chartSeries in _allDataCollectionsForChart)
            {
                chartSeries.ResumeUpdateTimer();
            }
            return true;
        });
    }

    /// <summary>
    /// Sets the time range from the algo start. The end comes from the start plus the configured
    /// duration for SmartTWAP, otherwise from the ended time once the algo is no longer live. The Y
    /// bounds are padded by the larger of 20% of the range and 0.1% of the max. Example: 100 to 110
    /// gives an offset of 2, so 98 to 112; a flat 100 gives 0.1, so 99.9 to 100.1. Null extremes
    /// stay null after padding.
    /// </summary>
    private void SetChartParameters()
    {
        var algoInfo = _algoInfo ?? _algo.GetAlgoInfo();

        _startTimeUtc = algoInfo.StartedUTC;
        if (_startTimeUtc.HasValue && _algoParams is SmartTWAPParams smartTwapParams)
        {
            _endTimeUtc = _startTimeUtc.Value.AddSeconds(smartTwapParams.TotalTimeSpanInSeconds);
        }
        // Once _endTimeUtc has a value, it is never replaced here.
        if (algoInfo.EndedUTC.HasValue && !_endTimeUtc.HasValue && !ShouldProcessEvent() )
        {
            _endTimeUtc = algoInfo.EndedUTC;
        }
        var maxYAxisValue = _maxYAxisValue ?? 0;
        var minYAxisValue = _minYAxisValue ?? 0;
        var offSet = Math.Max(
            Math.Abs(maxYAxisValue - minYAxisValue) * 0.1m * 2.0m,
            Math.Abs(maxYAxisValue) * 0.001m);

        Chart?.SetChartParameters(_startTimeUtc, _endTimeUtc, _minYAxisValue - offSet, _maxYAxisValue + offSet);
    }

    #region Chart helpers
    /// <summary>
    /// Without a name, the enum name is used as the series name.
    /// </summary>
    private SwChartSeries<DateTimePoint> GetNewChartSeries(SwChartSeriesType swChartSeriesType, string? seriesName = null)
    {
        return new SwChartSeries<DateTimePoint>
        {
            Name = seriesName ?? swChartSeriesType.ToString(),
            Type = swChartSeriesType
        };
    }

    /// <summary>
    /// The order series carries the algo's side so it can be drawn by side.
    /// </summary>
    private AlgoOrderSwChartSeries GetNewChartOrderSeries(SwChartSeriesType swChartSeriesType, string? seriesName = null)
    {
        return new AlgoOrderSwChartSeries
        {
            Name = seriesName ?? swChartSeriesType.ToString(),
            Type = swChartSeriesType,
            BuySell = _algoBuySell
        };
    }

    /// <summary>
    /// Without an explicit end, the end equals the start, giving the zero-width band that offline
    /// tracking later extends.
    /// </summary>
    private SwChartSection GetNewChartSection(DateTime? startTime, DateTime? endTime, double? lowPrice, double? highPrice, SwChartSeriesType swChartSeriesType)
    {
        return new SwChartSection
        {
            XAxisStart = startTime?.Ticks,
            XAxisEnd = endTime?.Ticks ?? startTime?.Ticks,
            YAxisStart = lowPrice,
            YAxisEnd = highPrice,
            Type = swChartSeriesType,
        };
    }

    /// <summary>
    /// Unlike GetNewChartSection, the end stays null when it is not given.
    /// </summary>
    private ScaleAlgoSingleOrderSwChartSection GetNewScaleAlgoOrderChartSection(
        DateTime? startTime, 
        DateTime? endTime,
        double? lowPrice, 
        double? highPrice, 
        SwChartSeriesType swChartSeriesType)
    {
        return new ScaleAlgoSingleOrderSwChartSection
        {
            XAxisStart = startTime?.Ticks,
            XAxisEnd = endTime?.Ticks,
            YAxisStart = lowPrice,
            YAxisEnd = highPrice,
            Type = swChartSeriesType,
            BuySell = _algoBuySell
        };
    }

    /// <summary>
    /// Rebuilds the active-order series from scratch: clear it, reset the metadata of the
    /// ActiveOrders series, then add one point per tracked order at its creation time and price.
    /// LastValue ends up as the price of the last order enumerated.
    /// </summary>
    private async Task UpdateChartRegularOrders()
    {
        try
        {
            if (_activeOrdersSeries == null)
            {
                return;
            }

            _activeOrdersSeries.Clear();
            SwChartSeries<DateTimePoint>? activeOrderSeries = null;
            foreach (var swChartSeries in _allDataCollectionsForChart.OfType<SwChartSeries<DateTimePoint>>().ToList())
            {
                if (swChartSeries.Type == SwChartSeriesType.ActiveOrders)
                {
                    activeOrderSeries = swChartSeries;
                    swChartSeries.ResetSeriesMetaData();
                }
            }
            if (activeOrderSeries is not null)
            {
                _activeOrdersSeries.AddRange(_managedOrdersData.Values.Select(order =>
                    {
                        activeOrderSeries.LastValue = order.Price;
                        return new DateTimePoint(order.ExchangeOrPOCOCreationTimeUTC.ToLocalTime(), (double?)order.Price);
                    }));
            }
            UpdateZoom();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(UpdateChartRegularOrders));
        }
    }

    /// <summary>
    /// The order of steps: update active sections first, because that consumes _handledOrders and
    /// _managedOrdersData; then refresh the off-book sections; then add new fills; then rezoom.
    /// </summary>
    private async Task UpdateChartScaleOrders(Dictionary<string, SWOrderDTO> newFilledOrders)
    {
        try
        {
            UpdateChartActiveScaleOrders();
            await TryGetScaleAlgoOffBookOrders(_algoInfo);
            UpdateChartFilledScaleOrders(newFilledOrders);
            UpdateZoom();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(UpdateChartScaleOrders));
        }
    }
    
    #endregion
    
    #region Helpers

    /// <summary>
    /// True only while the algo is live, meaning it was not loaded from cache and has not
    /// completed.
    /// </summary>
    private bool ShouldProcessEvent()
    {
        return !_algo.WasLoadedFromCache() && !_algo.Completed();
    }

    #endregion

    /// <summary>
    /// Does nothing before Legend exists or when no legend item is visible. Otherwise it takes the
    /// min and max across visible series and the Y bounds of visible sections. Offline bands have
    /// no Y bounds, so they do not affect the range, while limit-price and order sections do.
    /// SetChartParameters then applies the result.
    /// </summary>
    private void UpdateZoom()
    {
        try
        {
            if (Legend == null)
            {
                return;
            }
            //get all ChartSeries that are visible
            HashSet<SwChartSeriesType> visibleSeriesTypes = new HashSet<SwChartSeriesType>();
            foreach (var item in Legend.LegendItems)
            {
                if (item.IsVisible)
                {
                    visibleSeriesTypes.Add(item.Type);
                }
            }
            if (visibleSeriesTypes.Count == 0)
            {
                return;
            }

            decimal? minY = null;
            decimal? maxY = null;
            // Copies are taken before enumerating, so the loops do not read the live collections.
            var currentCollectionForIndicator = _allDataCollectionsForChart.ToList();
            foreach (var chartSeries in currentCollectionForIndicator)
            {
                if (chartSeries is SwChartSeries<DateTimePoint> swChartSeries && visibleSeriesTypes.Contains(swChartSeries.Type))
                {
                    var min = swChartSeries.Min;
                    if (min.HasValue)
                    {
                        var value = min.Value;
                        if (minY is null || value < minY)
                        {
                            minY = value;
                        }
                    }
                    var max = swChartSeries.Max;
                    if (max.HasValue)
                    {
                        var value = max.Value;
                        if (maxY is null || value > maxY)
                        {
                            maxY = value;
                        }
                    }
                }
            }
            var currentSections = _chartSectionCollection.ToList();
            foreach (var chartSeries in currentSections)
            {
                if (chartSeries is SwChartSection swChartSeries && visibleSeriesTypes.Contains(swChartSeries.Type))
                {
                    if (swChartSeries.YAxisStart.HasValue)
                    {
                        var value = (decimal)swChartSeries.YAxisStart.Value;
                        if (minY is null || value < minY)
                        {
                            minY = value;
                        }
                    }
                    if (swChartSeries.YAxisEnd.HasValue)
                    {
                        var value = (decimal)swChartSeries.YAxisEnd.Value;
                        if (maxY is null || value > maxY)
                        {
                            maxY = value;
                        }
                    }
                }
            }
            
            if (minY.HasValue)
            {
                _minYAxisValue = minY.Value;
            }
            if (maxY.HasValue)
            {
                _maxYAxisValue = maxY.Value;
            }
            SetChartParameters();
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(UpdateZoom));
        }
    }

    /// <summary>
    /// Removes sections for every id ever marked as handled, then adds a section for each tracked
    /// active order not yet drawn. The section starts at the order's creation time, has no end, and
    /// sits at the order's price.
    /// </summary>
    private void UpdateChartActiveScaleOrders()
    {
        try
        {
            // Remove orders that have been filled or cancelled
            var handledOrders = _handledOrders.Keys.ToHashSet();
            foreach (var handledOrder in handledOrders)
            {
                if (_scaleActiveOrderSectionItems.TryGetValue(handledOrder, out var chartSeries))
                {
                    _chartSectionCollection.Remove(chartSeries);
                }
                _scaleActiveOrderSectionItems.Remove(handledOrder);
            }
            // Add new active orders
            var alreadyAddedOrders = _scaleActiveOrderSectionItems
                .Select(series => series.Key)
                .ToHashSet();
            // Enumerates a copy of the tracked orders.
            foreach (var activeOrder in _managedOrdersData.ToDictionary())
            {
                if (!alreadyAddedOrders.Contains(activeOrder.Key))
                {
                    var chartSection = GetNewScaleAlgoOrderChartSection(
                        startTime: activeOrder.Value.ExchangeOrPOCOCreationTimeUTC.ToLocalTime(),
                        endTime: null,
                        lowPrice: (double?)activeOrder.Value.Price,
                        highPrice: (double?)activeOrder.Value.Price,
                        swChartSeriesType: SwChartSeriesType.ScaleAlgoActiveOrders);
                    _scaleActiveOrderSectionItems.Add(activeOrder.Key, chartSection);
                    _chartSectionCollection.Add(chartSection);
                }
            }
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(UpdateChartActiveScaleOrders));
        }
    }

    /// <summary>
    /// Adds one point per new fill at the completion time, or at the current time when that is
    /// missing, and at the average price. LastValue is updated for every order in the batch,
    /// including fills already plotted.
    /// </summary>
    private void UpdateChartFilledScaleOrders(Dictionary<string, SWOrderDTO> newFilledOrders)
    {
        if (_scaleFilledOrdersSeries == null)
        {
            return;
        }
        // no need to remove any series items, they will never be removed
        foreach (var swOrder in newFilledOrders)
        {
            var lastPrice = swOrder.Value.AveragePrice;
            _scaleFilledOrdersSeries.LastValue = lastPrice;
            if (!_scaleFilledOrderSeriesItems.TryGetValue(swOrder.Key, out var dateTimePoint))
            {
                dateTimePoint = new DateTimePoint(swOrder.Value.OrderCompletionTimeSWUTC?.ToLocalTime() ?? DateTime.Now, (double?)swOrder.Value.AveragePrice);
                _scaleFilledOrderSeriesItems.Add(swOrder.Key, dateTimePoint);
                _scaleFilledOrdersSeries.Add(dateTimePoint);
            }
        }
    }

    /// <summary>
    /// Picks the limit price from the parameter types listed; any other type has none and adds no
    /// section. The limit becomes a horizontal section with equal low and high, so UpdateZoom keeps
    /// it inside the Y range.
    /// </summary>
    private async Task TryGetLimitPrice(ExecutionAlgoParameters executionAlgoParameters)
    {
        await _chartSourceSemaphore.WaitAsync();
        try
        {
            _limitPx = executionAlgoParameters switch
            {
               IcebergParams icebergvVnueTypeParams     => icebergvVnueTypeParams.LimitPrice,
               LimitChaseParams limitChaseLitRoutParams => limitChaseLitRoutParams.LimitPrice,
               POVParams povDarkPoolRoutParams          => povDarkPoolRoutParams.LimitPrice,
               TimeSliceParams timeSliceLitRoutParams   => timeSliceLitRoutParams.LimitPrice,
               SmartTWAPParams smartTwapParams          => smartTwapParams.LimitPrice,
               AdaptiveChaseParams adaptiveChaseParams  => adaptiveChaseParams.LimitPrice,
               WickCatcherParams wickCatcherParams      => wickCatcherParams.LimitPrice,
               _                                        => null,
            };

            if (!_limitPx.HasValue)
            {
                return;
            }
            _limitPxSection = GetNewChartSection(
                startTime: null,
                endTime: null,
                lowPrice: (double)_limitPx.Value,    
                highPrice: (double)_limitPx.Value,   
                swChartSeriesType: SwChartSeriesType.LimitPx);

            _chartSectionCollection.Add(_limitPxSection);
            UpdateZoom();
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(TryGetLimitPrice));
        }
        finally
        {
            _chartSourceSemaphore.Release();
        }
    }

    /// <summary>
    /// Unsubscribes OnTrades using the symbol from a fresh GetAlgoInfo call; the returned task is
    /// not awaited.
    /// </summary>
    private void Cleanup()
    {
        if (_bob is not null)
        {
            _ = _bob.SubscribeToSWTrades(SWSubscribeType.Unsubscribe, _algo.GetAlgoInfo().SymbolSW, OnTrades);
        }
    }

    /// <summary>
    /// Unsubscribes the three algo notifications without awaiting, disposes the trade buffer, the
    /// legend subscription, the legend and the chart, then drops the trade subscription.
    /// </summary>
    public void Dispose()
    {
        _ = _algo.SubscribeToFeedbackNotifications(SWSubscribeType.Unsubscribe, OnFeedbackNotification);
        _ = _algo.SubscribeToInfoNotifications(SWSubscribeType.Unsubscribe, OnAlgoInfoNotification);
        _ = _algo.SubscribeToOrderDeltaNotifications(SWSubscribeType.Unsubscribe, OnAlgoOrderDeltaFeedback);
        _bufferManager.DisposeOfBuffer(_tradesBuffer);
        _legendItemVisibilitySubscription?.Dispose();
        Legend?.Dispose();
        Chart?.Dispose();
        Cleanup();
    }
}
