/*
 * Keeps a checkbox list of accounts for a grid filter, built from a DynamicData change stream that
 * updates _itemsById and then calls RequestRefresh, while ApplyLatestItems rebuilds the visible
 * options. Selection lives in _selectedIds, and _rememberedSelectedItems keeps the last known data
 * for each selected id, so selected accounts stay listed and can be saved even after they leave
 * the source. Three or fewer accounts appear as one sorted flat list; more are grouped by exchange
 * with tri-state group checkboxes. Option and group checkbox changes flow back through handlers,
 * and _isUpdating makes them ignore values the code writes itself.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;
public partial class AccountsFilterViewModel : ToolboxRefreshFilterViewModelBase, IDisposable
{
    /// <summary>
    /// Kept apart from _subscriptions so Dispose can stop incoming change sets before anything else
    /// is torn down.
    /// </summary>
    private readonly IDisposable _sourceSubscription;
    /// <summary>
    /// Collects the IsChecked subscriptions made for every option and group view model; they are
    /// all released together in Dispose.
    /// </summary>
    private readonly CompositeDisposable _subscriptions = new();
    private readonly Subject<Unit> _selectionChanged = new();
    /// <summary>
    /// The selection itself; it may hold ids that the source no longer contains, so counts and
    /// IsSelected can include absent accounts.
    /// </summary>
    private readonly HashSet<string> _selectedIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Last known data for each selected id, used by SaveSettings and to keep showing selected
    /// accounts that are missing from the source.
    /// </summary>
    private readonly Dictionary<string, AccountFilterItem> _rememberedSelectedItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Option view models are cached by id so rebuilds reuse them and keep their IsChecked
    /// subscriptions and their place in the bound collections.
    /// </summary>
    private readonly Dictionary<string, AccountOptionViewModel> _optionsById = new(StringComparer.Ordinal);
    private readonly Dictionary<ExchangeName, AccountGroupViewModel> _groupsByExchange = new();
    /// <summary>
    /// Latest snapshot of the source stream, kept separately from the remembered selection.
    /// </summary>
    private readonly Dictionary<string, AccountFilterItem> _itemsById = new(StringComparer.Ordinal);
    /// <summary>
    /// True while code writes IsChecked values itself, so the checkbox handlers skip those writes
    /// instead of treating them as user edits.
    /// </summary>
    private bool _isUpdating;

    public AccountsFilterViewModel(
        IObservable<IChangeSet<AccountFilterItem, string>> itemsObservable,
        TimeSpan? refreshThrottle = null)
        : this(itemsObservable, refreshThrottle, null)
    {
    }

    internal AccountsFilterViewModel(
        IObservable<IChangeSet<AccountFilterItem, string>> itemsObservable,
        TimeSpan? refreshThrottle,
        global::System.Reactive.Concurrency.IScheduler? refreshScheduler)
        : base("Accounts", refreshThrottle, refreshScheduler)
    {
        // Each change set is applied synchronously as it arrives; the Do step does the work and
        // Subscribe just activates the stream.
        _sourceSubscription = itemsObservable
            .Do(ApplyItemChanges)
            .Subscribe();
    }

    [ObservableProperty]
    public partial bool IsGrouped { get; set; }

    [ObservableProperty]
    public partial bool IsFlat { get; set; } = true;

    [ObservableProperty]
    public partial bool HasSelection { get; set; }

    [ObservableProperty]
    public partial int SelectedCount { get; set; }

    public ObservableCollection<AccountOptionViewModel> FlatAccounts { get; } = [];

    public ObservableCollection<AccountGroupViewModel> Groups { get; } = [];

    public override string HeaderText
    {
        get
        {
            if (!HasOptions)
            {
                return "Accounts (no data)";
            }

            // For example, with two selected ids the header reads "Accounts (2)".
            return SelectedCount <= 0 ? "Accounts" : $"Accounts ({SelectedCount})";
        }
    }

    public override bool IsResizable => true;

    public override bool IsActive => SelectedCount > 0;

    public bool ShowClear => HasSelection;

    public IObservable<Unit> SelectionChanged => _selectionChanged.AsObservable();

    public bool IsSelected(string accountId)
    {
        return !string.IsNullOrWhiteSpace(accountId) && _selectedIds.Contains(accountId);
    }

    public override void Dispose()
    {
        // The source is stopped first so no change set can request a refresh during teardown.
        _sourceSubscription.Dispose();
        base.Dispose();
        _subscriptions.Dispose();
        _selectionChanged.Dispose();
    }

    /// <summary>
    /// Clears both selection stores before rebuilding, so remembered accounts that are no longer in
    /// the source drop out of the list.
    /// </summary>
    protected override void ClearCore()
    {
        _selectedIds.Clear();
        _rememberedSelectedItems.Clear();
        ApplyLatestItems();
        _selectionChanged.OnNext(Unit.Default);
        NotifyConfigurationChanged();
    }

    public override void SaveSettings(IDictionary<string, string> settings)
    {
        // Only selected ids that have remembered data are saved. When nothing qualifies, Save is
        // not called and the settings dictionary is left untouched.
        var selectedItems = _selectedIds
            .Select(id => _rememberedSelectedItems.GetValueOrDefault(id))
            .Where(item => item is not null)
            .Cast<AccountFilterItem>()
            .ToArray();

        if (selectedItems.Length > 0)
        {
            FilterSettingsSerializer.Save(settings, selectedItems);
        }
    }

    public override void LoadSettings(IReadOnlyDictionary<string, string> settings)
    {
        // A null result becomes an empty array, so loading with no stored value simply clears the
        // selection.
        var selectedItems = FilterSettingsSerializer.Load<AccountFilterItem[]>(settings) ?? [];
        _selectedIds.Clear();
        _rememberedSelectedItems.Clear();

        // Null entries and entries with a blank Id are skipped; for a duplicate id, the later
        // entry overwrites the remembered data.
        foreach (var selecteditem in selectedItems.OfType<AccountFilterItem>().Where(item => !string.IsNullOrWhiteSpace(item.Id)))
        {
            _selectedIds.Add(selecteditem.Id);
            _rememberedSelectedItems[selecteditem.Id] = selecteditem;
        }

        // Rebuilding makes loaded selections visible even before the source has delivered those
        // accounts.
        ApplyLatestItems();
        _selectionChanged.OnNext(Unit.Default);
    }

    protected override void ApplyLatestItems()
    {
        var rememberedItemsChanged = false;
        // Refreshes remembered data from live source items for selected ids whenever the stored
        // value differs by !=, so saved settings follow renames.
        foreach (var selectedItem in _itemsById
            .Values
            .Where(item => _selectedIds.Contains(item.Id)))
        {
            if (!_rememberedSelectedItems.TryGetValue(selectedItem.Id, out var rememberedItem) ||
                rememberedItem != selectedItem)
            {
                _rememberedSelectedItems[selectedItem.Id] = selectedItem;
                rememberedItemsChanged = true;
            }
        }

        // Starts from the source and adds remembered selected items it lacks. For example, source
        // {A,B} with selected {B,C} and C remembered shows A, B and C.
        var itemsToShow = new Dictionary<string, AccountFilterItem>(
            _itemsById,
            StringComparer.Ordinal);

        foreach (var selectedId in _selectedIds)
        {
            if (!itemsToShow.ContainsKey(selectedId) &&
                _rememberedSelectedItems.TryGetValue(selectedId, out var rememberedItem))
            {
                itemsToShow[selectedId] = rememberedItem;
            }
        }

        var items = itemsToShow.Values.ToList();

        // With nothing to show, all collections and caches are reset and the view falls back to
        // the flat, no-options state.
        if (items.Count == 0)
        {
            SyncCollection(FlatAccounts, Array.Empty<AccountOptionViewModel>());
            SyncCollection(Groups, Array.Empty<AccountGroupViewModel>());
            _optionsById.Clear();
            _groupsByExchange.Clear();
            IsGrouped = false;
            IsFlat = true;
            HasOptions = false;
            UpdateSelectionState();
            return;
        }

        HasOptions = true;
        var visibleIds = new HashSet<string>(items.Select(x => x.Id), StringComparer.Ordinal);
        // Drops cached options whose ids are no longer visible, so a later reappearance builds a
        // fresh option.
        foreach (var staleId in _optionsById.Keys.Where(id => !visibleIds.Contains(id)).ToList())
        {
            _optionsById.Remove(staleId);
        }

        // The layout threshold is three: three items give a flat list and four give exchange
        // groups.
        if (items.Count <= 3)
        {
            BuildFlatList(items);
        }
        else
        {
            BuildGroupedList(items);
        }

        UpdateSelectionState();

        // Only a change in remembered data alters what SaveSettings writes, so configuration is
        // reported only in that case.
        if (rememberedItemsChanged)
        {
            NotifyConfigurationChanged();
        }
    }

    private void ApplyItemChanges(IChangeSet<AccountFilterItem, string> changes)
    {
        // Add, Update and Refresh all overwrite the entry, and Remove deletes it; any other
        // reason, such as Moved, leaves the snapshot unchanged.
        foreach (var change in changes)
        {
            switch (change.Reason)
            {
                case ChangeReason.Add:
                case ChangeReason.Update:
                case ChangeReason.Refresh:
                    _itemsById[change.Current.Id] = change.Current;
                    break;

                case ChangeReason.Remove:
                    _itemsById.Remove(change.Current.Id);
                    break;
            }
        }

        // One refresh is requested per change set, not per change.
        RequestRefresh();
    }

    private void BuildFlatList(IReadOnlyList<AccountFilterItem> items)
    {
        // The guard stops the IsChecked writes below from being handled as user edits.
        _isUpdating = true;
        try
        {
            SyncCollection(Groups, Array.Empty<AccountGroupViewModel>());

            // Options are sorted by name, ignoring case, and checked state is taken from
            // _selectedIds rather than from the option's previous value.
            var optionViewModels = items
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(GetOrCreateOption)
                .ToList();
            foreach (var option in optionViewModels)
            {
                option.IsChecked = _selectedIds.Contains(option.Id);
            }

            SyncCollection(FlatAccounts, optionViewModels);
            IsGrouped = false;
            IsFlat = true;
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private void BuildGroupedList(IReadOnlyList<AccountFilterItem> items)
    {
        _isUpdating = true;
        try
        {
            // Exchanges are ordered by their friendly name, ignoring case, and the accounts in
            // each group by name.
            var grouped = items
                .GroupBy(x => x.Exchange)
                .OrderBy(x => x.Key.ToFriendlyName(), StringComparer.OrdinalIgnoreCase);

            SyncCollection(FlatAccounts, Array.Empty<AccountOptionViewModel>());

            var groupViewModels = new List<AccountGroupViewModel>();
            foreach (var group in grouped)
            {
                var groupOptions = group
                    .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(GetOrCreateOption)
                    .ToList();
                foreach (var option in groupOptions)
                {
                    option.IsChecked = _selectedIds.Contains(option.Id);
                }

                // A new group gets one IsChecked subscription for its lifetime, while an existing
                // group only has its Items synced to the new option list.
                if (!_groupsByExchange.TryGetValue(group.Key, out var groupVm))
                {
                    groupVm = new AccountGroupViewModel(group.Key, groupOptions);
                    groupVm
                        .WhenAnyValue(x => x.IsChecked)
                        .Skip(1)
                        .Subscribe(_ => OnGroupCheckedChanged(groupVm))
                        .DisposeWith(_subscriptions);
                    _groupsByExchange[group.Key] = groupVm;
                }
                else
                {
                    SyncCollection(groupVm.Items, groupOptions);
                }

                groupViewModels.Add(groupVm);
                // Sets the group's tri-state checkbox and selected count from its options'
                // IsChecked values.
                UpdateGroupCheckState(groupVm);
            }

            SyncCollection(Groups, groupViewModels);

            // Forgets groups for exchanges that no longer appear, so they are rebuilt if the
            // exchange comes back.
            var desiredKeys = new HashSet<ExchangeName>(groupViewModels.Select(g => g.Exchange));
            foreach (var staleKey in _groupsByExchange.Keys.Where(key => !desiredKeys.Contains(key)).ToList())
            {
                _groupsByExchange.Remove(staleKey);
            }

            IsGrouped = true;
            IsFlat = false;
        }
        finally
        {
            _isUpdating = false;
        }
    }

    /// <summary>
    /// Runs when the user toggles one account; writes made while _isUpdating is set are ignored.
    /// </summary>
    private void OnOptionCheckedChanged(AccountOptionViewModel option)
    {
        if (_isUpdating)
        {
            return;
        }

        if (option.IsChecked)
        {
            _selectedIds.Add(option.Id);
            // Remembered data is built from the option's own fields, so it matches what was shown
            // when the account was checked.
            _rememberedSelectedItems[option.Id] = new AccountFilterItem(option.Id, option.Name, option.Exchange);
        }
        else
        {
            _selectedIds.Remove(option.Id);
            _rememberedSelectedItems.Remove(option.Id);
        }

        if (IsGrouped)
        {
            var group = Groups.FirstOrDefault(x => x.Exchange == option.Exchange);
            if (group is not null)
            {
                UpdateGroupCheckState(group);
            }
        }

        UpdateSelectionState();
        _selectionChanged.OnNext(Unit.Default);
        NotifyConfigurationChanged();

        // An unchecked account that is absent from the source was only listed because it was
        // selected, so a rebuild removes it.
        if (!option.IsChecked && !_itemsById.ContainsKey(option.Id))
        {
            ApplyLatestItems();
        }
    }

    private void OnGroupCheckedChanged(AccountGroupViewModel group)
    {
        // A null group state is the mixed state that UpdateGroupCheckState assigns, so it is
        // ignored rather than applied to the options.
        if (_isUpdating || group.IsChecked is null)
        {
            return;
        }

        _isUpdating = true;
        try
        {
            foreach (var option in group.Items)
            {
                // Option writes happen under _isUpdating, so the per-option handler stays silent
                // and the selection is updated directly in this loop.
                option.IsChecked = group.IsChecked.Value;

                if (group.IsChecked.Value)
                {
                    _selectedIds.Add(option.Id);
                    _rememberedSelectedItems[option.Id] = new AccountFilterItem(option.Id, option.Name, option.Exchange);
                }
                else
                {
                    _selectedIds.Remove(option.Id);
                    _rememberedSelectedItems.Remove(option.Id);
                }
            }
        }
        finally
        {
            _isUpdating = false;
        }

        UpdateGroupCheckState(group);
        UpdateSelectionState();
        _selectionChanged.OnNext(Unit.Default);
        NotifyConfigurationChanged();

        // Clearing a group that contains accounts missing from the source triggers a rebuild so
        // those accounts disappear.
        if (!group.IsChecked.Value && group.Items.Any(option => !_itemsById.ContainsKey(option.Id)))
        {
            ApplyLatestItems();
        }
    }

    private void UpdateGroupCheckState(AccountGroupViewModel group)
    {
        // The previous flag value is restored afterwards, so a call from BuildGroupedList leaves
        // the guard set for the rest of that rebuild.
        var wasUpdating = _isUpdating;
        _isUpdating = true;
        try
        {
            var selectedCount = group.Items.Count(x => x.IsChecked);
            group.UpdateSelectedCount(selectedCount);

            // For example, 0 of 3 checked gives false, 3 of 3 gives true and 1 of 3 gives null,
            // the mixed state.
            if (selectedCount == 0)
            {
                group.IsChecked = false;
            }
            else if (selectedCount == group.Items.Count)
            {
                group.IsChecked = true;
            }
            else
            {
                group.IsChecked = null;
            }
        }
        finally
        {
            _isUpdating = wasUpdating;
        }
    }

    private void UpdateSelectionState()
    {
        // The count comes from _selectedIds, so it includes selected accounts that are not
        // currently listed.
        SelectedCount = _selectedIds.Count;
        HasSelection = SelectedCount > 0;
        // ShowClear is computed from HasSelection, so its change notification must be raised by
        // hand.
        OnPropertyChanged(nameof(ShowClear));
        NotifyStateChanged();
    }

    private AccountOptionViewModel GetOrCreateOption(AccountFilterItem item)
    {
        if (_optionsById.TryGetValue(item.Id, out var existing))
        {
            // An option is reused only when name and exchange still match; otherwise a new one
            // replaces it, because those properties are read-only.
            if (existing.Name == item.Name && existing.Exchange == item.Exchange)
            {
                return existing;
            }

            _optionsById.Remove(item.Id);
        }

        var option = new AccountOptionViewModel(item.Id, item.Name, item.Exchange);
        option
            .WhenAnyValue(x => x.IsChecked)
            .Skip(1)
            .Subscribe(_ => OnOptionCheckedChanged(option))
            .DisposeWith(_subscriptions);

        _optionsById[item.Id] = option;
        return option;
    }

    /// <summary>
    /// Edits target in place to match desired order, removing items from the end first so indexes
    /// stay valid, then moving or inserting. For example, [A,B,C] synced to [C,A] removes B, then
    /// moves C to the front.
    /// </summary>
    private static void SyncCollection<T>(ObservableCollection<T> target, IReadOnlyList<T> desired)
        where T : class
    {
        var desiredSet = new HashSet<T>(desired);

        for (var index = target.Count - 1; index >= 0; index--)
        {
            if (!desiredSet.Contains(target[index]))
            {
                target.RemoveAt(index);
            }
        }

        for (var index = 0; index < desired.Count; index++)
        {
            var item = desired[index];
            if (index < target.Count)
            {
                if (!ReferenceEquals(target[index], item))
                {
                    var oldIndex = target.IndexOf(item);
                    if (oldIndex >= 0)
                    {
                        target.Move(oldIndex, index);
                    }
                    else
                    {
                        target.Insert(index, item);
                    }
                }
            }
            else
            {
                target.Add(item);
            }
        }
    }
}
