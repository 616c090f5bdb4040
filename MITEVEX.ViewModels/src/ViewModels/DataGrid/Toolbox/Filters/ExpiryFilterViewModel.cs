/*
 * Filters rows by how soon their expiry date falls, with four cumulative thresholds of which at
 * most one is selected. Each change set from the constructor's source is folded, under a lock,
 * into a per-key expiry map and a sorted count of dates, and then a refresh is requested from the
 * base. ApplyLatestItems reads the earliest tracked date to decide which options are enabled. Each
 * toggle flips SelectedThreshold, recomputes those flags and signals a configuration change. Every
 * selection change raises the dependent property notifications and SelectionChanged.
 */
using DynamicData;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

/// <summary>
/// Filter on expiry thresholds.
/// </summary>
public sealed partial class ExpiryFilterViewModel<TKey> : ExpiryFilterViewModelBase
{
    /// <summary>
    /// Emits once per change of SelectedThreshold, including changes made by LoadSettings and
    /// ClearCore.
    /// </summary>
    private readonly Subject<Unit> _selectionChanged = new();
    private readonly IDisposable _sourceSubscription;
    /// <summary>
    /// Last known expiry per row key, so an update or removal can find the old date and take its
    /// count back out of _dateCounts.
    /// </summary>
    private readonly Dictionary<TKey, DateTime?> _valuesByKey;
    /// <summary>
    /// Number of rows per distinct expiry date, kept sorted so the first key is the earliest date;
    /// rows with a null expiry are not counted.
    /// </summary>
    private readonly SortedDictionary<DateTime, int> _dateCounts = new();
    /// <summary>
    /// Guards _valuesByKey and _dateCounts, which ApplyItemChanges writes and ApplyLatestItems
    /// reads.
    /// </summary>
    private readonly object _itemsGate = new();
    private readonly string _title;

    [ObservableProperty] private ExpiryThreshold? _selectedThreshold;

    public ExpiryFilterViewModel(
        IObservable<IChangeSet<ExpiryFilterItem<TKey>, TKey>> itemsObservable,
        string title = "Expiry",
        TimeSpan? refreshThrottle = null)
        : this(itemsObservable, title, refreshThrottle, null)
    {
    }

    /// <summary>
    /// The base always receives the id "Expiry", while title only shapes HeaderText, so instances
    /// with different titles share one id.
    /// </summary>
    internal ExpiryFilterViewModel(
        IObservable<IChangeSet<ExpiryFilterItem<TKey>, TKey>> itemsObservable,
        string title,
        TimeSpan? refreshThrottle,
        IScheduler refreshScheduler)
        : base("Expiry", refreshThrottle, refreshScheduler)
    {
        _title = title;
        HasOptions = true;
        _valuesByKey = new Dictionary<TKey, DateTime?>(EqualityComparer<TKey>.Default);
        // The subscription is kept for Dispose; all work happens in the Do handler, so Subscribe
        // needs no callback.
        _sourceSubscription = itemsObservable
            .Do(ApplyItemChanges)
            .Subscribe();

        Toggle7Command = new RelayCommand(Toggle7);
        Toggle14Command = new RelayCommand(Toggle14);
        ToggleMonthCommand = new RelayCommand(ToggleMonth);
        ToggleThreeMonthCommand = new RelayCommand(ToggleThreeMonth);
    }

    /// <summary>
    /// Gets the command to toggle the expiring in 7 days option.
    /// </summary>
    public override ICommand Toggle7Command { get; }
    
    /// <summary>
    /// Gets the command to toggle the expiring in 14 days option.
    /// </summary>
    public override ICommand Toggle14Command { get; }
    
    /// <summary>
    /// Gets the command to toggle the expiring in month option.
    /// </summary>
    public override ICommand ToggleMonthCommand { get; }
    
    /// <summary>
    /// Gets the command to toggle the expiring in three month option.
    /// </summary>
    public override ICommand ToggleThreeMonthCommand { get; }

    public override IObservable<Unit> SelectionChanged => _selectionChanged.AsObservable();

    public override string HeaderText
    {
        get
        {
            if (!HasOptions)
            {
                return $"{_title} (no data)";
            }

            // A null threshold, or any value outside the four members, shows the bare title.
            return SelectedThreshold switch
            {
                ExpiryThreshold.Days7 => $"{_title} (< 7 days)",
                ExpiryThreshold.Days14 => $"{_title} (< 14 days)",
                ExpiryThreshold.Month1 => $"{_title} (< 1 month)",
                ExpiryThreshold.Month3 => $"{_title} (< 3 months)",
                _ => _title
            };
        }
    }

    public override bool IsActive => SelectedThreshold is not null;

    public override bool ShowClear => IsActive;

    public override bool Is7Selected => SelectedThreshold == ExpiryThreshold.Days7;

