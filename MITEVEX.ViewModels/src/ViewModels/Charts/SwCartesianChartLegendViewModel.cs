/*
 * Maintains a chart legend whose items group the chart's series by type and name and its sections
 * by plotline type, kept in step with the chart's series and section collections. The constructor
 * can seed placeholder items for expected types, then subscribes to DynamicData change sets of
 * those collections and sends adds, removes, replaces and clears to handlers that edit
 * LegendItems, mostly through actions queued on the main thread. Toggling an item's IsVisible
 * recomputes the Y range from the visible series, shows the zoom reset button and raises
 * VisibilityChanged. Theme changes restyle sections and items, and Dispose sets a flag that the
 * queued handlers check.
 */
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using DynamicData.Binding;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services.Charts;
using static MITEVEX.ViewModels.Services.DesktopServices;


namespace MITEVEX.ViewModels.ViewModels.Charts;


public class SwCartesianChartLegendViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// When set, seeds non-plotline placeholders in this order and decides which items a series
    /// clear removes rather than empties.
    /// </summary>
    private readonly SwChartSeriesType[]? _expectedSeriesTypesInOrder;
    /// <summary>
    /// Same role as the series list, for plotline items built from sections.
    /// </summary>
    private readonly SwChartSeriesType[]? _expectedPlotlineTypesInOrder;
    private readonly IDisposable? _missingChartSeriesSubscription;
    private readonly IDisposable? _missingChartSectionSubscription;
    private IDisposable? _legendItemSubscription;
    /// <summary>
    /// Checked at the start of the queued add, remove and theme callbacks so work queued before
    /// Dispose does nothing afterwards.
    /// </summary>
    private bool _isDisposed;
    protected readonly CartesianChartViewModel Chart;
    protected readonly ObservableCollection<ChartSeries<LiveChartsCore.Defaults.DateTimePoint>> ChartSeriesCollection;
    protected bool IsDarkTheme;
    /// <summary>
    /// Last computed Y range of the visible series; kept unchanged when a recalculation finds no
    /// range.
    /// </summary>
    public decimal? MinYAxisValue { get; protected set; }
    public decimal? MaxYAxisValue { get; protected set; }

    private bool IsDisposed => _isDisposed;
    public IObservable<SwCartesianChartLegendItemViewModel> VisibilityChanged => VisibilityChangedSubject.AsObservable();
    /// <summary>
    /// Fires after MinYAxisValue and MaxYAxisValue have been updated for a visibility toggle.
    /// </summary>
    protected readonly Subject<SwCartesianChartLegendItemViewModel> VisibilityChangedSubject = new();
    protected readonly CompositeDisposable Disposables = new();
    public ObservableCollection<SwCartesianChartLegendItemViewModel> LegendItems { get; } = [];


    public SwCartesianChartLegendViewModel(CartesianChartViewModel chart, ObservableCollection<ChartSeries<LiveChartsCore.Defaults.DateTimePoint>> chartSeriesCollection, SwChartSeriesType[]? expectedSeriesTypesInOrder = null, SwChartSeriesType[]? expectedPlotlineTypesInOrder = null, bool addSeriesDynamically = true, bool addSectionsDynamically = true)
    {
        Chart = chart;
        ChartSeriesCollection = chartSeriesCollection;
        _expectedSeriesTypesInOrder = expectedSeriesTypesInOrder;
        _expectedPlotlineTypesInOrder = expectedPlotlineTypesInOrder;
        // The theme is read once here; later changes arrive through OnUISettingsChanged.
        IsDarkTheme = UISettingsService.GetUISettingsClone().DarkTheme;

        // Queued before the subscriptions below, so placeholders are added ahead of the chart
        // items those subscriptions queue, keeping the expected order and letting matching items
        // attach to them.
        AddExpectedSeries();
        AddExpectedPlotlines();

        if (addSectionsDynamically)
            _missingChartSectionSubscription = Chart.SectionCollection.ToObservableChangeSet().Subscribe(AddMissingChartSectionsToLegendItems);

        if (addSeriesDynamically)
            _missingChartSeriesSubscription = Chart.SeriesCollection.ToObservableChangeSet().Subscribe(AddMissingChartSeriesToLegendItems);

        Chart.ChartZoomReset += OnChartZoomReset;
        UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.UsePoolObject, OnUISettingsChanged);
        // Items queued above may not exist yet at this point; each is themed as it is created.
        ThemeChartLegendItems();

        SubscribeToScaleOnVisibilityChange();
    }


    private void AddExpectedSeries()
    {
        // Null means no placeholders; an empty array adds none but makes a series clear remove
        // every series item.
        if (_expectedSeriesTypesInOrder == null) return;

        RxApp.MainThreadScheduler.Schedule(_ =>
        {
            try
            {
                if (IsDisposed) return;

                foreach (var seriesType in _expectedSeriesTypesInOrder)
                {
                    var legendItem = new SwCartesianChartLegendItemViewModel([], seriesType, ChartThemeHelper.GetNameForSeries(seriesType), IsDarkTheme, Chart.InstanceId, false);
                    legendItem.ThemeLegendItem(IsDarkTheme);
                    LegendItems.Add(legendItem);
                }
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        });
    }

    private void AddExpectedPlotlines()
    {
        if (_expectedPlotlineTypesInOrder == null) return;

        RxApp.MainThreadScheduler.Schedule(_ =>
        {
            try
            {
                if (IsDisposed) return;

                foreach (var seriesType in _expectedPlotlineTypesInOrder)
                {
                    var legendItem = new SwCartesianChartLegendItemViewModel([], seriesType, ChartThemeHelper.GetNameForSeries(seriesType), IsDarkTheme, Chart.InstanceId, true);
                    legendItem.ThemeLegendItem(IsDarkTheme);
                    LegendItems.Add(legendItem);
                }
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        });
    }

    /// <summary>
    /// The work is queued on the main thread and the returned task completes at once, before the
    /// restyle has run.
    /// </summary>
    private Task OnUISettingsChanged(UISettingsDTO arg)
    {
        try
        {
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                try
                {
                    if (IsDisposed) return;

                    IsDarkTheme = arg.DarkTheme;

                    // ToList takes a snapshot of the sections before styling them.
                    foreach (var item in Chart.SectionCollection.ToList())
                        LiveChartsSwThemeService.StyleRectangularSection(item, IsDarkTheme);

                    ThemeChartLegendItems();
                }
                catch (Exception ex)
                {
                    GlobalServices.Logger.Error_UI(ex);
                }
            });
        }
        catch (ExchangeException ex)
        {
            GlobalServices.Logger.Error_UI(ex);
        }

        return Task.CompletedTask;
    }

    private void OnChartZoomReset(object? sender, EventArgs args)
    {
        try
        {
            // Restores each item's visibility when the chart's zoom is reset, then restyles the
            // items for the current theme.
            foreach (var item in LegendItems)
                item.ResetLegendItemVisibility();

            ThemeChartLegendItems();
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex);
        }
    }

    #region AddMissingChartSeriesToLegendItems
    /// <summary>
    /// Replace removes the previous series before adding the new one; Clear runs
    /// ClearLegendChartItems at once, while adds and removes are queued.
    /// </summary>
    private void AddMissingChartSeriesToLegendItems(IChangeSet<ISeries<LiveChartsCore.Defaults.DateTimePoint>> seriesChanges)
    {
        try
        {
            if (IsDisposed)
                return;

            foreach (var change in seriesChanges)
            {
                switch (change.Reason)
                {
                    case ListChangeReason.Add:
                        AddLegendItem(change.Item.Current);
                        break;

                    case ListChangeReason.AddRange:
                        foreach (var s in change.Range)
                            AddLegendItem(s);
                        break;

                    case ListChangeReason.Remove:
                        RemoveChartItemFromLegend(change.Item.Current, false);
                        break;

                    case ListChangeReason.RemoveRange:
                        foreach (var s in change.Range)
                            RemoveChartItemFromLegend(s, false);
                        break;

                    case ListChangeReason.Replace:
                        RemoveChartItemFromLegend(change.Item.Previous.Value, false);
                        AddLegendItem(change.Item.Current);
                        break;

                    case ListChangeReason.Clear:
                        ClearLegendChartItems(false);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex);
        }
    }

    /// <summary>
    /// Virtual so derived legends can change how series map to items; untagged series and excluded
    /// types get no item.
    /// </summary>
    protected virtual void AddLegendItem(ISeries<LiveChartsCore.Defaults.DateTimePoint> series)
    {
        if (series.Tag is not SwChartTag swChartTag || ChartThemeHelper.CheckIsItemExcluded(swChartTag.Type)) return;

        // Used only when a new item is created; falls back to the type's text when the series has
        // no name.
        var name = series.Name ?? swChartTag.Type.ToString();
        RxApp.MainThreadScheduler.Schedule(_ =>
        {
            try
            {
                if (IsDisposed)
                    return;

                // Matches on type and the series' own Name, so a placeholder is reused only when
                // that name equals the one from GetNameForSeries. Example: two series of one type
                // both named X share one item; a third named Y gets its own.
                var legendItem = LegendItems.FirstOrDefault(item => item.Type == swChartTag.Type && item.Name == series.Name);

                if (legendItem != null)
                {
                    legendItem.AddChartItemToLegendCollection(series);
                }
                else
                {
                    legendItem = new SwCartesianChartLegendItemViewModel([series],
                        swChartTag.Type, name, IsDarkTheme, Chart.InstanceId, false);

                    LegendItems.Add(legendItem);
                }

                // Themed in both branches, so an existing item is restyled after gaining a series.
                legendItem.ThemeLegendItem(IsDarkTheme);
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        });
    }


    #endregion AddMissingChartSeriesToLegendItems


    #region AddMissingChartSectionsToLegendItems
    /// <summary>
    /// Mirrors the series handler for the chart's sections, passing true so only plotline items are
    /// touched.
    /// </summary>
    private void AddMissingChartSectionsToLegendItems(IChangeSet<CoreSection> sectionChanges)
    {
        try
        {
            if (IsDisposed) return;

            foreach (var change in sectionChanges)
            {
                switch (change.Reason)
                {
                    case ListChangeReason.Add:
                        AddSingleSectionToLegendItems(change.Item.Current);
                        break;

                    case ListChangeReason.AddRange:
                        foreach (var s in change.Range)
                            AddSingleSectionToLegendItems(s);
                        break;

                    case ListChangeReason.Remove:
                        RemoveChartItemFromLegend(change.Item.Current, true);
                        break;

                    case ListChangeReason.RemoveRange:
                        foreach (var s in change.Range)
                            RemoveChartItemFromLegend(s, true);
                        break;

                    case ListChangeReason.Replace:
                        RemoveChartItemFromLegend(change.Item.Previous.Value, true);
                        AddSingleSectionToLegendItems(change.Item.Current);
                        break;

                    case ListChangeReason.Clear:
                        ClearLegendChartItems(true);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex);
        }
    }

    private void AddSingleSectionToLegendItems(CoreSection coreSection)
    {
        if (coreSection.Tag is not SwChartTag swChartTag) return;
        if (ChartThemeHelper.CheckIsItemExcluded(swChartTag.Type)) return;
        var name = ChartThemeHelper.GetNameForSeries(swChartTag.Type);

        RxApp.MainThreadScheduler.Schedule(_ =>
        {
            try
            {
                if (IsDisposed) return;

                // Sections are grouped by type alone, so every section of one type shares one
                // plotline item and its name.
                var legendItem = LegendItems.FirstOrDefault(item => item.IsPlotLine && item.Type == swChartTag.Type);

                if (legendItem != null)
                {
                    legendItem.AddChartItemToLegendCollection(coreSection);
                }
                else
                {
                    legendItem = new SwCartesianChartLegendItemViewModel([coreSection], swChartTag.Type, name, IsDarkTheme, Chart.InstanceId, true);
                    legendItem.ThemeLegendItem(IsDarkTheme);
                    LegendItems.Add(legendItem);
                }
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        });
    }
    #endregion AddMissingChartSectionsToLegendItems


    #region Chart items
    /// <summary>
    /// Tries the removal on every item of the given kind, not only the one holding the element;
    /// items left empty stay in the legend.
    /// </summary>
    private void RemoveChartItemFromLegend(IChartElement chartItem, bool isPlotLine)
    {
        RxApp.MainThreadScheduler.Schedule(_ =>
        {
            try
            {
                if (IsDisposed)
                    return;

                // ToList takes a snapshot so the loop doesn't enumerate LegendItems while it may
                // change.
                foreach (var legendItem in LegendItems.Where(item => item.IsPlotLine == isPlotLine).ToList())
                    legendItem.RemoveChartItemFromLegendCollection(chartItem);
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        });
    }

    /// <summary>
    /// True only when an expected list exists for the item's kind and omits its type. Example: with
    /// expected series A and B, an item of type C is removed on clear while A is kept and emptied;
    /// with no list, every item is kept.
    /// </summary>
    private bool ShouldRemoveDynamicLegendItem(SwCartesianChartLegendItemViewModel legendItem)
    {
        if (legendItem.IsPlotLine)
            return _expectedPlotlineTypesInOrder != null && !_expectedPlotlineTypesInOrder.Contains(legendItem.Type);

        return _expectedSeriesTypesInOrder != null && !_expectedSeriesTypesInOrder.Contains(legendItem.Type);
    }

    /// <summary>
    /// Runs directly on the thread delivering the change set, unlike the queued add and remove
    /// handlers.
    /// </summary>
    private void ClearLegendChartItems(bool isPlotLine)
    {
        try
        {
            if (IsDisposed)
                return;

            // ToList takes a snapshot because the loop removes entries from LegendItems.
            foreach (var legendItem in LegendItems.Where(item => item.IsPlotLine == isPlotLine).ToList())
            {
                if (ShouldRemoveDynamicLegendItem(legendItem))
                {
                    LegendItems.Remove(legendItem);
                    continue;
                }

                legendItem.ClearChartItemsFromLegendCollection();
            }
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex);
        }
    }
    #endregion Chart items


    #region ZoomableAndPanableStackedAreaChartViewModel
    /// <summary>
    /// The range is the lowest Min and highest Max across series whose Type and SeriesId match a
    /// visible item. Example: visible series ranging 5 to 10 and 3 to 8 give 3 to 10.
    /// </summary>
    protected virtual void ScaleYAxisOnLegendItemVisibilityToggle(SwCartesianChartLegendItemViewModel changedSeries)
    {
        decimal? newMin = null;
        decimal? newMax = null;

        var chartSeries = ChartSeriesCollection.OfType<SwChartSeries<LiveChartsCore.Defaults.DateTimePoint>>().ToList();

        foreach (var visibleItem in LegendItems.Where(legendItem => legendItem.IsVisible))
        {
            foreach (var series in chartSeries.Where(series => series.Type == visibleItem.Type && series.SeriesId == visibleItem.SeriesId))
            {
                // A null Min never wins the comparison but is taken while nothing is set yet, then
                // replaced by the next real value.
                if (series.Min < newMin || newMin is null)
                    newMin = series.Min;
                if (series.Max > newMax || newMax is null)
                    newMax = series.Max;
            }
        }

        // If no visible series had a range, the previous bounds are kept instead of being cleared.
        MinYAxisValue = newMin ?? MinYAxisValue;
        MaxYAxisValue = newMax ?? MaxYAxisValue;
        VisibilityChangedSubject.OnNext(changedSeries);
    }

    private void SubscribeToScaleOnVisibilityChange()
    {
        try
        {
            if (IsDisposed)
                return;

            // Drops an earlier subscription so repeated calls don't handle each toggle twice.
            _legendItemSubscription?.Dispose();
            // MergeMany follows items added to and removed from LegendItems; Skip(1) drops the
            // current value WhenAnyValue emits on subscribe, so only real toggles trigger
            // rescaling.
            _legendItemSubscription = LegendItems.ToObservableChangeSet().MergeMany(item => item.WhenAnyValue(legendItem => legendItem.IsVisible).Skip(1).Select(_ => item)).Subscribe(
                changedItem =>
                {
                    try
                    {
                        // The reset button shows while at least one item is hidden.
                        Chart.ShowChartZoomResetButton = LegendItems.Any(l => !l.IsVisible);
                        ScaleYAxisOnLegendItemVisibilityToggle(changedItem);
                    }
                    catch (Exception ex)
                    {
                        GlobalServices.Logger.Error_UI(ex);
                    }
                });
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error(ex);
        }
    }


    #endregion ZoomableAndPanableStackedAreaChartViewModel



    protected void ThemeChartLegendItems()
    {
        foreach (var item in LegendItems)
            item.ThemeLegendItem(IsDarkTheme);
    }

    /// <summary>
    /// Returns false when no item matches the type and SeriesId, which defaults to 0.
    /// </summary>
    public bool IsLegendItemVisible(SwChartSeriesType seriesType, int seriesId = 0)
    {
        var item = LegendItems.FirstOrDefault(item => item.Type == seriesType && item.SeriesId == seriesId);
        return item != null && item.IsVisible;
    }

    /// <summary>
    /// The flag is set first so callbacks queued earlier return early; the final Clear is queued
    /// behind them and does not check the flag.
    /// </summary>
    public void Dispose()
    {
        _isDisposed = true;
        _legendItemSubscription?.Dispose();
        _missingChartSectionSubscription?.Dispose();
        _missingChartSeriesSubscription?.Dispose();
        Disposables?.Dispose();
        Chart.ChartZoomReset -= OnChartZoomReset;
        // Same handler with RemoveItemFromPool, pairing with the UsePoolObject call in the
        // constructor.
        UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.RemoveItemFromPool, OnUISettingsChanged);

        RxApp.MainThreadScheduler.Schedule(() =>
        {
            try
            {
                LegendItems.Clear();
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        });
    }
}
