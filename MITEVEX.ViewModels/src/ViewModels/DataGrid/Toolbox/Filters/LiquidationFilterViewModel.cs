/*
 * Filters grid rows by liquidation percentage against one of three inclusive thresholds, 25, 50 or
 * 75 percent, compared on absolute value. Each incoming change set updates a per-key map of the
 * latest percentage and a sorted count of absolute values, then calls RequestRefresh.
 * ApplyLatestItems reads the smallest absolute value to enable only thresholds some row can meet,
 * and keeps the selected one enabled. Toggle commands flip the single selection, recompute
 * enablement and report a configuration change. Every selection change raises the dependent
 * property notifications and pushes to SelectionChanged.
 */
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

public sealed partial class LiquidationFilterViewModel<TKey> : LiquidationFilterViewModelBase
{
    /// <summary>
    /// Disposed first in Dispose so no further change set reaches the maps while the rest is torn
    /// down.
    /// </summary>
    private readonly IDisposable _sourceSubscription;
    private readonly string _title;
    private readonly Subject<Unit> _selectionChanged = new();
    /// <summary>
    /// Absolute percentage mapped to how many rows currently hold it; sorted so First() is the
    /// minimum. Rows at -0.3 and 0.3 give {0.3: 2}; null percentages are not counted.
    /// </summary>
    private readonly SortedDictionary<decimal, int> _absCounts = new();
    /// <summary>
    /// Last percentage stored per row key, null included, so an update or removal can subtract
    /// exactly the old value from _absCounts.
    /// </summary>
    private readonly Dictionary<TKey, decimal?> _valuesByKey;
    /// <summary>
    /// Percentages are fractions here: 0.25m is the bound shown as 25% in HeaderText.
    /// </summary>
    private const decimal Threshold25 = 0.25m;
    private const decimal Threshold50 = 0.50m;
    private const decimal Threshold75 = 0.75m;

    /// <summary>
    /// Passes a null scheduler to the internal constructor.
    /// </summary>
    public LiquidationFilterViewModel(
        IObservable<IChangeSet<LiquidationFilterItem<TKey>, TKey>> itemsObservable,
        string title = "Liquidation %",
        TimeSpan? refreshThrottle = null)
        : this(itemsObservable, title, refreshThrottle, null)
    {
    }

    internal LiquidationFilterViewModel(
        IObservable<IChangeSet<LiquidationFilterItem<TKey>, TKey>> itemsObservable,
        string title,
        TimeSpan? refreshThrottle,
        IScheduler? refreshScheduler)
        : base("Liquidation", refreshThrottle, refreshScheduler)
    {
        _title = title;
        // HasOptions is set to true here and not changed anywhere else in this class.
        HasOptions = true;
        _valuesByKey = new Dictionary<TKey, decimal?>(EqualityComparer<TKey>.Default);
        // The subscription has no observer body; all work is the ApplyItemChanges side effect on
        // each change set.
        _sourceSubscription = itemsObservable
            .Do(ApplyItemChanges)
            .Subscribe();

        Toggle25Command = new RelayCommand(Toggle25);
        Toggle50Command = new RelayCommand(Toggle50);
        Toggle75Command = new RelayCommand(Toggle75);
    }

    public enum LiquidationThreshold
    {
        Percent25,
        Percent50,
        Percent75
    }

    /// <summary>
    /// Wraps the subject so consumers can observe but cannot push values.
    /// </summary>
    public override IObservable<Unit> SelectionChanged => _selectionChanged.AsObservable();

    public override ICommand Toggle25Command { get; }

    public override ICommand Toggle50Command { get; }

    public override ICommand Toggle75Command { get; }

    /// <summary>
    /// Null means no threshold is applied; each change runs OnSelectedThresholdChanged.
    /// </summary>
    [ObservableProperty]
    public partial LiquidationThreshold? SelectedThreshold { get; set; }

    public override bool Is25Selected => SelectedThreshold == LiquidationThreshold.Percent25;
    public override bool Is50Selected => SelectedThreshold == LiquidationThreshold.Percent50;

    public override bool Is75Selected => SelectedThreshold == LiquidationThreshold.Percent75;