    public override bool Is14Selected => SelectedThreshold == ExpiryThreshold.Days14;

    public override bool IsMonthSelected => SelectedThreshold == ExpiryThreshold.Month1;

    public override bool IsThreeMonthSelected => SelectedThreshold == ExpiryThreshold.Month3;

    /// <summary>
    /// Determines whether the expiry matches the selected threshold.
    /// </summary>
    public override bool Matches(DateTime? expiry)
    {
        // With nothing selected every row passes, including rows without an expiry.
        if (SelectedThreshold is null)
        {
            return true;
        }

        // Once a threshold is selected, rows with no expiry never match.
        if (expiry is null)
        {
            return false;
        }

        // Only an upper bound is checked, so dates already past also match; an expiry of yesterday
        // matches Days7. AddMonths clamps to month end, so from 31 January one month ends on the
        // last day of February.
        var now = DateTime.Now;

        return SelectedThreshold switch
        {
            ExpiryThreshold.Days7 => expiry.Value <= now.AddDays(7),
            ExpiryThreshold.Days14 => expiry.Value <= now.AddDays(14),
            ExpiryThreshold.Month1 => expiry.Value <= now.AddMonths(1),
            ExpiryThreshold.Month3 => expiry.Value <= now.AddMonths(3),
            _ => true
        };
    }

    protected override void ClearCore()
    {
        // The threshold is cleared before ApplyLatestItems so no flag stays enabled merely because
        // it was selected.
        SelectedThreshold = null;
        ApplyLatestItems();
        NotifyConfigurationChanged();
    }

    /// <summary>
    /// Saves filter settings to the provided store.
    /// </summary>
    public override void SaveSettings(IDictionary<string, string> settings)
    {
        if (SelectedThreshold is not null)
        {
            // Nothing is written when no threshold is selected, so the store then loads back as no
            // selection.
            FilterSettingsSerializer.Save(settings, SelectedThreshold.Value);
        }
    }

    /// <summary>
    /// Loads filter settings from the provided store.
    /// </summary>
    public override void LoadSettings(IReadOnlyDictionary<string, string> settings)
    {
        var loaded = FilterSettingsSerializer.Load<ExpiryThreshold?>(settings);
        // A missing, unparsable or undefined enum value falls back to no selection.
        SelectedThreshold = loaded is null || !Enum.IsDefined(typeof(ExpiryThreshold), loaded.Value)
            ? null
            : loaded;

        // Only the loaded threshold is enabled here; the other flags stay off until
        // ApplyLatestItems recomputes them from the tracked dates.
        Is7Enabled = SelectedThreshold == ExpiryThreshold.Days7;
        Is14Enabled = SelectedThreshold == ExpiryThreshold.Days14;
        IsMonthEnabled = SelectedThreshold == ExpiryThreshold.Month1;
        IsThreeMonthEnabled = SelectedThreshold == ExpiryThreshold.Month3;
    }

    public override void Dispose()
    {
        // The source is detached first so no further change set reaches the collections or
        // RequestRefresh after the base and the subject are disposed.
        _sourceSubscription.Dispose();
        base.Dispose();
        _selectionChanged.Dispose();
    }

    private void Toggle7()
    {
        // A disabled option ignores the invocation, because the RelayCommand is built without a
        // CanExecute check.
        if (!Is7Enabled)
        {
            return;
        }

        // Toggling the selected option clears it; toggling another replaces the selection, so at
        // most one threshold is active.
        SelectedThreshold = SelectedThreshold == ExpiryThreshold.Days7
            ? null
            : ExpiryThreshold.Days7;
        // Recomputing the flags after the change keeps a just-deselected option enabled only if
        // the tracked dates support it.
        ApplyLatestItems();
        NotifyConfigurationChanged();
    }

    private void Toggle14()
    {
        if (!Is14Enabled)
        {
            return;
        }

        SelectedThreshold = SelectedThreshold == ExpiryThreshold.Days14
            ? null
            : ExpiryThreshold.Days14;
        ApplyLatestItems();
        NotifyConfigurationChanged();
    }

    private void ToggleMonth()
    {
        if (!IsMonthEnabled)
        {
            return;
        }

        SelectedThreshold = SelectedThreshold == ExpiryThreshold.Month1
            ? null
            : ExpiryThreshold.Month1;
        ApplyLatestItems();
        NotifyConfigurationChanged();
    }

    private void ToggleThreeMonth()
    {
        if (!IsThreeMonthEnabled)
        {
            return;
        }

        // Same toggle pattern as the other three options, applied to Month3.
        SelectedThreshold = SelectedThreshold == ExpiryThreshold.Month3
            ? null
            : ExpiryThreshold.Month3;
        ApplyLatestItems();
        NotifyConfigurationChanged();
    }

