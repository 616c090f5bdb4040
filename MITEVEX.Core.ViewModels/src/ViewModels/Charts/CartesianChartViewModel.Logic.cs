using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Alias;
using DynamicData.Binding;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Platform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace MITEVEX.Core.ViewModels.ViewModels.Charts;

public partial class CartesianChartViewModel
{
    /// <summary>
    /// Passed to every seriesCreator and sectionCreator call, so each created series and section
    /// receives the id of the chart that owns it.
    /// </summary>
    public Guid InstanceId { get; } = Guid.NewGuid();

    /// <summary>
    /// The chart X-Axis.
    /// </summary>
    [ObservableProperty]
    public partial IEnumerable? XAxis { get; set; }


    /// <summary>
    /// The chart Y-Axis.
    /// </summary>
    [ObservableProperty]
    public partial IEnumerable? YAxis { get; set; }

    /// <summary>
    /// Flag indicating whether the X-Axis is visible.
    /// </summary>
    [ObservableProperty]
    public partial bool XAxisVisible { get; set; } = true;

    /// <summary>
    /// Flag indicating whether the Y-Axis is visible.
    /// </summary>
    [ObservableProperty]
    public partial bool YAxisVisible { get; set; } = true;

    /// <summary>
    /// Flag indicating whether the chart zoom reset button is visible.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowChartZoomResetButton { get; set; }


    /// <summary>
    /// Y-axis names are matched by position: the first name goes to the first ICartesianAxis in
    /// YAxis, and so on.
    /// </summary>
    private readonly string[]? _yAxisNames;
    private readonly IDisposable _seriesSourceSubscription;
    private readonly IDisposable _seriesDataCountSubscription;
    private readonly IDisposable? _chartSectionDataCountSubscription;
    private readonly IDisposable? _sectionSourceSubscription;
    private readonly Func<double, string> _xAxisLabeler;
    private readonly Func<double, string> _yAxisLabeler;
    private readonly ObservableCollectionExtended<ISeries<DateTimePoint>> _seriesCollection = [];
    private readonly ObservableCollectionExtended<CoreSection> _sectionCollection = [];
    private readonly Dictionary<object, CoreSection> _managedChartSections = [];
    private bool _xAxisReady;
    private bool _yAxisReady;
    private bool _seriesCollectionHasData;
    private bool _sectionCollectionHasData;
    /// <summary>
    /// X limits are stored as local-time ticks so they share the same numeric scale the X axis
    /// uses. A null value here leaves the axis to autoscale.
    /// </summary>
    private long? _minXAxisValue;
    private long? _maxXAxisValue;
    private decimal? _minYAxisValue;
    private decimal? _maxYAxisValue;
    private bool _isDisposed;