    public override string HeaderText
    {
        get
        {
            if (!HasOptions)
            {
                return _title + " (no data)";
            }

            if (SelectedThreshold == LiquidationThreshold.Percent25)
            {
                return _title + " (< 25%)";
            }

            if (SelectedThreshold == LiquidationThreshold.Percent50)
            {
                return _title + " (< 50%)";
            }

            if (SelectedThreshold == LiquidationThreshold.Percent75)
            {
                return _title + " (< 75%)";
            }

            return _title;
        }
    }

    public override bool IsActive => SelectedThreshold.HasValue;

    public override bool ShowClear => IsActive;

    /// <summary>
    /// No selection passes every row, a null percentage fails any active threshold, and the sign is
    /// ignored. Example: -0.4 gives 0.4, which passes Percent50 and Percent75 but not Percent25;
    /// exactly 0.25 passes Percent25 because the bound is inclusive.
    /// </summary>
    public override bool Matches(decimal? absoluteLiquidationPercentage)
    {
        if (SelectedThreshold is null)
        {
            return true;
        }

        if (absoluteLiquidationPercentage is null)
        {
            return false;
        }

        var value = Math.Abs(absoluteLiquidationPercentage.Value);

        return SelectedThreshold switch
        {
            LiquidationThreshold.Percent25 => value <= Threshold25,
            LiquidationThreshold.Percent50 => value <= Threshold50,
            LiquidationThreshold.Percent75 => value <= Threshold75,
            _ => true
        };
    }

    /// <summary>
    /// The subject is disposed last, after the base class has been disposed.
    /// </summary>
    public override void Dispose()
    {
        _sourceSubscription.Dispose();
        base.Dispose();
        _selectionChanged.Dispose();
    }

    /// <summary>
    /// Setting null fires OnSelectedThresholdChanged; ApplyLatestItems then drops the forced enable
    /// the old selection held.
    /// </summary>
    protected override void ClearCore()
    {
        SelectedThreshold = null;
        ApplyLatestItems();
        NotifyConfigurationChanged();
    }

    /// <summary>
    /// Nothing is written when no threshold is selected.
    /// </summary>
    public override void SaveSettings(IDictionary<string, string> settings)
    {
        if (SelectedThreshold is not null)
        {
            FilterSettingsSerializer.Save(settings, SelectedThreshold.Value);
        }
    }

    /// <summary>
    /// An undefined enum value falls back to null. Only the loaded threshold's button is enabled
    /// afterwards, until ApplyLatestItems recomputes from data; no configuration change is
    /// reported.
    /// </summary>
    public override void LoadSettings(IReadOnlyDictionary<string, string> settings)
    {
        var value = FilterSettingsSerializer.Load<LiquidationThreshold?>(settings);
        SelectedThreshold = value is { } threshold && Enum.IsDefined(threshold)
            ? value
            : null;

        Is25Enabled = SelectedThreshold == LiquidationThreshold.Percent25;
        Is50Enabled = SelectedThreshold == LiquidationThreshold.Percent50;
        Is75Enabled = SelectedThreshold == LiquidationThreshold.Percent75;
    }

    /// <summary>
    /// Ignored while disabled. Pressing the selected threshold clears it; pressing another replaces
    /// it, so at most one is selected.
    /// </summary>
    private void Toggle25()
    {
        if (!Is25Enabled)
        {
            return;
        }

        SelectedThreshold = SelectedThreshold == LiquidationThreshold.Percent25
            ? null
            : LiquidationThreshold.Percent25;

        ApplyLatestItems();
        NotifyConfigurationChanged();
    }

    private void Toggle50()
    {
        if (!Is50Enabled)
        {
            return;
        }

        SelectedThreshold = SelectedThreshold == LiquidationThreshold.Percent50
            ? null
            : LiquidationThreshold.Percent50;

        ApplyLatestItems();
        NotifyConfigurationChanged();
    }

    private void Toggle75()
    {
        if (!Is75Enabled)
        {
            return;
        }

        SelectedThreshold = SelectedThreshold == LiquidationThreshold.Percent75
            ? null
            : LiquidationThreshold.Percent75;

        ApplyLatestItems();
        NotifyConfigurationChanged();
    }

