/*
 * Shows an algo's log entries in a sorted, filterable grid that is backed by a keyed cache. The
 * constructor wires eight include-flags into the grid's filter and exposes them as toggles in a
 * filter flyout. It then loads either the recent logs or the full log file into the cache, and
 * subscribes for live entries only when the algo was not loaded from cache. Both the initial load
 * and the live notifications feed the same cache, so the grid sees one stream of adds and updates.
 * Dispose tears down the grid and unsubscribes the same handler.
 */
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.ViewModels.ViewModels.FilterFlyout;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Algos;

public partial class AlgoFeedbackViewModel : ViewModelBase, IDisposable
{
    private readonly ISessionAlgo _algo;

    public DataGridViewModel<AlgoLogEntryDTO, Guid, AlgoLogEntryDTOViewModel> DataGrid { get; }

    // Column Filter Options
    [ObservableProperty] public partial bool FilterIncludeDebug { get; set; } = false;
    [ObservableProperty] public partial bool FilterIncludeFeedback { get; set; } = false;
    [ObservableProperty] public partial bool FilterIncludeInfo { get; set; } = true;
    [ObservableProperty] public partial bool FilterIncludeState { get; set; } = true;
    [ObservableProperty] public partial bool FilterIncludeWarning { get; set; } = true;
    [ObservableProperty] public partial bool FilterIncludeException { get; set; } = true;
    [ObservableProperty] public partial bool FilterIncludeTradeFeedback { get; set; } = true;
    [ObservableProperty] public partial bool FilterIncludeFeedbackSnapshot { get; set; } = true;

    // Recent Only Operation
    [ObservableProperty] public partial bool RecentOnly { get; set; }

    public FilterFlyoutViewModel FilterFlyoutViewModel { get; }

    /// <summary>
    /// Entries are keyed by Id, so AddOrUpdate with an Id already present replaces that row instead
    /// of adding a duplicate, whether it comes from the initial load or a live notification.
    /// </summary>
    private readonly SourceCache<AlgoLogEntryDTO, Guid> _sourceCache = new(x => x.Id);

    public AlgoFeedbackViewModel(ISessionAlgo algo, bool recentOnly = true)
    {
        _algo = algo;

        // Add Filter reactive subscriptions
        var filterIsolable = Observable.Merge(
            this.WhenAnyValue(vm => vm.FilterIncludeFeedback),
            this.WhenAnyValue(vm => vm.FilterIncludeInfo),
            this.WhenAnyValue(vm => vm.FilterIncludeState),
            this.WhenAnyValue(vm => vm.FilterIncludeWarning),
            this.WhenAnyValue(vm => vm.FilterIncludeException),
            this.WhenAnyValue(vm => vm.FilterIncludeTradeFeedback),
            this.WhenAnyValue(vm => vm.FilterIncludeFeedbackSnapshot),
            this.WhenAnyValue(vm => vm.FilterIncludeDebug))
            .Select(_ => Unit.Default);

        DataGrid = AlgoLogEntryDTOGridMetadata.CreateDataGrid().Configure(x =>
            {
                x.ShowHeader = false;
                x.ShowToolbox = false;
            })
            .WithSort((AlgoLogEntryDTOGridMetadata.Columns.DateTime, ListSortDirection.Descending))
            .WithFilter(Filter, filterIsolable)
            .Connect(_sourceCache);

        // Set RecentOnly from constructor parameter
        RecentOnly = recentOnly;

        // Initialize FilterFlyout with all options
        var filterOptions = new ObservableCollection<FilterOption>
        {
            new("Feedback", () => FilterIncludeFeedback, value => FilterIncludeFeedback = value),
            new("Info", () => FilterIncludeInfo, value => FilterIncludeInfo = value),
            new("State", () => FilterIncludeState, value => FilterIncludeState = value),
            new("Warning", () => FilterIncludeWarning, value => FilterIncludeWarning = value),
            new("Exception", () => FilterIncludeException, value => FilterIncludeException = value),
            new("TradeFeedback", () => FilterIncludeTradeFeedback, value => FilterIncludeTradeFeedback = value),
            new("FeedbackSnapshot", () => FilterIncludeFeedbackSnapshot, value => FilterIncludeFeedbackSnapshot = value),
        };

        // Outside debug builds the flyout has no Debug toggle, so FilterIncludeDebug keeps its
        // default of false and DEBUG entries stay hidden.
        if (BuildConfigStatics.IsDebug)
            filterOptions.Add(new FilterOption("Debug", () => FilterIncludeDebug, value => FilterIncludeDebug = value));

        FilterFlyoutViewModel = new FilterFlyoutViewModel(filterOptions);

        // This call is not awaited. When RecentOnly is true, GetRecentAlgoLogs is synchronous, so
        // the cache is filled before the first await and therefore before ResumeUpdates.
        DoInitialSetup();

        DataGrid.ResumeUpdates();
    }

    /// <summary>
    /// An entry is kept if its event type matches any enabled flag. For example, with the defaults
    /// a Warning entry passes, while a Feedback entry fails because FilterIncludeFeedback is false.
    /// A type covered by no flag always returns false.
    /// </summary>
    bool Filter(AlgoLogEntryDTO dto)
    {
        if (FilterIncludeFeedback)
            if (dto.AlgoEventType == AlgoEventType.Feedback)
                return true;

        if (FilterIncludeInfo)
            if (dto.AlgoEventType == AlgoEventType.Info)
                return true;

        if (FilterIncludeState)
            if (dto.AlgoEventType == AlgoEventType.State)
                return true;

        if (FilterIncludeException)
            if (dto.AlgoEventType == AlgoEventType.Exception)
                return true;

        if (FilterIncludeWarning)
            if (dto.AlgoEventType == AlgoEventType.Warning)
                return true;

        if (FilterIncludeTradeFeedback)
            if (dto.AlgoEventType == AlgoEventType.TradeFeedback)
                return true;

        // The FeedbackSnapshot toggle controls entries of type IndicatorsUpdate, not a type of the
        // same name.
        if (FilterIncludeFeedbackSnapshot)
            if (dto.AlgoEventType == AlgoEventType.IndicatorsUpdate)
                return true;

        if (FilterIncludeDebug)
            if (dto.AlgoEventType == AlgoEventType.DEBUG)
                return true;

        return false;
    }

    async Task DoInitialSetup()
    {
        List<AlgoLogEntryDTO> data;
        
        if (RecentOnly)
            data = _algo.GetRecentAlgoLogs();
        else
            data = await _algo.GetAllLogEntriesFromFile();

        _sourceCache.AddOrUpdate(data);

        // Live notifications are subscribed only when the algo was not restored from cache. A
        // cached algo shows just the data loaded above.
        if (!_algo.WasLoadedFromCache())
            await _algo.SubscribeToLogNotifications(SWSubscribeType.Subscribe, OnAlgoLogs);
    }

    /// <summary>
    /// Runs once for each pushed entry and routes it through the keyed cache, so repeated Ids
    /// update rows in place.
    /// </summary>
    private Task OnAlgoLogs(AlgoLogEntryDTO e)
    {
        _sourceCache.AddOrUpdate(e);
        
        return Task.CompletedTask;
    }
    
    public void Dispose()
    {
        DataGrid.Dispose();
        
        // Passes the same OnAlgoLogs method group that was used to subscribe, so the matching
        // handler is removed.
        _algo.SubscribeToLogNotifications(SWSubscribeType.Unsubscribe, OnAlgoLogs);
    }
}
