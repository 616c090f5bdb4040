/*
 * Multi-select filter over order states: one checkbox option per state in OrderedStates, each
 * observed for IsChecked changes. A user change to a checkbox updates a set of selected states,
 * refreshes the count and header, pushes to SelectionChanged and reports a configuration change.
 * Clearing and loading work the other way, writing the set back into the checkboxes under the
 * _isUpdating guard so those writes are not taken as user changes.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

public partial class OrderStateFilterViewModel : FilterViewModelBase, IDisposable
{
    private readonly string _title;
    private readonly Subject<Unit> _selectionChanged = new();
    private readonly CompositeDisposable _subscriptions = new();
    private readonly HashSet<OrderState> _selectedStates = new();
    /// <summary>
    /// Fixes the display order; Options is built from this array in sequence.
    /// </summary>
    private static readonly OrderState[] OrderedStates =
    {
        OrderState.Default,
        OrderState.InPlay,
        OrderState.Action,
        OrderState.Entering,
        OrderState.InPlayMonitored,
        OrderState.ClosePlaythrough,
        OrderState.Closed
    };
    /// <summary>
    /// True while UpdateSelectionsFromSet writes IsChecked, which makes OnOptionCheckedChanged
    /// return early.
    /// </summary>
    private bool _isUpdating;

    public OrderStateFilterViewModel(string title = "Order State")
        : base("OrderState")
    {
        _title = title;
        Options = new ObservableCollection<OrderStateOptionViewModel>(
            OrderedStates.Select(state => new OrderStateOptionViewModel(state, state.SeparateOnCapitalLetters())));

        foreach (var option in Options)
        {
            // WhenAnyValue emits the current value on subscription; Skip(1) drops it so only later
            // changes count. All subscriptions are held in _subscriptions for Dispose.
            option.WhenAnyValue(x => x.IsChecked)
                .Skip(1)
                .Do(_ => OnOptionCheckedChanged(option))
                .Subscribe()
                .DisposeWith(_subscriptions);
        }
    }

    public ObservableCollection<OrderStateOptionViewModel> Options { get; }

    [ObservableProperty]
    public partial bool HasSelection { get; set; }

    [ObservableProperty]
    public partial int SelectedCount { get; set; }

    public override string HeaderText
    {
        get
        {
            if (SelectedCount <= 0)
            {
                return _title;
            }

            return $"{_title} ({SelectedCount})";
        }
    }

    public override bool IsActive => SelectedCount > 0;

    public bool ShowClear => HasSelection;

    public IObservable<Unit> SelectionChanged => _selectionChanged.AsObservable();

    /// <summary>
    /// With an empty selection this returns false for every state; IsActive tells whether the
    /// filter applies at all.
    /// </summary>
    public bool IsSelected(OrderState? orderState) => orderState.HasValue && _selectedStates.Contains(orderState.Value);

    /// <summary>
    /// Clears the set before syncing checkboxes, so the guarded writes uncheck every option.
    /// </summary>
    protected override void ClearCore()
    {
        _selectedStates.Clear();
        UpdateSelectionsFromSet();
        UpdateSelectionState();
        _selectionChanged.OnNext(Unit.Default);
        NotifyConfigurationChanged();
    }

    public override void SaveSettings(IDictionary<string, string> settings)
    {
        if (_selectedStates.Count > 0)
        {
            FilterSettingsSerializer.Save(settings, _selectedStates.ToArray());
        }
    }

    /// <summary>
    /// Missing settings give an empty selection, undefined values are dropped and duplicates
    /// collapse in the set. No configuration change is reported here.
    /// </summary>
    public override void LoadSettings(IReadOnlyDictionary<string, string> settings)
    {
        var savedStates = FilterSettingsSerializer.Load<OrderState[]>(settings) ?? Array.Empty<OrderState>();
        _selectedStates.Clear();
        foreach (var state in savedStates.Where(Enum.IsDefined))
        {
            _selectedStates.Add(state);
        }

        UpdateSelectionsFromSet();
        UpdateSelectionState();
        _selectionChanged.OnNext(Unit.Default);
    }

    public void Dispose()
    {
        _subscriptions.Dispose();
        _selectionChanged.Dispose();
    }

    /// <summary>
    /// Skipped during programmatic syncs so the set is not rewritten from its own checkbox updates.
    /// </summary>
    private void OnOptionCheckedChanged(OrderStateOptionViewModel option)
    {
        if (_isUpdating)
        {
            return;
        }

        if (option.IsChecked)
        {
            _selectedStates.Add(option.OrderState);
        }
        else
        {
            _selectedStates.Remove(option.OrderState);
        }

        UpdateSelectionState();
        _selectionChanged.OnNext(Unit.Default);
        NotifyConfigurationChanged();
    }

    /// <summary>
    /// The finally block resets the guard even if a property-changed handler throws.
    /// </summary>
    private void UpdateSelectionsFromSet()
    {
        _isUpdating = true;
        try
        {
            foreach (var option in Options)
            {
                option.IsChecked = _selectedStates.Contains(option.OrderState);
            }
        }
        finally
        {
            _isUpdating = false;
        }
    }

    /// <summary>
    /// ShowClear is computed from HasSelection, so it needs its own notification.
    /// </summary>
    private void UpdateSelectionState()
    {
        SelectedCount = _selectedStates.Count;
        HasSelection = SelectedCount > 0;
        OnPropertyChanged(nameof(ShowClear));
        NotifyStateChanged();
    }
}

public partial class OrderStateOptionViewModel : MITEVEX.Core.ViewModels.ViewModels.ViewModelBase
{
    public OrderStateOptionViewModel(OrderState orderState, string name)
    {
        OrderState = orderState;
        Name = name;
    }

    public OrderState OrderState { get; }

    public string Name { get; }

    [ObservableProperty]
    public partial bool IsChecked { get; set; }
}
