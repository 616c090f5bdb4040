/*
 * Builds and maintains the legend for an algo execution chart. At construction, and whenever the
 * chart's series collection changes, it scans the series tags to create at most one legend item
 * per known series type. It also adds plot-line items that have no series behind them and come
 * from the algo parameters: limit price for Smart TWAP, and active and off-book orders for scale
 * algos. It then rebuilds LegendItems in a fixed order. A second subscription watches each series'
 * data, pushes the latest value into the matching legend item and flags whether that item holds
 * the best price for the algo's side. Toggling an item's visibility rescales the Y axis to the
 * visible series.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services.Charts;
using MITEVEX.ViewModels.ViewModels.Charts;

namespace MITEVEX.ViewModels.ViewModels.Algos.Charting
{
    public class AlgoSwCartesianChartLegendViewModel : SwCartesianChartLegendViewModel
    {
        private readonly ExecutionAlgoParameters _algoParameters;
        private readonly AccountInstrumentDTO _accountInstrument;
        private readonly BuySell _algoBuySell;
        /// <summary>
        /// Cached legend items, one per series type. Each stays null until its type is first seen
        /// and is kept across rebuilds, so an item is never created twice.
        /// </summary>
        private AlgoChartLegendItemViewModel? _avgExecPxItem;
        private AlgoChartLegendItemViewModel? _arrivalPxItem;
        private AlgoChartLegendItemViewModel? _sweepPxItem;
        private AlgoChartLegendItemViewModel? _sweepRemainingItem;
        private AlgoChartLegendItemViewModel? _marketVWAPItem;
        private AlgoChartLegendItemViewModel? _marketTWAPItem;
        private AlgoChartLegendItemViewModel? _lastPxItem;
        private AlgoChartLegendItemViewModel? _limitPxItem;
        private AlgoChartLegendItemViewModel? _activeOrderItem;
        private AlgoChartLegendItemViewModel? _scaleFilledOrderItem;
        private AlgoChartLegendItemViewModel? _scaleActiveOrderItem;
        private AlgoChartLegendItemViewModel? _scaleOffBookItem;

        public AlgoSwCartesianChartLegendViewModel(
            CartesianChartViewModel chart,
            ObservableCollection<ChartSeries<DateTimePoint>> chartSeriesCollection,
            ExecutionAlgoParameters algoParameters,
            AccountInstrumentDTO accountInstrument)
            : base(chart, chartSeriesCollection, [], [])
        {
            _accountInstrument = accountInstrument;
            _algoParameters = algoParameters;
            // The side is read once here; GetBestPriceSeriesType uses it to decide whether the
            // lowest or the highest last value counts as best.
            _algoBuySell = algoParameters.BuySell;

            // Items must exist before the subscriptions start, because the data subscription only
            // updates items already in LegendItems.
            CreateAllLegendItemsFromChart();
            AddAllAlgoLegendItems();

            // MergeMany subscribes to the Data collection of every series, including series added
            // later, and emits the owning series on any data change so its legend value can be
            // refreshed.
            var seriesSubscription = ChartSeriesCollection.ToObservableChangeSet()
                .MergeMany(series => series.Data.ToObservableChangeSet().Select(_ => series))
                .Subscribe(x =>
                {
                    // Exceptions are logged here instead of escaping into the observable pipeline.
                    try
                    {
                        UpdateLegendLastValue(x);
                    }
                    catch (Exception ex)
                    {
                        GlobalServices.Logger.Error_UI(ex, ".ctor");
                    }
                });

            // Any change to the chart's own series collection rescans it for new types and
            // rebuilds the legend list.
            var legendItemSubscription = Chart.SeriesCollection.ToObservableChangeSet()
                .Subscribe(x =>
                {
                    try
                    {
                        CreateAllLegendItemsFromChart();
                        AddAllAlgoLegendItems();
                    }
                    catch (Exception ex)
                    {
                        GlobalServices.Logger.Error_UI(ex, ".ctor");
                    }
                });

            Disposables?.Add(seriesSubscription);
            Disposables?.Add(legendItemSubscription);
        }

        private void CreateAllLegendItemsFromChart()
        {
            // ToList iterates over a copy, so the loop does not enumerate the live collection.
            foreach (var series in Chart.SeriesCollection.ToList())
            {
                CreateLegendItemFromType(series);
            }

            // Limit price has no series; its item is a plot line, created only when the Smart TWAP
            // parameters carry a limit price.
            if (_algoParameters is SmartTWAPParams twapParam)
            {
                if (twapParam.LimitPrice.HasValue && _limitPxItem is null)
                {
                    _limitPxItem = CreateLegendItem(null, SwChartSeriesType.LimitPx, true);
                }
            }

            // Scale algos always get an active-orders plot item, and get the off-book item only
            // when OffBook is set.
            if (_algoParameters is ScaleParams scaleParams)
            {
                if (_scaleActiveOrderItem is null)
                {
                    _scaleActiveOrderItem = CreateLegendItem(null, SwChartSeriesType.ScaleAlgoActiveOrders, true);
                }

                if (scaleParams.OffBook && _scaleOffBookItem is null)
                {
                    _scaleOffBookItem = CreateLegendItem(null, SwChartSeriesType.ScaleAlgoOffBookOrders, true);
                }
            }
        }

        private void CreateLegendItemFromType(IChartElement chartElement)
        {
            // Elements without a tag, or whose tag is not an SwChartTag, get no legend item.
            if (chartElement.Tag is not SwChartTag tag)
            {
                return;
            }

            // Each case fires only while its cached item is null, so the first series seen of a
            // type owns the item. Later series of the same type add nothing, and so do types not
            // listed here, such as LimitPx.
            switch (tag.Type)
            {
                case SwChartSeriesType.AvgExecPx when _avgExecPxItem is null:
                    _avgExecPxItem = CreateLegendItem(chartElement, tag.Type);
                    break;
                case SwChartSeriesType.ArrivalPx when _arrivalPxItem is null:
                    _arrivalPxItem = CreateLegendItem(chartElement, tag.Type);
                    break;
                case SwChartSeriesType.SweepPx when _sweepPxItem is null:
                    _sweepPxItem = CreateLegendItem(chartElement, tag.Type);
                    break;
                case SwChartSeriesType.SweepRemaining when _sweepRemainingItem is null:
                    _sweepRemainingItem = CreateLegendItem(chartElement, tag.Type);
                    break;
                case SwChartSeriesType.MarketVwap when _marketVWAPItem is null:
                    _marketVWAPItem = CreateLegendItem(chartElement, tag.Type);
                    break;
                case SwChartSeriesType.MarketTwap when _marketTWAPItem is null:
                    _marketTWAPItem = CreateLegendItem(chartElement, tag.Type);
                    break;
                case SwChartSeriesType.LastPx when _lastPxItem is null:
                    _lastPxItem = CreateLegendItem(chartElement, tag.Type);
                    break;
                case SwChartSeriesType.ActiveOrders when _activeOrderItem is null:
                    _activeOrderItem = CreateLegendItem(chartElement, tag.Type);
                    break;
                case SwChartSeriesType.ScaleAlgoFilledOrders when _scaleFilledOrderItem is null:
                    _scaleFilledOrderItem = CreateLegendItem(chartElement, tag.Type);
                    break;
            }
        }

        private AlgoChartLegendItemViewModel CreateLegendItem(IChartElement? chartElement, SwChartSeriesType seriesType, bool isPlotLine = false)
        {
            // Plot-line items get an empty element list, since they are drawn from the parameters
            // rather than tied to a chart series.
            var elements = new List<IChartElement>();
            if (chartElement != null)
            {
                elements.Add(chartElement);
            }

            return new AlgoChartLegendItemViewModel(
                elements,
                seriesType,
                ChartThemeHelper.GetNameForSeries(seriesType),
                IsDarkTheme,
                Chart.InstanceId,
                _algoParameters,
                _accountInstrument,
                ShowValueInLegendBySwChartType(seriesType),
                isPlotLine);
        }

        private void AddLegendItem(AlgoChartLegendItemViewModel? legendItem)
        {
            // Skips items not yet created and keeps LegendItems free of duplicates.
            if (legendItem is null || LegendItems.Contains(legendItem))
            {
                return;
            }

            LegendItems.Add(legendItem);
        }

        private void AddAllAlgoLegendItems()
        {
            // Clearing and re-adding in a fixed order keeps the legend order the same whatever
            // order the series reached the chart; theming is reapplied afterwards.
            LegendItems.Clear();
            AddLegendItem(_avgExecPxItem);
            AddLegendItem(_arrivalPxItem);
            AddLegendItem(_sweepPxItem);
            AddLegendItem(_sweepRemainingItem);
            AddLegendItem(_marketVWAPItem);
            AddLegendItem(_marketTWAPItem);
            AddLegendItem(_lastPxItem);
            AddLegendItem(_limitPxItem);
            AddLegendItem(_activeOrderItem);
            AddLegendItem(_scaleActiveOrderItem);
            AddLegendItem(_scaleFilledOrderItem);
            AddLegendItem(_scaleOffBookItem);
            ThemeChartLegendItems();
        }

        /// <summary>
        /// Computes the Y range across every series whose type matches a visible legend item. For
        /// example, visible series spanning 100–105 and 98–103 give a minimum of 98 and a maximum
        /// of 105.
        /// </summary>
        protected override void ScaleYAxisOnLegendItemVisibilityToggle(SwCartesianChartLegendItemViewModel changedSeries)
        {
            decimal? newMinYValue = null;
            decimal? newMaxYValue = null;

            var allSeriesDataList = ChartSeriesCollection.OfType<SwChartSeries<DateTimePoint>>().ToList();

            foreach (var visibleItem in LegendItems.Where(legendItem => legendItem.IsVisible))
            {
                foreach (var series in allSeriesDataList.Where(series => series.Type == visibleItem.Type))
                {
                    // The HasValue check seeds the range from the first series, because comparing
                    // against a null decimal? is always false.
                    if (series.Min < newMinYValue || !newMinYValue.HasValue)
                    {
                        newMinYValue = series.Min;
                    }

                    if (series.Max > newMaxYValue || !newMaxYValue.HasValue)
                    {
                        newMaxYValue = series.Max;
                    }
                }
            }

            // If no visible series supplied a value, the current axis limits are kept rather than
            // cleared.
            MinYAxisValue = newMinYValue.HasValue ? newMinYValue : MinYAxisValue;
            MaxYAxisValue = newMaxYValue.HasValue ? newMaxYValue : MaxYAxisValue;

            // Listeners are notified only after the new axis limits are in place.
            VisibilityChangedSubject.OnNext(changedSeries);
        }

        /// <summary>
        /// Active orders and scale filled orders show no value in the legend; every other type
        /// does.
        /// </summary>
        private bool ShowValueInLegendBySwChartType(SwChartSeriesType type) =>
            type switch
            {
                SwChartSeriesType.ActiveOrders => false,
                SwChartSeriesType.ScaleAlgoFilledOrders => false,
                _ => true
            };

        private void UpdateLegendLastValue(ChartSeries<DateTimePoint> chartSeries)
        {
            if (chartSeries is not SwChartSeries<DateTimePoint> swChartSeries)
            {
                return;
            }

            // The item must match on both type and SeriesId, so only the series the item was
            // created from updates it.
            var currentLegendItem = LegendItems.ToList()
                .OfType<AlgoChartLegendItemViewModel>()
                .FirstOrDefault(legendItem => legendItem.Type == swChartSeries.Type && legendItem.SeriesId == swChartSeries.SeriesId);

            if (currentLegendItem is null)
            {
                return;
            }

            currentLegendItem.LastValue = (double?)swChartSeries.LastValue;

            var bestSeriesType = GetBestPriceSeriesType();
            if (bestSeriesType.HasValue)
            {
                // Only the item being updated has its best flag recomputed; other items keep their
                // previous flag until their own series changes.
                currentLegendItem.IsBestValueItem = currentLegendItem.Type == bestSeriesType.GetValueOrDefault();
            }
        }

        private SwChartSeriesType? GetBestPriceSeriesType()
        {
            // Order and last-price series are left out, as are series with no last value yet.
            var series = ChartSeriesCollection.OfType<SwChartSeries<DateTimePoint>>()
                .Where(series => series.Type != SwChartSeriesType.ActiveOrders &&
                    series.Type != SwChartSeriesType.ScaleAlgoFilledOrders &&
                    series.Type != SwChartSeriesType.LastPx &&
                    series.LastValue.HasValue);

            // For a buy the lowest last value is best, otherwise the highest. For example, a buy
            // with AvgExecPx at 101 and ArrivalPx at 100 yields ArrivalPx.
            var extremePriceSeries = _algoBuySell == BuySell.Buy
                ? series.MinBy(series => series.LastValue)
                : series.MaxBy(series => series.LastValue);

            // With no qualifying series, MinBy or MaxBy returns null, and the caller then leaves
            // the best flag unchanged.
            if (extremePriceSeries == null)
            {
                return null;
            }

            return extremePriceSeries.Type;
        }
    }
}