    /// <summary>
    /// Example: smallest absolute value 0.4 gives enable25 false and enable50, enable75 true. With
    /// no counted values all three are false except the selected threshold, which stays enabled so
    /// it can still be toggled off.
    /// </summary>
    protected override void ApplyLatestItems()
    {
        var minAbsPercentage = _absCounts.Count > 0 ? _absCounts.First().Key : (decimal?)null;
        var enable25 = minAbsPercentage is not null && minAbsPercentage <= Threshold25;
        // Chained because any value at or below a lower bound is also below every higher one.
        var enable50 = enable25 || (minAbsPercentage is not null && minAbsPercentage <= Threshold50);
        var enable75 = enable50 || (minAbsPercentage is not null && minAbsPercentage <= Threshold75);

        Is25Enabled = enable25 || SelectedThreshold == LiquidationThreshold.Percent25;
        Is50Enabled = enable50 || SelectedThreshold == LiquidationThreshold.Percent50;
        Is75Enabled = enable75 || SelectedThreshold == LiquidationThreshold.Percent75;
    }

    /// <summary>
    /// Add, Update and Refresh all rewrite the row's value; other reasons, such as moves, leave the
    /// maps as they are. RequestRefresh runs once per change set, even an empty one.
    /// </summary>
    private void ApplyItemChanges(IChangeSet<LiquidationFilterItem<TKey>, TKey> changes)
    {
        foreach (var change in changes)
        {
            switch (change.Reason)
            {
                case ChangeReason.Add:
                    UpsertValue(change.Key, change.Current.Percentage);
                    break;
                case ChangeReason.Update:
                case ChangeReason.Refresh:
                    UpsertValue(change.Key, change.Current.Percentage);
                    break;
                case ChangeReason.Remove:
                    RemoveValue(change.Key);
                    break;
            }
        }

        RequestRefresh();
    }

    /// <summary>
    /// Removing the old value first keeps a row from being counted twice in _absCounts.
    /// </summary>
    private void UpsertValue(TKey rowKey, decimal? percentage)
    {
        if (_valuesByKey.TryGetValue(rowKey, out var current))
        {
            RemoveValue(rowKey);
        }

        _valuesByKey[rowKey] = percentage;
        AddAbsValue(percentage);
    }

    /// <summary>
    /// An unknown key is a no-op.
    /// </summary>
    private void RemoveValue(TKey rowKey)
    {
        if (!_valuesByKey.TryGetValue(rowKey, out var value))
        {
            return;
        }

        _valuesByKey.Remove(rowKey);
        RemoveAbsValue(value);
    }

    /// <summary>
    /// Null is ignored; taking the absolute value puts -0.3 and 0.3 in one bucket.
    /// </summary>
    private void AddAbsValue(decimal? percentage)
    {
        if (percentage is null)
        {
            return;
        }

        var absValue = Math.Abs(percentage.Value);
        if (_absCounts.TryGetValue(absValue, out var count))
        {
            _absCounts[absValue] = count + 1;
            return;
        }

        _absCounts[absValue] = 1;
    }

    private void RemoveAbsValue(decimal? percentage)
    {
        if (percentage is null)
        {
            return;
        }

        var absValue = Math.Abs(percentage.Value);
        if (!_absCounts.TryGetValue(absValue, out var count))
        {
            return;
        }

        // Removing the key at zero keeps First() in ApplyLatestItems pointing at a value some row
        // still holds.
        if (count <= 1)
        {
            _absCounts.Remove(absValue);
            return;
        }

        _absCounts[absValue] = count - 1;
    }

    /// <summary>
    /// The Is*Selected, ShowClear and HeaderText properties are computed from SelectedThreshold, so
    /// each must be raised by hand here.
    /// </summary>
    partial void OnSelectedThresholdChanged(LiquidationThreshold? value)
    {
        OnPropertyChanged(nameof(Is25Selected));
        OnPropertyChanged(nameof(Is50Selected));
        OnPropertyChanged(nameof(Is75Selected));
        OnPropertyChanged(nameof(ShowClear));
        OnPropertyChanged(nameof(HeaderText));
        NotifyStateChanged();
        _selectionChanged.OnNext(Unit.Default);
    }
}