    protected override void ApplyLatestItems()
    {
        var now = DateTime.Now;
        DateTime? earliest;
        lock (_itemsGate)
        {
            // SortedDictionary enumerates keys in ascending order, so First gives the earliest
            // expiry; with no dated rows earliest is null and every flag then depends on the
            // selection alone.
            earliest = _dateCounts.Count == 0 ? null : _dateCounts.First().Key;
        }

        // The flags cascade, so a date inside a shorter window also enables every longer one. With
        // the earliest date 10 days ahead, 7 days is off and 14 days, 1 month and 3 months are on;
        // with it 5 months ahead all four are off.
        var canSevenDays = earliest.HasValue && earliest.Value <= now.AddDays(7);
        var canFourteenDays = canSevenDays || (earliest.HasValue && earliest.Value <= now.AddDays(14));
        var canOneMonth = canFourteenDays || (earliest.HasValue && earliest.Value <= now.AddMonths(1));
        var canThreeMonths = canOneMonth || (earliest.HasValue && earliest.Value <= now.AddMonths(3));

        // The selected option stays enabled even when no row qualifies, so it can still be toggled
        // off.
        Is7Enabled = canSevenDays || SelectedThreshold == ExpiryThreshold.Days7;
        Is14Enabled = canFourteenDays || SelectedThreshold == ExpiryThreshold.Days14;
        IsMonthEnabled = canOneMonth || SelectedThreshold == ExpiryThreshold.Month1;
        IsThreeMonthEnabled = canThreeMonths || SelectedThreshold == ExpiryThreshold.Month3;
    }

    private void ApplyItemChanges(IChangeSet<ExpiryFilterItem<TKey>, TKey> changes)
    {
        lock (_itemsGate)
        {
            foreach (var change in changes)
            {
                // Add, Update and Refresh all re-read Current.Expiry; any other reason leaves the
                // tracking untouched.
                switch (change.Reason)
                {
                    case ChangeReason.Add:
                        UpsertValue(change.Key, change.Current.Expiry);
                        break;
                    case ChangeReason.Update:
                    case ChangeReason.Refresh:
                        UpsertValue(change.Key, change.Current.Expiry);
                        break;
                    case ChangeReason.Remove:
                        RemoveValue(change.Key);
                        break;
                }
            }
        }

        // RequestRefresh is called once per change set, after the lock is released, rather than
        // once per change.
        RequestRefresh();
    }

    private void UpsertValue(TKey rowKey, DateTime? expiry)
    {
        // An existing key has its old date count removed first, so each key adds exactly one
        // count; an update from date A to date B lowers A by one and raises B by one.
        if (_valuesByKey.TryGetValue(rowKey, out var previousExpiry))
        {
            RemoveValue(rowKey);
        }

        _valuesByKey[rowKey] = expiry;
        AddDate(expiry);
    }

    private void RemoveValue(TKey rowKey)
    {
        if (!_valuesByKey.TryGetValue(rowKey, out var previousExpiry))
        {
            return;
        }

        _valuesByKey.Remove(rowKey);
        RemoveDate(previousExpiry);
    }

    private void AddDate(DateTime? expiry)
    {
        // Null expiries are stored in _valuesByKey but never counted.
        if (expiry is not DateTime date)
        {
            return;
        }

        if (_dateCounts.TryGetValue(date, out var count))
        {
            _dateCounts[date] = count + 1;
            return;
        }

        _dateCounts[date] = 1;
    }

    private void RemoveDate(DateTime? expiry)
    {
        if (expiry is not DateTime date)
        {
            return;
        }

        if (!_dateCounts.TryGetValue(date, out var count))
        {
            return;
        }

        // The entry is dropped at its last count, so the first key is always a date that some row
        // still holds.
        if (count <= 1)
        {
            _dateCounts.Remove(date);
            return;
        }

        _dateCounts[date] = count - 1;
    }

    /// <summary>
    /// Runs on every SelectedThreshold change and raises notifications for the properties derived
    /// from it, then the base state notification, then SelectionChanged.
    /// </summary>
    partial void OnSelectedThresholdChanged(ExpiryThreshold? value)
    {
        OnPropertyChanged(nameof(Is7Selected));
        OnPropertyChanged(nameof(Is14Selected));
        OnPropertyChanged(nameof(IsMonthSelected));
        OnPropertyChanged(nameof(IsThreeMonthSelected));
        OnPropertyChanged(nameof(ShowClear));
        OnPropertyChanged(nameof(HeaderText));
        NotifyStateChanged();
        _selectionChanged.OnNext(Unit.Default);
    }

    /// <summary>
    /// Threshold options for expiry filtering.
    /// </summary>
    public enum ExpiryThreshold
    {
        Days7,
        Days14,
        Month1,
        Month3
    }
}