    /// <summary>
    /// Initializes a new instance of the <see cref="CartesianChartViewModel"/> class.
    /// </summary>
    /// <param name="seriesSource">The collection containing series to be plotted on the chart.</param>
    /// <param name="seriesCreator">The function used to transform each series.</param>
    /// <param name="chartSectionSource">The optional collection of chart sections used to highlight or annotate areas on the chart.</param>
    /// <param name="sectionCreator">The function used to transform each section.</param>
    /// <param name="xAxisLabeler">The optional function used to format the X-axis labels. If not provided, a default time-based formatter is applied.</param>
    /// <param name="yAxisLabeler">The optional function used to format the Y-axis labels. If not provided, a default numeric formatter is applied.</param>
    /// <param name="yAxisNames">Optional: Allows setting names for the Y Axis by their order of definition.</param>
    public CartesianChartViewModel(
        IObservable<IChangeSet<ChartSeries<DateTimePoint>>> seriesSource,
        Func<Guid, ChartSeries<DateTimePoint>, ISeries> seriesCreator,
        IObservable<IChangeSet<ChartSection>>? chartSectionSource = null,
        Func<Guid, ChartSection, CoreSection>? sectionCreator = null,
        Func<double, string>? xAxisLabeler = null,
        Func<double, string>? yAxisLabeler = null,
        string[]? yAxisNames = null)
    {
        _xAxisLabeler = xAxisLabeler ?? LiveChartsAxisFormatHelper.GetDefaultXAxisLabeler();
        _yAxisLabeler = yAxisLabeler ?? LiveChartsAxisFormatHelper.GetDefaultYAxisLabeler();
        _yAxisNames = yAxisNames;

        SeriesCollection = _seriesCollection;

        // The bound collection feeds the view, so Transform and Bind run on the main thread.
        // DisposeMany disposes source series as they leave the change set.
        _seriesSourceSubscription = seriesSource.ObserveOn(RxApp.MainThreadScheduler)
            .DisposeMany()
            .Transform(series => (ISeries<DateTimePoint>)seriesCreator(InstanceId, series))
            .Bind(_seriesCollection)
            .Subscribe();

        // Emits only when the "any series has at least two points" answer flips. AutoRefresh
        // re-runs the check whenever a Data collection's Count changes. An empty series list
        // yields false.
        _seriesDataCountSubscription = seriesSource
            .Select(series => series.Data)
            .AutoRefresh(seriesData => seriesData.Count)
            .ToCollection()
            .Select(list => list.Any(seriesData => seriesData.Count > 1))
            .DistinctUntilChanged()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(hasData =>
            {
                try
                {
                    // Queued callbacks can still run after Dispose, so they stop here.
                    if (IsDisposed) return;
                    // HasData is latched. Once it is true, later emissions are ignored, and
                    // OnHasDataChanged also disposes this subscription.
                    if (HasData) return;

                    _seriesCollectionHasData = hasData;
                    UpdateChartHasData();
                }
                catch (Exception ex)
                {
                    Logger?.Log(LogLevel.Error, ex, "Failed to update series HasData for Cartesian Chart.");
                }
            });

        // Any change set with at least one change marks sections as having data. This feeds
        // HasData even when no sectionCreator is given. Like the series flag, it is ignored once
        // HasData is true.
        _chartSectionDataCountSubscription = chartSectionSource?.ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(sections =>
            {
                try
                {
                    if (IsDisposed) return;
                    if (HasData) return;

                    _sectionCollectionHasData = sections.Count > 0;
                    UpdateChartHasData();
                }
                catch (Exception ex)
                {
                    Logger?.Log(LogLevel.Error, ex, "Failed to update section HasData for Cartesian Chart.");
                }
            });

        SectionCollection = _sectionCollection;

        // Sections are only drawn when both the source and the creator are supplied.
        if (chartSectionSource is not null && sectionCreator is not null)
        {
            // Buffer groups change sets into 250 ms windows so the section collection is updated
            // in batches. Buffer also emits empty lists for quiet windows, which the Where filter
            // drops. The timer runs off the UI thread, hence the ObserveOn.
            _sectionSourceSubscription = chartSectionSource.Buffer(TimeSpan.FromMilliseconds(250))
                .Where(batches => batches.Count > 0)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(batches =>
                {
                    try
                    {
                        if (IsDisposed) return;

                        UpdateChartSections(batches, sectionCreator);
                    }
                    catch (Exception ex)
                    {
                        Logger?.Log(LogLevel.Error, ex, "Error processing chart sections for Cartesian Chart.");
                    }
                });
        }
    }


    /// <summary>
    /// Updates the chart axis limits and marks the chart as initialized when all required parameters are provided.
    /// Also updates the series time range used to reset the chart view.
    /// </summary>
    /// <param name="xAxisMin">The minimum value for the X-axis.</param>
    /// <param name="xAxisMax">The maximum value for the X-axis.</param>
    /// <param name="yAxisMin">The minimum value for the Y-axis.</param>
    /// <param name="yAxisMax">The maximum value for the Y-axis.</param>
    public void SetChartParameters(
        DateTime? xAxisMin = null,
        DateTime? xAxisMax = null,
        decimal? yAxisMin = null,
        decimal? yAxisMax = null
    )
    {
        try
        {
            // A null argument keeps the previously stored limit, so a limit cannot be cleared back
            // to autoscale through this method. DateTime values of Unspecified kind are treated as
            // UTC by ToLocalTime.
            _minXAxisValue = xAxisMin?.ToLocalTime().Ticks ?? _minXAxisValue;
            _maxXAxisValue = xAxisMax?.ToLocalTime().Ticks ?? _maxXAxisValue;
            _minYAxisValue = yAxisMin ?? _minYAxisValue;
            _maxYAxisValue = yAxisMax ?? _maxYAxisValue;
            // If the axes are not assigned yet, the limits are only stored here. They are applied
            // when OnXAxisChanged or OnYAxisChanged calls TryMarkChartAsInitialized.
            TryMarkChartAsInitialized();
        }
        catch (Exception ex)
        {
            Logger?.Log(LogLevel.Error, ex, "Failed to parameters for Cartesian Chart.");
        }
    }


