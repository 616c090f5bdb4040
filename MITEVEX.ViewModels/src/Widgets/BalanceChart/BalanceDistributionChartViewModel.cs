/*
 * Base view model for a docked pie chart of balance distribution. After InitializeAsync creates a
 * last-item buffer, each funnel notification is merged into a dictionary keyed by UniqueId and
 * enqueues an empty signal. The buffer then calls ProcessBalanceUpdates, which passes a snapshot
 * to the subclass's GroupBalancesAndUpdateChartData. Subclasses use GroupByThreshold to fold small
 * entries into "Other" and UpdateChartData to sync BalanceSeriesCollection on the main thread, and
 * the Chart watches that collection. Settings changes refresh the currency on existing series
 * tags. StopAsync unsubscribes, disposes the buffer and chart, and clears the series.
 */
using DynamicData.Binding;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.Services.Charts;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;

namespace MITEVEX.ViewModels.Widgets.BalanceChart;

public abstract partial class BalanceDistributionChartViewModel : ViewModelBase, IDockableContent
{
    public PieChartViewModel Chart { get; set; }

    protected ObservableCollection<ChartSeries<ObservableValue>> BalanceSeriesCollection { get; } = [];
    /// <summary>
    /// Latest balance per UniqueId. It is concurrent because notifications write to it while
    /// ProcessBalanceUpdates copies its values.
    /// </summary>
    private readonly ConcurrentDictionary<int, SWBalanceDTO> _seriesData = [];

    protected BalanceDistributionChartViewModel(ISWFunnel funnel, IBufferManager bufferManager)
    {
        _funnel = funnel;
        _bufferManager = bufferManager;
        // The Chart observes BalanceSeriesCollection through its change set, so adding, removing
        // or clearing series there is what changes the pie.
        Chart = new PieChartViewModel(BalanceSeriesCollection.ToObservableChangeSet(), LiveChartsSwPieChartService.CreateSeries);
    }
    private readonly ISWFunnel _funnel;
    private readonly IBufferManager _bufferManager;
    /// <summary>
    /// Created in InitializeAsync and handed back to the buffer manager for disposal in StopAsync.
    /// </summary>
    private SWSingleActionBuffer<EmptyBufferType> _processUpdatesBuffer;

    [ObservableProperty]
    public partial string Currency { get; private set; } = "";

