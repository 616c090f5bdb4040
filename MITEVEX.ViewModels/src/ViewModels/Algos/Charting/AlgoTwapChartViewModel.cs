/*
 * Plots a SmartTWAP execution algo's progress over time. Two live series show filled volume and
 * filled-plus-open volume, drawn against target, lower and upper bands taken from the algo's
 * expectations. The constructor builds the five series and plots the bands from the info snapshot.
 * It then loads the stored feedback snapshots on a background task and, unless the algo was loaded
 * from cache, subscribes for live feedback. Every added point can widen the shared Y range, which
 * is pushed to the chart with the start and end times. A semaphore serializes feedback handling,
 * and once the plotted-point counter passes its cap the volume series are rebuilt from a thinned
 * snapshot list.
 */
using DynamicData;
using DynamicData.Binding;
using LiveChartsCore.Defaults;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.EngineModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.Services.Charts;
using MITEVEX.Models.DTO.Private;
using System.Runtime;

namespace MITEVEX.ViewModels.ViewModels.Algos.Charting;

public class AlgoTwapChartViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Cap on plotted feedback points: live feedback past it triggers a rebuild, and for cached
    /// algos it is also the thinning divisor.
    /// </summary>
    private const int _maxAlgoFeedbackSnapshotsToPlot = 800;

    public CartesianChartViewModel Chart { get; }
    public AlgoTwapSwCartesianChartLegendViewModel Legend { get; private set; }

    private readonly ObservableCollection<ChartSeries<DateTimePoint>> _allDataCollectionsForChart = [];

    private AlgoInfoDTO? _algoInfo;
    private ExecutionAlgoFeedbackDTO? _lastAlgoFeedback;
    /// <summary>
    /// Initial count 1, so it acts as a lock around each feedback notification; the release in
    /// finally frees it even when handling throws.
    /// </summary>
    private readonly SemaphoreSlim _onFeedbackSemaphore = new(1);

    /// <summary>
    /// Reset to 0 on each rebuild and incremented for every point PopulateSeriesData plots; live
    /// feedback also raises it before checking the cap.
    /// </summary>
    private int _algoFeedbackSnapshotsCurrentlyPlotted = 0;

    private decimal? _minYAxisValue;
    private decimal? _maxYAxisValue;
    private DateTime? _endTimeUtc;
    private DateTime? _startTimeUtc;
    private DateTime? _firstDataPointTimestamp;
    /// <summary>
    /// Becomes true only once the bands were plotted with a real start time; until then each info
    /// notification clears and replots them.
    /// </summary>
    private bool _isBoundarySet = false;

    private SwChartSeries<DateTimePoint>? _filledAndOpenSeries;
    private SwChartSeries<DateTimePoint>? _filledSeries;
    private SwChartSeries<DateTimePoint>? _boundaryLowerSeries;
    private SwChartSeries<DateTimePoint>? _boundaryUpperSeries;
    private SwChartSeries<DateTimePoint>? _targetSeries;

    private readonly ISessionAlgo _algo;
    private readonly ExecutionAlgoParameters _algoParams;
    private readonly AlgoExpectations _algoExpectations;

    /// <summary>
    /// Order matters: the chart exists before the info handler runs, so SetChartParameters reaches
    /// it; the series exist before the bands are plotted into them; and the legend is built after
    /// the collection is filled. The snapshot load is not awaited, so points can arrive after the
    /// constructor returns.
    /// </summary>
    public AlgoTwapChartViewModel(ISessionAlgo algo)
    {
        this._algo = algo;
        this._algoParams = _algo.GetParamsBase();
        this._algoInfo = algo.GetAlgoInfo();
        this._algoExpectations = algo.GetAlgoExpectationsBase();
        this.Chart = new CartesianChartViewModel(_allDataCollectionsForChart.ToObservableChangeSet(), LiveChartsSwCartesianChartService.CreateSeries);

        InitializeChartSeriesCollection();
        OnAlgoInfoNotification(_algo.GetAlgoInfo());
        InitializeChartDataSource(_algo, _algoInfo);
        this.Legend = new AlgoTwapSwCartesianChartLegendViewModel(Chart, this._allDataCollectionsForChart, _algoParams, _algo.GetAccountInstrumentAtCreation());
        _algo.SubscribeToInfoNotifications(SWSubscribeType.SUBSCRIBE, OnAlgoInfoNotification);
    }

    /// <summary>
    /// Exceptions are logged, and a completed task is returned either way.
    /// </summary>
    private Task OnAlgoInfoNotification(AlgoInfoDTO algoInfo)
    {
        try
        {
            _algoInfo = algoInfo;
            SetChartBoundaries(algoInfo.StartedUTC);
        }
        catch(Exception e)
        {
            MITEVEX.Utilities.GlobalServices.Logger.Error_UI(e, nameof(OnAlgoInfoNotification));
        }
        return Task.CompletedTask;
    }

    private async Task OnFeedbackNotification(ExecutionAlgoFeedbackDTO algoFeedback)
    {
        await _onFeedbackSemaphore.WaitAsync();
        try
        {
            // A notification whose timestamp equals the last handled one is dropped, so repeated
            // deliveries add no duplicate point.
            if (_lastAlgoFeedback != null && _lastAlgoFeedback.FeedbackDateTimeUTC == algoFeedback.FeedbackDateTimeUTC)
            {
                return;
            }

            this._algoFeedbackSnapshotsCurrentlyPlotted++;
            // Past the cap, the volume series are cleared and rebuilt from all stored snapshots,
            // thinned, before this new point is appended.
            if (_algoFeedbackSnapshotsCurrentlyPlotted > _maxAlgoFeedbackSnapshotsToPlot)
            {
                PopulateAlgoFromSnapshot(_algo.GetFeedbackSnapshotBases().ToList(), _algoInfo);
            }


            var algoFeedbackUtc = algoFeedback.FeedbackDateTimeUTC;
            PopulateSeriesData(algoFeedbackUtc, algoFeedback);
            _lastAlgoFeedback = algoFeedback;
        }
        catch(Exception e)
        {
            await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(e, nameof(OnFeedbackNotification));
        }
        finally
        {
            _onFeedbackSemaphore.Release();
        }
    }

    private void InitializeChartSeriesCollection()
    {

        this._filledAndOpenSeries = GetNewChartSeries(SwChartSeriesType.TWapFillAndOpen, "Filled + Open ");
        this._filledSeries = GetNewChartSeries(SwChartSeriesType.AvgExecPx, "Filled");
        this._targetSeries = GetNewChartSeries(SwChartSeriesType.TWapTarget, "Target");
        // Both boundary series share the name Boundary, so the legend groups them into one item.
        this._boundaryLowerSeries = GetNewChartSeries(SwChartSeriesType.TWapBoundaryLower, "Boundary");
        this._boundaryUpperSeries = GetNewChartSeries(SwChartSeriesType.TWapBoundaryUpper, "Boundary");

        this._allDataCollectionsForChart.Add(this._filledAndOpenSeries);
        this._allDataCollectionsForChart.Add(this._filledSeries);
        this._allDataCollectionsForChart.Add(this._targetSeries);
        this._allDataCollectionsForChart.Add(this._boundaryLowerSeries);
        this._allDataCollectionsForChart.Add(this._boundaryUpperSeries);
    }

    /// <summary>
    /// Runs on the thread pool without being awaited. It subscribes to feedback only after the
    /// stored snapshots are plotted, and any failure is logged.
    /// </summary>
    private void InitializeChartDataSource(ISessionAlgo algo, AlgoInfoDTO algoInfo)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var feedbackSnapshots = algo.GetFeedbackSnapshotBases().ToList();

                PopulateAlgoFromSnapshot(feedbackSnapshots, algoInfo);

                // the snapshots are loaded from cache - the algo is already terminated, don't need to subscribe
                if (!algo.WasLoadedFromCache())
                {
                    await _algo.SubscribeToFeedbackNotifications(SWSubscribeType.SUBSCRIBE, OnFeedbackNotification);
                }
            }
            catch (Exception e)
            {
                await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(e, nameof(InitializeChartDataSource));
            }

        });

    }

    /// <summary>
    /// Thinning: frequency = count / divisor, rounded to the nearest integer with midpoints upward
    /// and at least 1. Only snapshots whose index is a multiple of it are plotted. Example: 1066
    /// live snapshots / 533 = 2 keeps indices 0, 2, 4…; 2000 cached / 800 = 2.5 rounds to 3; 100
    /// snapshots give 0.19, which rounds to 0 and is raised to 1.
    /// </summary>
    private void PopulateAlgoFromSnapshot(List<ExecutionAlgoFeedbackDTO> algoFeedbackSnapshots, AlgoInfoDTO? algoInfo)
    {
        if (algoInfo == null)
        {
            return;
        }

        try
        {
            // if algo is cached, then we are plotting the last limited snapshot
            var frequencyDevisor = this._algo.WasLoadedFromCache()
                ? _maxAlgoFeedbackSnapshotsToPlot
                : /* Very heavy/demanding starting point of data. Do not plot all of it*/Math.Round(533.33333333333333333333333336m);

            // For more responsive ux we will plot only certain feedback snapshots. Not everything
            var count = algoFeedbackSnapshots.Count;
            var countDecimal = (decimal)count;
            var frequencyDevisorDecimal = frequencyDevisor;
            var frequency = Math.Round(countDecimal / frequencyDevisorDecimal, MidpointRounding.ToPositiveInfinity);
            if (frequency < 1)
            {
                frequency = 1;
            }


            // Only the volume series are cleared; the target and boundary bands stay.
            this._algoFeedbackSnapshotsCurrentlyPlotted = 0;
            var i = 0;

            // ensure series is not null
            _filledAndOpenSeries?.Clear();
            _filledSeries?.Clear();

            foreach (var snapshot in algoFeedbackSnapshots)
            {
                var currentSnapshotIsInFrequency = i++ % frequency == 0;
                if (!currentSnapshotIsInFrequency)
                {
                    // going to skip all snapsthos which are not on the visual
                    continue;
                }

                PopulateSeriesData(snapshot.FeedbackDateTimeUTC.ToLocalTime(), snapshot);
            }

        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(this.PopulateAlgoFromSnapshot));
        }
    }

    private void PopulateSeriesData(DateTime algoFeedbackUtc, ExecutionAlgoFeedbackDTO algoFeedback)
    {
        // Feedback of any other type is ignored and leaves the counter unchanged.
        if (algoFeedback is not SmartTWAPFeedbackDTO x)
        {
            return;
        }
        var localTime = algoFeedbackUtc.ToLocalTime();

        // Set by the first plotted point only; later rebuilds keep it.
        this._firstDataPointTimestamp ??= localTime;
        // Initial non filled quantity
        var filledAndUnfilledAbs = x.FilledVolumeAbs + Math.Abs(algoFeedback.UnfilledActiveVolume);
        // Example: filled 300 with unfilled -200 gives 500, since unfilled volume is taken as its
        // absolute value. Only these two series types get a new LastValue.
        foreach (var chartSeries in this._allDataCollectionsForChart.OfType<SwChartSeries<DateTimePoint>>().ToList())
        {
            chartSeries.LastValue = chartSeries.Type switch
            {
                SwChartSeriesType.TWapFillAndOpen => filledAndUnfilledAbs,
                SwChartSeriesType.AvgExecPx => x.FilledVolumeAbs,
                _ => chartSeries.LastValue
            };
        }
        this.TryAddDataPoint(this._filledAndOpenSeries, localTime, x.FilledVolumeAbs + Math.Abs(algoFeedback.UnfilledActiveVolume));
        this.TryAddDataPoint(this._filledSeries, localTime, x.FilledVolumeAbs);
        this._algoFeedbackSnapshotsCurrentlyPlotted++;
    }

    /// <summary>
    /// A null series or value adds nothing. Otherwise the value first widens the Y range and is
    /// then stored as a double.
    /// </summary>
    private void TryAddDataPoint(SwChartSeries<DateTimePoint>? series, DateTime localTime, decimal? value)
    {
        if (series == null || value == null)
        {
            return;
        }

        this.UpdateMinMaxYAxisValues(new decimal?(value.Value));
        series.Add(new DateTimePoint(localTime, new double?((double)value.Value)));

    }

    /// <summary>
    /// The start time is refreshed on each call, falling back to the current UTC time while
    /// algoTriggeredStartTime is null. Bands are cleared and replotted until a non-null start has
    /// been used, then never again. The X axis is shown only from then on.
    /// </summary>
    private void SetChartBoundaries(DateTime? algoTriggeredStartTime)
    {
        this._startTimeUtc = algoTriggeredStartTime ?? DateTime.UtcNow;

        // boundaries and target must only be set once.
        if (this._isBoundarySet)
        {
            return;
        }

        if (this._algoExpectations is SmartTWAPExpectations swTwapExpectations)
        {
            this._targetSeries?.Clear();
            this._boundaryLowerSeries?.Clear();
            this._boundaryUpperSeries?.Clear();
            this.PlotTargetAndBoundaryBands(_targetSeries, swTwapExpectations.Target, _startTimeUtc.Value);
            this.PlotTargetAndBoundaryBands(_boundaryLowerSeries, swTwapExpectations.Lower, _startTimeUtc.Value);
            this.PlotTargetAndBoundaryBands(_boundaryUpperSeries, swTwapExpectations.Upper, _startTimeUtc.Value);
            this._isBoundarySet = algoTriggeredStartTime != null;
            if (this.Chart != null)
            {
                this.Chart.XAxisVisible = this._isBoundarySet;
            }
        }

        this.SetChartParameters();
    }

    private SwChartSeries<DateTimePoint> GetNewChartSeries(SwChartSeriesType swChartSeriesType, string? seriesName = null)
    {
        return new SwChartSeries<DateTimePoint>
        {
            Name = seriesName ?? swChartSeriesType.ToString(),
            Type = swChartSeriesType,

        };
    }

    /// <summary>
    /// For SmartTWAP params, end = start + TotalTimeSpanInSeconds, e.g. 10:00:00 plus 3600 gives
    /// 11:00:00. Otherwise the previous end time is kept.
    /// </summary>
    private void SetChartParameters()
    {
        if (this._startTimeUtc.HasValue && this._algoParams is SmartTWAPParams twap)
        {
            this._endTimeUtc = this._startTimeUtc.Value.AddSeconds(twap.TotalTimeSpanInSeconds);
        }
        this.Chart?.SetChartParameters(this._startTimeUtc, this._endTimeUtc, this._minYAxisValue, this._maxYAxisValue);
    }

    /// <summary>
    /// Keys are second offsets from the start, shifted to local time: key 60 with value 500 plots
    /// 500 at start + 60 s.
    /// </summary>
    private void PlotTargetAndBoundaryBands(SwChartSeries<DateTimePoint>? series, Dictionary<int, decimal> incomingData, DateTime startTimeUtc)
    {
        foreach (KeyValuePair<int, decimal> entry in incomingData)
        {
            TryAddDataPoint(series, startTimeUtc.ToLocalTime().AddSeconds(entry.Key), incomingData[entry.Key]);
        }
    }

    /// <summary>
    /// The explicit null tests are needed because lifted comparisons against a null decimal? are
    /// false. Example: with a range of 100–500, a value of 50 sets min to 50 and pushes the range
    /// to the chart, while 300 changes nothing.
    /// </summary>
    private void UpdateMinMaxYAxisValues(decimal? value)
    {
        if (value == null)
        {
            return;
        }

        bool changesMade = false;
        if (_minYAxisValue > value || _minYAxisValue == null)
        {
            _minYAxisValue = value;
            changesMade = true;
        }

        if (_maxYAxisValue < value || _maxYAxisValue == null)
        {
            _maxYAxisValue = value;
            changesMade = true;
        }

        if (changesMade)
        {
            this.SetChartParameters();
        }
    }

    /// <summary>
    /// The feedback unsubscribe task is discarded, not awaited.
    /// </summary>
    public void Dispose()
    {
        this._algo.SubscribeToInfoNotifications(SWSubscribeType.UNSUBSCRIBE, OnAlgoInfoNotification);
        _ = this._algo.SubscribeToFeedbackNotifications(SWSubscribeType.UNSUBSCRIBE, OnFeedbackNotification);
        this.Legend?.Dispose();
        this.Chart?.Dispose();
    }
}
