/*
 * Builds and keeps current a time-based chart of one automation: one line series per condition
 * showing its distance to trigger, plus marker sections for fired actions, automation edits and
 * gaps with no data. The constructor loads the latest automation model synchronously, draws it
 * from stored snapshots, and then subscribes to the worker's condition, action and revision
 * callbacks. Each callback holds a single-slot semaphore, so the three handlers never change the
 * shared series, sections and time bounds at the same time. Y bounds grow as values arrive and are
 * applied on the main-thread scheduler, and legend visibility changes can replace them.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using ConcurrentCollections;
using DynamicData;
using DynamicData.Binding;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services.Charts;
using MITEVEX.ViewModels.ViewModels.Automations;
using MITEVEX.ViewModels.ViewModels.Charts;
using SWChartSeries = MITEVEX.ViewModels.ViewModels.Charts.SwChartSeries<LiveChartsCore.Defaults.DateTimePoint>;

namespace MITEVEX.ViewModels.ViewModels.Automations.Charting;

public class AutomationChartViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Cap on points per condition series. When a live count passes it, the chart is rebuilt from
    /// snapshots thinned to about two thirds of this value.
    /// </summary>
    private const int _maxDataPointsPerSeries = 800;

    private readonly IAutomationWorker _automationWorker;

    private readonly ObservableCollection<ChartSeries<DateTimePoint>> _allChartSeries;
    private readonly ObservableCollection<ChartSection> _allChartSections;

    /// <summary>
    /// Routes incoming points to their series by condition id. Entries are added only in
    /// CreateConditionSeries, so a point for a condition without a series is dropped.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SWChartSeries> _trackedChartSeriesById;

    /// <summary>
    /// Local time of each condition's previous point, used as the start of a NoData section when a
    /// null distance arrives.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTime> _lastConditionPointLocal;
    /// <summary>
    /// Points added per condition since the last rebuild or reset. OnConditionUpdate compares this
    /// count with _maxDataPointsPerSeries.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, int> _seriesDataPointCounts;

    /// <summary>
    /// Condition ids that already have a series. It keeps CreateConditionSeries to one series per
    /// condition and lets OnAutomationRevisionUpdate detect a wholly new condition list.
    /// </summary>
    private readonly ConcurrentHashSet<Guid> _knownConditionSeries;

    private readonly IDisposable? _legendSubscription;

    /// <summary>
    /// With an initial count of 1, this acts as a mutual-exclusion lock for the async handlers.
    /// </summary>
    private readonly SemaphoreSlim _chartSourceSemaphore = new(1);

    #region Public Fields

    public CartesianChartViewModel Chart { get; }

    public SwCartesianChartLegendViewModel Legend { get; }

    #endregion 

    #region Fields
    /// <summary>
    /// Set by GetLatestAutomationModel and left unchanged if that fetch throws.
    /// PopulateChartFromSnapshot draws nothing while it is null.
    /// </summary>
    private AutomationModel? _latestAutomationWorker;

    /// <summary>
    /// Start and end bound the x axis through SetChartParameters, and each of them widens as
    /// sections and points arrive.
    /// </summary>
    private DateTime? _startTimeUtc;
    private DateTime? _endTimeUtc;
    /// <summary>
    /// Earliest condition point time and earliest action time. Together they form the cutoff before
    /// which edit sections are not drawn.
    /// </summary>
    private DateTime? _earliestValidDTTUtc;
    private DateTime? _earliestActionUtc;

    /// <summary>
    /// Null until the first value or legend bound arrives. Incoming data can only widen them, and
    /// the legend can overwrite them.
    /// </summary>
    private decimal? _minYAxisValue;
    private decimal? _maxYAxisValue;

    /// <summary>
    /// Starts true so that the first revision callback is ignored. The handler then flips it and
    /// returns.
    /// </summary>
    private bool _isEditsSubscribedMessage = true;
    #endregion

    /// <summary>
    /// Becomes the SeriesId of the next series created. It is reset to zero when the condition list
    /// is replaced.
    /// </summary>
    private int _nextSeriesId;
    /// <summary>
    /// Number of action execution times seen last. It lets OnAutomationActionUpdate skip updates
    /// that bring no new action.
    /// </summary>
    private int _actionsTriggeredCount;

    #region Constructor

    public AutomationChartViewModel(IAutomationWorker automationWorker)
    {
        var rangePercentage = 100;

        _allChartSeries = [];
        _allChartSections = [];

        _trackedChartSeriesById = [];

        _lastConditionPointLocal = [];
        _seriesDataPointCounts = [];

        _knownConditionSeries = [];

        _automationWorker = automationWorker;

        // Must run before PopulateChartFromSnapshot, which returns at once when the model is null.
        GetLatestAutomationModel();

        // The chart observes both collections as change sets, so adding, clearing or removing
        // series and sections here reaches the chart.
        Chart = new CartesianChartViewModel(
            _allChartSeries.ToObservableChangeSet(),
            LiveChartsSwCartesianChartService.CreateSeries,
            _allChartSections.ToObservableChangeSet(),
            LiveChartsSwCartesianChartService.CreateRectangularSection,
            yAxisLabeler: LiveChartsAxisFormatHelper.GetDefaultYAxisLabeler(0.01m, true, rangePercentage),
            yAxisNames: ["Distance to trigger (%)"]);

        Legend = new SwCartesianChartLegendViewModel(Chart, _allChartSeries, [], [SwChartSeriesType.ActionsFired, SwChartSeriesType.AutomationEdited, SwChartSeriesType.NoData], true, true);
        // Every legend visibility change reapplies the axis bounds through
        // SetChartParametersOnVisibility.
        _legendSubscription = Legend?.VisibilityChanged.Subscribe(SetChartParametersOnVisibility);

        // Initial drawing happens before the subscriptions below, so the handlers start from
        // series that already exist.
        PopulateChartFromSnapshot();

        _automationWorker.SubscribeToConditionUpdate(SWSubscribeType.Subscribe, OnConditionUpdate);
        _automationWorker.SubscribeToAutomationUpdate(SWSubscribeType.Subscribe, OnAutomationActionUpdate);
        _automationWorker.SubscribeToAutomationRevisionUpdate(SWSubscribeType.Subscribe, OnAutomationRevisionUpdate);
    }

    #endregion

    #region Initial Load

    /// <summary>
    /// Rebuilds all points and sections from _latestAutomationWorker. Existing series are emptied
    /// but kept, and conditions without a series get one. Each condition's snapshots are added at a
    /// thinned stride, then each action time gets an ActionsFired section. Unless the model has no
    /// actions and no conditions, each historical revision then gets an AutomationEdited section.
    /// </summary>
    private void PopulateChartFromSnapshot()
    {
        try
        {
            if (_latestAutomationWorker == null) return;
            // Values from the model win. The existing bounds are kept only where the model's
            // values are null.
            _startTimeUtc = _latestAutomationWorker.FirstStartTimeUtc ?? _startTimeUtc;
            _endTimeUtc = _latestAutomationWorker.ExpireyDateUtc ?? _endTimeUtc;

            _seriesDataPointCounts.Clear();
            _lastConditionPointLocal.Clear();

            // 800 / 1.5 = 533.33, which rounds to 533. That leaves room for live points before the
            // cap is reached again.
            var maxPointPerSeries = Math.Round(_maxDataPointsPerSeries / (decimal)1.5);
            foreach (var series in _allChartSeries)
            {
                series.Clear();
            }
            _allChartSections.Clear();

            var conditionModelTemp = _latestAutomationWorker.ConditionModels.ToList();

            foreach (var condition in conditionModelTemp)
            {
                var conditionSnapShotsTemp = condition.ConditionStateSnapshots.ToList();

                // Rounding goes toward positive infinity, so this works as a ceiling. For example,
                // 1200 snapshots / 533 = 2.25 becomes 3, and every third snapshot is plotted for
                // 400 points. With zero snapshots the result is 0, which is clamped to 1 below.
                var numOfPointsPerModulo = Math.Round(conditionSnapShotsTemp.Count / maxPointPerSeries, MidpointRounding.ToPositiveInfinity);
                if (numOfPointsPerModulo < 1) // only for performance issue
                    numOfPointsPerModulo = 1;

                // Starts the count at zero so it reflects only the plotted points after thinning,
                // not every snapshot.
                _seriesDataPointCounts[condition.Id] = 0;

                var index = 0;
                CreateConditionSeries(condition.Id);
                foreach (var snapshot in conditionSnapShotsTemp)
                {
                    // The post-increment compares the old index, so snapshot 0 is always kept,
                    // then indexes 3, 6 and so on for a stride of 3.
                    if (index++ % numOfPointsPerModulo != 0) continue;

                    _seriesDataPointCounts[condition.Id] = _seriesDataPointCounts.TryGetValue(condition.Id, out var c) ? c + 1 : 1;

                    PopulateConditionDTT(condition.Id, snapshot.SnapshotTimeStampUtc, snapshot.DistanceToConditionMet, true);
                }
            }

            // Each action time key becomes an ActionsFired section and may move _earliestActionUtc
            // earlier.
            foreach (var actionExecutionTime in _latestAutomationWorker.ActionsExecutionTimesUtc.ToList())
            {
                AddNewAutomationRevisionsAndActionsMet(actionExecutionTime.Key, true, false);
            }

            // Baseline for OnAutomationActionUpdate, so actions drawn here are not added again by
            // the next update with the same count.
            _actionsTriggeredCount = _latestAutomationWorker.ActionsExecutionTimesUtc.Count;

            if (_actionsTriggeredCount == 0 && _latestAutomationWorker.ConditionModels.Count == 0)
                return;

            foreach (var historicalRevision in _latestAutomationWorker.HistoricalRevisions.ToList())
            {
                AddNewAutomationRevisionsAndActionsMet(historicalRevision.Key, false, false);
            }
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e);
        }
    }

    #endregion

    #region Data Handlers

    /// <summary>
    /// Adds one live distance point under the lock. A null DTO returns early, and the finally block
    /// still releases the lock.
    /// </summary>
    private async Task OnConditionUpdate(ConditionUpdateDTO conditionUpdateDTO)
    {
        await _chartSourceSemaphore.WaitAsync(); 
        try
        {
            if (conditionUpdateDTO == null) return;

            // The count rises even when the condition has no tracked series. In that case
            // PopulateConditionDTT drops the point.
            _seriesDataPointCounts[conditionUpdateDTO.ConditionId] = _seriesDataPointCounts.TryGetValue(conditionUpdateDTO.ConditionId, out var c) ? c + 1 : 1;
            // Once a series passes 800 points, the whole chart is cleared and refilled from the
            // latest model's snapshots at the thinned rate. After that, the new point is added on
            // top.
            if (_seriesDataPointCounts[conditionUpdateDTO.ConditionId] > _maxDataPointsPerSeries)
            {
                // Blocks on the worker's task while the lock is held, then rebuilds. The rebuild
                // resets every count to its thinned value.
                GetLatestAutomationModel();
                PopulateChartFromSnapshot();
            }

            PopulateConditionDTT(conditionUpdateDTO.ConditionId, conditionUpdateDTO.UpdateUtc, conditionUpdateDTO.ConditionDistanceToTrigger, false);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
        finally
       {
            _chartSourceSemaphore.Release();
        }
    }

    /// <summary>
    /// Reacts only when the number of execution times has changed, and then draws a section only
    /// for the newest time. If the count falls to zero, Max throws on the empty collection and the
    /// exception is logged.
    /// </summary>
    private async Task OnAutomationActionUpdate(AutomationUpdateDTO updateDTO)
    {
        await _chartSourceSemaphore.WaitAsync(); 
        try
        {
            if (_actionsTriggeredCount == updateDTO.ActionExecutionTimesUtc.Count) return;

            _actionsTriggeredCount = updateDTO.ActionExecutionTimesUtc.Count;

            var latestTime = updateDTO.ActionExecutionTimesUtc.Max();

            AddNewAutomationRevisionsAndActionsMet(latestTime, true, false);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
        finally
        {
            _chartSourceSemaphore.Release();
        }
    }

    private async Task OnAutomationRevisionUpdate(AutomationRevisionUpdateDTO revisionUpdateDTO)
    {
        // Checked outside the lock, so only the first callback is skipped.
        if (_isEditsSubscribedMessage)
        {
            _isEditsSubscribedMessage = false;
            return;
        }

        await _chartSourceSemaphore.WaitAsync(); 
        try
        {
            var conditions = revisionUpdateDTO.LatestRevision.ConditionModels.ToList();
            // The list counts as new when none of its conditions already has a series. An empty
            // condition list also counts as new, because Any returns false.
            var isNewConditionList = !conditions.Any(condition => _knownConditionSeries.Contains(condition.Id));

            // Must come before processing, so that CreateConditionSeries sees the cleared known
            // set and builds fresh series.
            ResetDataSources(isNewConditionList);

            ProcessAutomationRevisionUpdate(revisionUpdateDTO, isNewConditionList);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
        finally
        {
            _chartSourceSemaphore.Release();
        }
    }
    #endregion

    #region Workers
    /// <summary>
    /// Marks the revision time with an edit section, then gives each condition in the revision a
    /// series if it lacks one.
    /// </summary>
    private void ProcessAutomationRevisionUpdate(AutomationRevisionUpdateDTO update, bool isNewConditionList)
    {
        try
        {
            AddNewAutomationRevisionsAndActionsMet(update.UpdateUtc, false, isNewConditionList);

            // Existing series keep receiving points; only conditions without a series get one.
            if (Chart == null) return;

            foreach (var condition in update.LatestRevision.ConditionModels.ToList())
            {
                CreateConditionSeries(condition.Id);
            }
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e);
        }
    }

    /// <summary>
    /// Shared by actions (conditionIsMet true, ActionsFired) and revisions (false,
    /// AutomationEdited). It widens the time bounds and suppresses edits that come before the first
    /// data. It records the earliest action, adds a zero-width section and schedules an axis
    /// refresh.
    /// </summary>
    private void AddNewAutomationRevisionsAndActionsMet(DateTime updateUtc, bool conditionIsMet, bool isNewConditionList)
    {
        try
        {
            // Edits are skipped when the model has no actions and no conditions. Actions are never
            // skipped by this check.
            if(!conditionIsMet && _latestAutomationWorker != null && _actionsTriggeredCount == 0 && _latestAutomationWorker.ConditionModels.Count == 0)
                return;

            // The start moves back to an edit only when the whole condition list is new.
            if (_startTimeUtc == null || (isNewConditionList && updateUtc < _startTimeUtc))
                _startTimeUtc = updateUtc;

            if (_endTimeUtc == null || updateUtc > _endTimeUtc)
                _endTimeUtc = updateUtc;

            //Removing the DTT section when an action is met
            var earliestValidDTTUtc = _earliestValidDTTUtc;

            // Uses the earlier of first point and first action as the cutoff. For example, a first
            // point at 10:05 and a first action at 10:02 give a cutoff of 10:02.
            if (_earliestActionUtc != null && (earliestValidDTTUtc == null || _earliestActionUtc < earliestValidDTTUtc))
            {
                earliestValidDTTUtc = _earliestActionUtc;
            }

            if (!conditionIsMet && earliestValidDTTUtc != null && updateUtc < earliestValidDTTUtc)
                return;

            // When the cutoff is null, this lifted comparison is false. Otherwise any update at or
            // after the cutoff snaps the x-axis start to it.
            if (updateUtc >= earliestValidDTTUtc)
                _startTimeUtc = earliestValidDTTUtc;

            if (isNewConditionList && !conditionIsMet && updateUtc < _startTimeUtc) return;

            if (conditionIsMet && (_earliestActionUtc == null || updateUtc < _earliestActionUtc))
                _earliestActionUtc = updateUtc;

            //add sections
            var updateUtcLocal = updateUtc.ToLocalTime();
            var sectionType = conditionIsMet ? SwChartSeriesType.ActionsFired : SwChartSeriesType.AutomationEdited;
            // Start and end are equal, so the section marks a single instant.
            _allChartSections.Add(GetNewChartSection(updateUtcLocal, updateUtcLocal, sectionType));
            // With a null value the y bounds never change: a null bound is set to null, and the
            // other comparisons are false. This call mainly refreshes the x range.
            ScaleYAxisOnIncomingData(null, sectionType, 0);
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e);
        }
    }

    /// <summary>
    /// Idempotent per condition id. A second call for the same id does nothing.
    /// </summary>
    private void CreateConditionSeries(Guid conditionId)
    {
        if (_knownConditionSeries.Contains(conditionId)) return;

        _knownConditionSeries.Add(conditionId);

        var chartSeries = GetNewChartSeries(SwChartSeriesType.DistanceToTrigger, GetNameForCondition(conditionId));

        // Incremented after GetNewChartSeries, so the first series gets id 0.
        _nextSeriesId++;
        _allChartSeries.Add(chartSeries);
        _trackedChartSeriesById.TryAdd(conditionId, chartSeries);
    }

    /// <summary>
    /// Adds one point for a tracked condition. It widens the x bounds and lowers
    /// _earliestValidDTTUtc, and for a null distance it adds a NoData section spanning from the
    /// condition's previous point to this one.
    /// </summary>
    private void PopulateConditionDTT(Guid conditionId, DateTime dateTimeUtc, decimal? distanceToTrigger, bool isSnapshot)
    {
        try
        {
            if (Chart == null) return;
            if (!_trackedChartSeriesById.TryGetValue(conditionId, out var conditionSeries)) return;

            if (_startTimeUtc == null || dateTimeUtc < _startTimeUtc)
                _startTimeUtc = dateTimeUtc;

            if (_endTimeUtc == null || dateTimeUtc > _endTimeUtc)
                _endTimeUtc = dateTimeUtc;

            //Removing the last DTT section when an action is met
            if (_earliestValidDTTUtc == null || dateTimeUtc < _earliestValidDTTUtc)
                _earliestValidDTTUtc = dateTimeUtc;

            var dateTimeLocal = dateTimeUtc.ToLocalTime();

            if (distanceToTrigger == null)
            {
                // For a condition's first point, the default is this point's own time, which gives
                // a zero-width NoData section.
                var lastConditionPointLocalTime = _lastConditionPointLocal.GetValueOrDefault(conditionId, dateTimeLocal);
                _allChartSections.Add(GetNewChartSection(lastConditionPointLocalTime, dateTimeLocal, SwChartSeriesType.NoData));
            }

            _lastConditionPointLocal[conditionId] = dateTimeLocal;

            // A null distance is stored as a point with a null Y value.
            conditionSeries.Add(new DateTimePoint(dateTimeLocal, distanceToTrigger == null ? null : (double)distanceToTrigger));
            conditionSeries.LastValue = distanceToTrigger;
            ScaleYAxisOnIncomingData(distanceToTrigger, SwChartSeriesType.DistanceToTrigger, conditionSeries.SeriesId);
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e);
        }
    }

    /// <summary>
    /// Blocks on the worker's task with Result. On failure the previous model is kept and the
    /// exception is logged.
    /// </summary>
    private void GetLatestAutomationModel()
    {
        try
        {
            _latestAutomationWorker = _automationWorker.GetLatestAutomationModel().Result;
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e);
        }
    }

    /// <summary>
    /// Acts only for a wholly new condition list. It drops every series and the tracking state,
    /// resets ids and the earliest point, and removes NoData sections and edit sections.
    /// ActionsFired sections and _earliestActionUtc are kept.
    /// </summary>
    private void ResetDataSources(bool isNewConditionList)
    {
        if (!isNewConditionList) return;

        _nextSeriesId = 0;

        _earliestValidDTTUtc = null;

        _lastConditionPointLocal.Clear();
        _seriesDataPointCounts.Clear();

        _knownConditionSeries.Clear();
        _trackedChartSeriesById.Clear();

        _allChartSeries.Clear();

        // DefaultIfEmpty(null) makes Min return null when there are no action sections, instead of
        // throwing.
        var firstActionStart = _allChartSections
            .OfType<SwChartSection>()
            .Where(section => section is { Type: SwChartSeriesType.ActionsFired, XAxisStart: not null })
            .Select(section => section.XAxisStart)
            .DefaultIfEmpty(null)
            .Min();

        // Edit sections at or after the first action survive. With no action, every edit section
        // is removed.
        var sectionsToRemove = _allChartSections.OfType<SwChartSection>()
            .Where(section => section.Type == SwChartSeriesType.NoData ||
                             (section.Type == SwChartSeriesType.AutomationEdited &&
                              (firstActionStart == null ||
                               section.XAxisStart == null ||
                               section.XAxisStart < firstActionStart)))
            .ToList();

        foreach (var section in sectionsToRemove)
        {
            _allChartSections.Remove(section);
        }
    }

    private string GetNameForCondition(Guid conditionId)
    {
        var name = "";

        // Fetches the model again, blocking on its task, to look up the condition's display text.
        var condition = _automationWorker.GetLatestAutomationModel().Result.ConditionModels.Where(x => x.Id == conditionId).FirstOrDefault();

        if (condition != null)
            name = condition.GetShortMessage();

        return name;
    }

    private SWChartSeries GetNewChartSeries(SwChartSeriesType swChartSeriesType, string? seriesName = null)
    {
        return new SWChartSeries
        {
            SeriesId = _nextSeriesId,
            Name = seriesName ?? swChartSeriesType.ToString(), 
            Type = swChartSeriesType,
            IsVisible = true
        };
    }

    private SwChartSection GetNewChartSection(DateTime? startTime, DateTime? endTime, SwChartSeriesType swChartSeriesType)
    {
        // Uses ticks of the given local times. The end defaults to the start, which makes a
        // zero-width section.
        return new SwChartSection() { XAxisStart = startTime?.Ticks, XAxisEnd = (endTime ?? startTime)?.Ticks, Type = swChartSeriesType };
    }

    /// <summary>
    /// Pads y by the larger of 4% of the range and 0.1% of the max. For min 10 and max 60 the pad
    /// is 2, so the axis runs from 8 to 62. The x range is padded by 2 seconds on each side.
    /// </summary>
    private void SetChartParameters()
    {
        var maxYForCalc = _maxYAxisValue ?? 0m;
        var minYForCalc = _minYAxisValue ?? 0m;
        // When both bounds are null the pad is 0. The y limits passed on stay null, because lifted
        // arithmetic with null yields null.
        var rangePad = Math.Max(Math.Abs(maxYForCalc - minYForCalc) * 0.2m * 0.2m, Math.Abs(maxYForCalc) * 0.001m);

        var xMin = _startTimeUtc?.ToLocalTime().AddSeconds(-2);
        var xMax = _endTimeUtc?.ToLocalTime().AddSeconds(2);
        if (Chart == null) return;

        Chart.SetChartParameters(
            xMin,
            xMax,
            _minYAxisValue - rangePad,
            _maxYAxisValue + rangePad);
    }

    /// <summary>
    /// Takes each non-null bound from the legend as is, replacing the data-driven bound, then
    /// reapplies all chart parameters.
    /// </summary>
    private void SetChartParametersOnVisibility(SwCartesianChartLegendItemViewModel? minMaxFromLegend)
    {
        try
        {
            if (Legend == null) return;

            if (Legend.MinYAxisValue != null)
                _minYAxisValue = Legend.MinYAxisValue;

            if (Legend.MaxYAxisValue != null)
                _maxYAxisValue = Legend.MaxYAxisValue;

            SetChartParameters();
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e);
        }
    }

    /// <summary>
    /// Runs later on the main-thread scheduler, not on the caller's thread. Values from series
    /// hidden in the legend do not move the bounds.
    /// </summary>
    private void ScaleYAxisOnIncomingData(decimal? value, SwChartSeriesType type, int seriesId)
    {
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            try
            {
                if (Legend != null && !Legend.IsLegendItemVisible(type, seriesId)) return;

                if (_minYAxisValue == null || _minYAxisValue > value) _minYAxisValue = value;
                if (_maxYAxisValue == null || _maxYAxisValue < value) _maxYAxisValue = value;
   
                SetChartParameters();
            }
            catch (Exception e)
            {
                GlobalServices.Logger.Error_UI(e);
            }
        });
    }

    #endregion

    /// <summary>
    /// Unsubscribes all three worker callbacks before disposing the legend subscription, the legend
    /// and the chart.
    /// </summary>
    public void Dispose()
    {
        _automationWorker.SubscribeToConditionUpdate(SWSubscribeType.UnsubscribeAsync, OnConditionUpdate);
        _automationWorker.SubscribeToAutomationUpdate(SWSubscribeType.UnsubscribeAsync, OnAutomationActionUpdate);
        _automationWorker.SubscribeToAutomationRevisionUpdate(SWSubscribeType.UnsubscribeAsync, OnAutomationRevisionUpdate);
        _legendSubscription?.Dispose();
        Legend?.Dispose();
        Chart?.Dispose();
    }
}