    private Task OnSettingsUpdated(MITEVEX.Models.DTO.Settings.EngineSettingsDTO arg)
    {
        // Runs on the main thread because Currency raises change notifications and the series tags
        // belong to the chart.
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            try
            {
                if (Chart is null)
                    return;

                Currency = DesktopServices.EngineSettingsService.GetUserBaseCurrency();
                foreach (var i in Chart.Series)
                {
                    // Only series tagged with a BalanceSwChartTag get the new currency; series
                    // created later copy Currency when UpdateChartData builds them.
                    if (i is ISeries series && series.Tag is BalanceSwChartTag tag)
                    {
                        tag.Currency = Currency;
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        });

        // Returns before the scheduled update has run.
        return Task.CompletedTask;
    }

    private async Task OnBalances(SWBalanceNotification balances)
    {
        try
        {
            if (_processUpdatesBuffer is null)
                return;

            // Update stored data
            foreach (var balance in balances.AddedOrUpdated)
                _seriesData[balance.UniqueId] = balance;

            // Deletions run after additions, so an id that appears in both lists of one
            // notification ends up removed.
            foreach (var deleted in balances.Deleted)
                _seriesData.Remove(deleted.UniqueId, out _);

            // The signal carries no data, because the processing step rereads the whole
            // dictionary.
            await _processUpdatesBuffer.Enqueue(EmptyBufferType.Empty);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    private async Task ProcessBalanceUpdates(EmptyBufferType _)
    {
        try
        {
            // ToList takes a fixed copy, so the grouping is unaffected by notifications that
            // arrive while it runs.
            await GroupBalancesAndUpdateChartData(_seriesData.Values.ToList());
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    /// <summary>
    /// Keeps the largest entries and folds the small tail into "Other"; callers pass entries sorted
    /// by descending value. Example with total 100 (threshold 95, 5% = 5): A 60 (cumulative 60)
    /// stays, B 30 (90) stays, C 6 (96) stays because 6 &gt; 5, and D 4 (100) goes into "Other" and
    /// groupedSeriesNames. The result is Other 4, A 60, B 30, C 6.
    /// </summary>
    protected Dictionary<string, decimal> GroupByThreshold(
        Dictionary<string, decimal> orderedBalances,
        decimal totalSum,
        out Dictionary<string, decimal> groupedSeriesNames)
    {
        var result = new Dictionary<string, decimal>();
        groupedSeriesNames = new Dictionary<string, decimal>();
        var threshold = 0.95m * totalSum;
        var nav5percent = 0.05m * totalSum;

        decimal cumulativeSum = 0;
        // Seeded before the loop so folded values can be added to it; it is removed again if
        // nothing was folded.
        result.Add("Other", 0);

        foreach (var balance in orderedBalances)
        {
            cumulativeSum += balance.Value;
            // An entry stays if the running sum is still below 95%, or if the entry alone exceeds
            // 5% of the total.
            if (cumulativeSum < threshold || balance.Value > nav5percent)
            {
                result.Add(balance.Key, balance.Value);
            }
            else
            {
                // Tail entries of zero or less are dropped and appear in neither dictionary.
                if (balance.Value > 0)
                {
                    result["Other"] += balance.Value;
                    groupedSeriesNames.Add(balance.Key, balance.Value);
                }
            }
        }

        if (result["Other"] == 0)
            result.Remove("Other");

        return result;
    }

    /// <summary>
    /// Plain description of one pie slice, built by subclasses and passed to UpdateChartData.
    /// </summary>
    protected class BalanceSeriesPoco
    {
        public string Name { get; init; } = "Unknown";
        public SwChartSeriesType Type { get; init; }
        public Dictionary<string, decimal> GroupedSeriesNames { get; set; }

        public double Value { get; init; }
    }

    protected void UpdateChartData(
        IEnumerable<BalanceSeriesPoco> balances,
        bool clearExisting = false)
    {
        // Ensure balances is enumerated exactly once.
        var balancesList = balances.ToList();

        // Marshal the UI update back to the main thread so ObservableCollection updates don't throw cross-thread exceptions.
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            try
            {
                if (clearExisting)
                    BalanceSeriesCollection.Clear();

                // Remove series that are no longer in the data
                var names = new HashSet<string>(balancesList.Select(balance => balance.Name));
                // Walks backwards so RemoveAt does not shift indexes that have not been visited
                // yet.
                for (int i = BalanceSeriesCollection.Count - 1; i >= 0; i--)
                {
                    var series = BalanceSeriesCollection[i];
                    // A null series name is compared as "Unknown", which matches the POCO's
                    // default Name.
                    var name = series.Name ?? "Unknown";
                    if (!names.Contains(name))
                        BalanceSeriesCollection.RemoveAt(i);
                }

                foreach (var newItem in balancesList)
                {
                    var existingItem = BalanceSeriesCollection
                                        .OfType<BalanceSwChartSeries>()
                                        .FirstOrDefault(series => series.Name == newItem.Name);
                    if (existingItem is not null)
                    {
                        // Existing series keep their object and only have their single value
                        // updated; a series with no data points is left as it is.
                        if (existingItem.Data.Count > 0)
                        {
                            existingItem.Data[0].Value = newItem.Value;
                            UpdateTooltipFromGroupings(existingItem, newItem);
                        }
                    }
                    else
                    {
                        // Slices not yet on the chart get a new series with one point and the
                        // current currency.
                        var barSeries = new BalanceSwChartSeries()
                        {
                            Name = newItem.Name,
                            Type = newItem.Type,
                            Currency = this.Currency,
                            GroupedSeriesNames = newItem.GroupedSeriesNames
                        };
                        barSeries.Add(new ObservableValue(newItem.Value));
                        BalanceSeriesCollection.Add(barSeries);
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        }); // end Scheduler.Schedule
    }

    /// <summary>
    /// Only the "Other" slice carries a breakdown of the entries grouped into it, so any other
    /// series is left unchanged.
    /// </summary>
    protected void UpdateTooltipFromGroupings(ChartSeries<ObservableValue> existingItem, BalanceSeriesPoco newItem)
    {
        if (existingItem.Name != "Other")
            return;

        if (existingItem is BalanceSwChartSeries balanceSeries)
        {
            if (newItem.GroupedSeriesNames == null)
                return;
            else
            {
                // Compute hash by iterating over the dictionary contents
                int oldHash = GetDictionaryContentHash(balanceSeries.GroupedSeriesNames);
                int newHash = GetDictionaryContentHash(newItem.GroupedSeriesNames);

                if (oldHash == newHash)
                    return;
                // Cleared and refilled in place rather than replaced, so anything holding this
                // dictionary sees the new content; if the series has no dictionary, nothing is
                // copied.
                balanceSeries.GroupedSeriesNames?.Clear();
                foreach (var kvp in newItem.GroupedSeriesNames)
                    balanceSeries.GroupedSeriesNames?.Add(kvp.Key, kvp.Value);
            }
        }
    }

    /// <summary>
    /// Computes a hash for dictionary contents by combining hash codes of keys and values.
    /// Order-independent: same content produces same hash regardless of insertion order.
    /// </summary>
    private int GetDictionaryContentHash<TKey, TValue>(Dictionary<TKey, TValue>? dict)
    {
        if (dict is null)
            return 0;

        int result = 17;
        // Sorting by key makes the result independent of insertion order.
        foreach (var kvp in dict.OrderBy(k => k.Key))
        {
            // Overflow wraps around instead of throwing.
            unchecked
            {
                result = result * 31 + kvp.Key!.GetHashCode();
                result = result * 31 + (kvp.Value?.GetHashCode() ?? 0);
            }
        }
        return result;
    }

    async Task IDockableContent.InitializeAsync()
    {
        Currency = DesktopServices.EngineSettingsService.GetUserBaseCurrency();
        // Created before the current balances are fed in and before subscribing, because
        // OnBalances ignores notifications while this buffer is null.
        _processUpdatesBuffer = _bufferManager.CreateLastItemBuffer<EmptyBufferType>(
            ProcessBalanceUpdates,
            millisecondDelayAfterEachRunAction: 500,
            name: BufferName
        );
        var balances = _funnel.GetBalances();
        foreach (var balance in balances)
        {
            await OnBalances(balance);
        }

        // Subscribes only after the current balances are fed in, so later notifications build on
        // the seeded dictionary.
        _funnel.SubscribeToBalances(SWSubscribeType.Subscribe, OnBalances);
        DesktopServices.EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, OnSettingsUpdated);
    }

    protected abstract string BufferName { get; }

    protected abstract Task GroupBalancesAndUpdateChartData(List<SWBalanceDTO> balances);

    Task IDockableContent.StartAsync() => Task.CompletedTask;

    Task IDockableContent.StopAsync()
    {
        // Unsubscribes first so no new notifications reach the buffer while it and the chart are
        // being torn down.
        _funnel.SubscribeToBalances(SWSubscribeType.Unsubscribe, OnBalances);
        DesktopServices.EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnSettingsUpdated);
        _bufferManager.DisposeOfBuffer(_processUpdatesBuffer);

        // Dispose the Chart to unsubscribe from BalanceSeriesCollection subscriptions and clean up LiveCharts resources
        Chart?.Dispose();

        // Marshal to main thread so Clear() notifications are raised on the UI thread
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            try
            {
                BalanceSeriesCollection.Clear();
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        });

        return Task.CompletedTask;
    }
}