    /// <summary>
    /// Determines whether the chart is fully initialized
    /// </summary>
    private void TryMarkChartAsInitialized()
    {
        // IsInitialized is only ever set to true here. The readiness flags never return to false,
        // so neither does IsInitialized.
        if (_xAxisReady && _yAxisReady)
        {
            IsInitialized = true;
        }

        // This runs even before initialization, so that ShowChart stays false and any axes already
        // assigned get their labelers and limits. Both touch view-bound objects, hence the main
        // thread.
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            try
            {
                if (IsDisposed) return;
                ShowHideChart();
                SetChartAxis();
            }
            catch (Exception ex)
            {
                Logger?.Log(LogLevel.Error, ex, "Failed to mark Cartesian Chart as Initialized.");
            }
        });
    }

    /// <summary>
    /// Configures the visibility of the axis, as well the way their labels are calculated and how far are they allowed to zoom.
    /// </summary>
    private void SetChartAxis()
    {
        if (XAxis != null)
        {
            foreach (var axis in XAxis.OfType<ICartesianAxis>())
            {
                axis.Labeler = _xAxisLabeler;
                // Reassigning the stored limits is what undoes a user zoom when ResetChart calls
                // this method.
                axis.MinLimit = _minXAxisValue == null ? null : (double?)_minXAxisValue.Value;
                axis.MaxLimit = _maxXAxisValue == null ? null : (double?)_maxXAxisValue.Value;
                axis.IsVisible = XAxisVisible;
                axis.LabelsDensity = 2;
            }
        }

        if (YAxis != null)
        {
            int i = 0;
            foreach (var axis in YAxis.OfType<ICartesianAxis>())
            {
                // If there are fewer names than axes, the extra axes keep their current name. For
                // example, with 3 axes and 2 names, the third axis is not renamed.
                if (_yAxisNames != null && _yAxisNames.Length >= i + 1)
                {
                    axis.Name = _yAxisNames[i];
                }

                axis.Labeler = _yAxisLabeler;
                // Decimal limits are converted to double, so very long decimal fractions are
                // rounded.
                axis.MinLimit = _minYAxisValue == null ? null : (double?)_minYAxisValue.Value;
                axis.MaxLimit = _maxYAxisValue == null ? null : (double?)_maxYAxisValue.Value;
                axis.IsVisible = YAxisVisible;

                ++i;
            }
        }
    }

    /// <summary>
    /// Restores the axis settings, makes all series visible again and raises <see cref="ChartZoomReset"/>.
    /// </summary>
    [RelayCommand]
    private void ResetChart()
    {
        try
        {
            SetChartAxis();

            // This also undoes any hiding done through ToggleSeriesVisibility.
            foreach (var series in SeriesCollection)
            {
                series.IsVisible = true;
            }

            // Raised after the limits are restored, so that handlers see the reset axes.
            ChartZoomReset?.Invoke(this, EventArgs.Empty);
            ShowChartZoomResetButton = false;
        }
        catch (Exception ex)
        {
            Logger?.Log(LogLevel.Error, ex, "Failed to reset the Cartesian Chart.");
        }
    }

    /// <summary>
    /// Toggles the visibility of the specified chart series.
    /// </summary>
    /// <param name="series">
    /// The series whose visibility will be toggled.
    /// </param>
    [RelayCommand]
    private void ToggleSeriesVisibility(ISeries<DateTimePoint> series)
    {
        try
        {
            // A null series throws here, and the exception is only logged.
            series.IsVisible = !series.IsVisible;
        }
        catch (Exception ex)
        {
            Logger?.Log(LogLevel.Error, ex, "Failed to toggle series visibility for Cartesian Chart.");
        }
    }

    /// <summary>
    /// Updates the chart visibility based on whether the chart both
    /// contains data and has been fully initialized.
    /// </summary>
    private void ShowHideChart()
    {
        // Both conditions are latched to true, so once the chart is shown it stays shown.
        ShowChart = HasData && IsInitialized;
    }

    /// <summary>
    /// Updates the <see cref="HasData"/> property based on whether either the series collection or section collection contains data.
    /// </summary>
    private void UpdateChartHasData()
    {
        HasData = _seriesCollectionHasData || _sectionCollectionHasData;
    }

    /// <summary>
    /// Applies batched chart section change events to the section collection.
    /// </summary>
    /// <param name="batches">The collection of change sets containing section modifications to apply.</param>
    /// <param name="sectionCreator">A factory function used to create the corresponding <see cref="CoreSection"/>.</param>
    private void UpdateChartSections(IList<IChangeSet<ChartSection>> batches, Func<Guid, ChartSection, CoreSection>? sectionCreator)
    {
        // Disposal is checked both before posting and inside the posted action, because Dispose
        // can run in between.
        if (sectionCreator is null || IsDisposed) return;

        // Posted at Background priority even though it is already on the main thread. The section
        // changes therefore run after higher-priority UI work.
        PlatformServices.Dispatcher.Post(() =>
        {
            try
            {
                if (IsDisposed) return;

                foreach (var batch in batches)
                {
                    foreach (var change in batch)
                    {
                        // Other reasons, such as Moved and Refresh, leave the section collection
                        // unchanged.
                        switch (change.Reason)
                        {
                            case ListChangeReason.Add:
                                {
                                    var source = change.Item.Current;
                                    var section = sectionCreator(InstanceId, source);

                                    // The map is keyed by the source object. If an equal source is
                                    // added again, its entry is overwritten, and the earlier
                                    // section stays in the collection with no entry left to remove
                                    // it by.
                                    _managedChartSections[source] = section;
                                    _sectionCollection.Add(section);

                                    break;
                                }

                            case ListChangeReason.AddRange:
                                {
                                    foreach (var source in change.Range)
                                    {
                                        var section = sectionCreator(InstanceId, source);

                                        _managedChartSections[source] = section;
                                        _sectionCollection.Add(section);
                                    }

                                    break;
                                }

                            case ListChangeReason.Remove:
                                {
                                    var source = change.Item.Current;

                                    // Sources that were never mapped are ignored.
                                    if (_managedChartSections.TryGetValue(source, out var section))
                                    {
                                        _sectionCollection.Remove(section);
                                        _managedChartSections.Remove(source);
                                    }

                                    break;
                                }

                            case ListChangeReason.RemoveRange:
                                {
                                    foreach (var source in change.Range)
                                    {
                                        if (_managedChartSections.TryGetValue(source, out var section))
                                        {
                                            _sectionCollection.Remove(section);
                                            _managedChartSections.Remove(source);
                                        }
                                    }

                                    break;
                                }

                            case ListChangeReason.Replace:
                                {
                                    var oldSource = change.Item.Previous.Value;
                                    var newSource = change.Item.Current;

                                    // The new section is only created and stored when the old one
                                    // is still known and still in the collection. Otherwise the
                                    // new source is not added at all.
                                    if (_managedChartSections.TryGetValue(oldSource, out var oldSection))
                                    {
                                        var index = _sectionCollection.IndexOf(oldSection);

                                        if (index >= 0)
                                        {
                                            var newSection = sectionCreator(InstanceId, newSource);

                                            // The section is replaced in place so it keeps its
                                            // position in the collection.
                                            _sectionCollection[index] = newSection;
                                            _managedChartSections.Remove(oldSource);
                                            _managedChartSections[newSource] = newSection;
                                        }
                                    }

                                    break;
                                }

                            case ListChangeReason.Clear:
                                {
                                    // This also removes sections that are no longer in the map.
                                    _sectionCollection.Clear();
                                    _managedChartSections.Clear();
                                    break;
                                }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger?.Log(LogLevel.Error, ex, "Error processing chart sections for Cartesian Chart.");
            }
        }, MITEVEX.Core.ViewModels.Services.Platform.UiDispatcherPriority.Background);
    }

    /// <summary>
    /// Disposes managed resources and clears chart-related collections
    /// on the main UI thread.
    /// </summary>
    public void Dispose()
    {
        // The flag is set first so that callbacks already queued on the main thread return early
        // through IsDisposed.
        _isDisposed = true;
        _seriesSourceSubscription?.Dispose();
        _seriesDataCountSubscription?.Dispose();
        _sectionSourceSubscription?.Dispose();
        _chartSectionDataCountSubscription?.Dispose();

        // The collections are bound to the view, so they are cleared on the main thread. Each
        // clear has its own try so that one failure does not skip the rest.
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            try
            {
                _seriesCollection.Clear();
            }
            catch (Exception ex)
            {
                Logger?.Log(LogLevel.Error, ex, "Failed to clear Cartesian Chart series during disposal.");
            }

            try
            {
                _sectionCollection.Clear();
            }
            catch (Exception ex)
            {
                Logger?.Log(LogLevel.Error, ex, "Failed to clear Cartesian Chart sections during disposal.");
            }

            try
            {
                _managedChartSections.Clear();
            }
            catch (Exception ex)
            {
                Logger?.Log(LogLevel.Error, ex, "Failed to clear managed Cartesian Chart sections during disposal.");
            }
        });

    }


    /// <summary>
    /// Handles changes to the chart’s <see cref="HasData"/> state.
    /// Once data has been detected, the one-time subscription monitoring
    /// series-level HasData changes is disposed, and chart visibility
    /// is re-evaluated based on the current data and initialization state.
    /// </summary>
    /// <param name="value">
    /// The new value of the <see cref="HasData"/> property, indicating whether
    /// the underlying series collection contains usable data.
    /// </param>
    partial void OnHasDataChanged(bool value)
    {
        try
        {
            // HasData cannot return to false, so the series count watcher is no longer needed. The
            // section watcher stays subscribed but returns early.
            if (value) _seriesDataCountSubscription?.Dispose();
            ShowHideChart();
        }
        catch (Exception ex)
        {
            Logger?.Log(LogLevel.Error, ex, "Failed to set HasData for Cartesian Chart.");
        }
    }

    /// <summary>
    /// Handles changes to the chart’s <see cref="IsInitialized"/> state.
    /// </summary>
    /// <param name="value">
    /// The new value of the <see cref="IsInitialized"/> property, indicating whether
    /// both <see cref="XAxis"/> and <see cref="YAxis"/> have been configured.
    /// </param>
    partial void OnIsInitializedChanged(bool value)
    {
        try
        {
            ShowHideChart();
        }
        catch (Exception ex)
        {
            Logger?.Log(LogLevel.Error, ex, "Failed to set ShowChart for Cartesian Chart.");
        }
    }

    /// <summary>
    /// Handles changes to the chart’s <see cref="XAxis"/>.
    /// Marks the X-Axis as ready once a value has been assigned and
    /// re-evaluates the chart initialization.
    /// </summary>
    /// <param name="value">
    /// The new value of the <see cref="XAxis"/> property, containing the
    /// chart’s X-Axis definitions.
    /// </param>
    partial void OnXAxisChanged(IEnumerable? value)
    {
        try
        {
            // Readiness is set by the first non-null assignment and stays set even if the axis is
            // later set to null. Every change still re-applies labelers and limits to the new
            // collection.
            if (!_xAxisReady && value != null)
            {
                _xAxisReady = true;
            }

            TryMarkChartAsInitialized();
        }
        catch (Exception ex)
        {
            Logger?.Log(LogLevel.Error, ex, "Failed to handle XAxis changed for Cartesian Chart.");
        }
    }

    /// <summary>
    /// Handles changes to the chart’s <see cref="YAxis"/>.
    /// Marks the Y-Axis as ready once a value has been assigned and
    /// re-evaluates the chart initialization.
    /// </summary>
    /// <param name="value">
    /// The new value of the <see cref="YAxis"/> property, containing the
    /// chart’s Y-Axis definitions.
    /// </param>
    partial void OnYAxisChanged(IEnumerable? value)
    {
        try
        {
            if (!_yAxisReady && value != null)
            {
                _yAxisReady = true;
            }

            TryMarkChartAsInitialized();
        }
        catch (Exception ex)
        {
            Logger?.Log(LogLevel.Error, ex, "Failed to handle YAxis changed for Cartesian Chart.");
        }
    }

    /// <summary>
    /// Handles changes to the <see cref="XAxisVisible"/> property.
    /// Updates the visibility of all axis in the <see cref="XAxis"/> collection.
    /// </summary>
    /// <param name="value">
    /// <c>true</c> to make the chart’s X-Axis visible; otherwise, <c>false</c>.
    /// </param>
    partial void OnXAxisVisibleChanged(bool value)
    {
        try
        {
            // Applied at once, without waiting for initialization. Non-ICartesianAxis entries are
            // skipped.
            if (XAxis != null)
            {
                foreach (var axis in XAxis.OfType<ICartesianAxis>())
                {
                    axis.IsVisible = value;
                }
            }
        }
        catch (Exception ex)
        {
            Logger?.Log(LogLevel.Error, ex, "Failed to set XAxis visibility for Cartesian Chart.");
        }
    }

    /// <summary>
    /// Handles changes to the <see cref="YAxisVisible"/> property.
    /// Updates the visibility of all axis in the <see cref="YAxis"/> collection.
    /// </summary>
    /// <param name="value">
    /// <c>true</c> to make the chart’s Y-Axis visible; otherwise, <c>false</c>.
    /// </param>
    partial void OnYAxisVisibleChanged(bool value)
    {
        try
        {
            if (YAxis != null)
            {
                foreach (var axis in YAxis.OfType<ICartesianAxis>())
                {
                    axis.IsVisible = value;
                }
            }
        }
        catch (Exception ex)
        {
            Logger?.Log(LogLevel.Error, ex, "Failed to set YAxis visibility for Cartesian Chart.");
        }
    }
}
