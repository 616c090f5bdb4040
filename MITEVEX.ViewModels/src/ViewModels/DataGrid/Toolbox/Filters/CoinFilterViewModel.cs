/*
 * Keeps a coin multi-select filter in step with a DynamicData change stream of rows. Each row is
 * turned into a normalized coin key and added to a per-coin aggregate that sums NAV and takes its
 * classification from the row with the largest absolute NAV. ApplyLatestItems rebuilds an
 * ungrouped list and one group per classification from those aggregates. It reuses option and
 * group view models cached by key, so SyncCollection can move existing items instead of recreating
 * them. Selection is a case-insensitive set of coin keys plus remembered coin details, which keeps
 * selected coins visible and lets them round-trip through SaveSettings and LoadSettings while they
 * are absent from the data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using MITEVEX.Models.EngineModels;
using ReactiveUI;
using DynamicData;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

public sealed class CoinFilterViewModel<TKey> : CoinFilterViewModelBase where TKey : notnull
{
    /// <summary>
    /// NormalizeCoinKey folds every ReserveToken row into BTC and every EthereumToken row into ETH,
    /// so each primary classification has at most one aggregate and always ends up as a single
    /// ungrouped entry rather than a group.
    /// </summary>
    private static readonly CoinClassification[] PrimaryGroups =
    [
        CoinClassification.ReserveToken,
        CoinClassification.EthereumToken
    ];

    /// <summary>
    /// Classifications checked after PrimaryGroups; their order here sets the order of groups in
    /// Groups.
    /// </summary>
    private static readonly CoinClassification[] SecondaryGroups =
    [
        CoinClassification.NonAccreditedToken,
        CoinClassification.VaultShare,
        CoinClassification.NonAccreditedAsset,
        CoinClassification.AccreditedAsset
    ];

    /// <summary>
    /// Disposed first in Dispose, so no further change set reaches the maps while the rest is torn
    /// down.
    /// </summary>
    private readonly IDisposable _sourceSubscription;
    /// <summary>
    /// Owns the IsChecked subscriptions of every option and group created by the GetOrCreate
    /// methods and BuildGroupedList.
    /// </summary>
    private readonly CompositeDisposable _subscriptions = new();

    private readonly Subject<Unit> _selectionChanged = new();
    /// <summary>
    /// Last snapshot per row key, needed to subtract a row's old contribution from its old
    /// aggregate when the row is updated or removed, even if its coin changed.
    /// </summary>
    private readonly Dictionary<TKey, CoinSnapshot> _itemsByKey;
    /// <summary>
    /// Normalized coin keys, compared case-insensitively; its count is what SelectedCount reports.
    /// </summary>
    private readonly HashSet<string> _selectedCoins = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Display currency and classification for selected coins, so they can be saved and shown after
    /// their rows disappear.
    /// </summary>
    private readonly Dictionary<string, RememberedCoin> _rememberedSelectedCoins = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CoinOptionViewModel> _optionsByCoin = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<CoinClassification, CoinGroupViewModel> _groupsByClassification = new();
    private readonly Dictionary<CoinClassification, CoinOptionViewModel> _otherOptionsByGroup = new();
    /// <summary>
    /// One aggregate per normalized coin key; RemoveAggregate drops it once its last row leaves.
    /// </summary>
    private readonly Dictionary<string, CoinAggregate> _aggregatesByCoin = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set while this class writes IsChecked itself, so the check handlers return early instead of
    /// treating those writes as user input.
    /// </summary>
    private bool _isUpdating;
    private readonly string _title;
    private bool _hasSelection;
    private int _selectedCount;

    public CoinFilterViewModel(
        IObservable<IChangeSet<CoinFilterItem<TKey>, TKey>> itemsObservable,
        string title = "Coin",
        TimeSpan? refreshThrottle = null)
        : this(itemsObservable, title, refreshThrottle, null)
    {
    }

    /// <summary>
    /// The base always receives "Coin"; title only shapes HeaderText.
    /// </summary>
    internal CoinFilterViewModel(
        IObservable<IChangeSet<CoinFilterItem<TKey>, TKey>> itemsObservable,
        string title,
        TimeSpan? refreshThrottle,
        global::System.Reactive.Concurrency.IScheduler? refreshScheduler)
        : base("Coin", refreshThrottle, refreshScheduler)
    {
        _title = title;
        _itemsByKey = new Dictionary<TKey, CoinSnapshot>(EqualityComparer<TKey>.Default);
        // ApplyItemChanges runs synchronously for each change set the source emits.
        _sourceSubscription = itemsObservable
            .Do(ApplyItemChanges)
            .Subscribe();
    }

    public override ObservableCollection<CoinOptionViewModel> UngroupedCoins { get; } = new();

    public override ObservableCollection<CoinGroupViewModel> Groups { get; } = new();

    public override bool HasSelection => _hasSelection;

    public override int SelectedCount => _selectedCount;

    /// <summary>
    /// With title "Coin": no options gives "Coin (no data)", three selected coins give "Coin (3)",
    /// none gives "Coin".
    /// </summary>
    public override string HeaderText
    {
        get
        {
            if (!HasOptions)
            {
                return $"{_title} (no data)";
            }

            return SelectedCount > 0 ? $"{_title} ({SelectedCount})" : _title;
        }
    }

    public override bool IsActive => SelectedCount > 0;

    public override bool ShowClear => HasSelection;

    public override IObservable<Unit> SelectionChanged => _selectionChanged.AsObservable();

    /// <summary>
    /// The coin is normalized with the given classification, so any coin passed with ReserveToken
    /// is answered as BTC; matching ignores case.
    /// </summary>
    public override bool IsSelected(string coin, CoinClassification classification)
    {
        if (string.IsNullOrWhiteSpace(coin))
        {
            return false;
        }

        return _selectedCoins.Contains(NormalizeCoinKey(coin, classification));
    }

    /// <summary>
    /// The source subscription goes first, then the base, then the option and group subscriptions,
    /// then the subject.
    /// </summary>
    public override void Dispose()
    {
        _sourceSubscription.Dispose();
        base.Dispose();
        _subscriptions.Dispose();
        _selectionChanged.Dispose();
    }

    /// <summary>
    /// Clearing the remembered coins before rebuilding removes options that were shown only because
    /// they were selected while missing from the data.
    /// </summary>
    protected override void ClearCore()
    {
        _selectedCoins.Clear();
        _rememberedSelectedCoins.Clear();
        ApplyLatestItems();
        _selectionChanged.OnNext(Unit.Default);
        NotifyConfigurationChanged();
    }

    /// <summary>
    /// Keeps only selected coins that have a remembered entry; with none, settings is left as
    /// passed in.
    /// </summary>
    public override void SaveSettings(IDictionary<string, string?> settings)
    {
        var selectedCoins = _selectedCoins
            .Select(coin => _rememberedSelectedCoins.GetValueOrDefault(coin))
            .Cast<RememberedCoin?>()
            .Where(coin => coin is not null)
            .Cast<RememberedCoin>()
            .ToArray();

        if (selectedCoins.Length > 0)
        {
            FilterSettingsSerializer.Save(settings, selectedCoins);
        }
    }

    /// <summary>
    /// A null result loads as empty. Entries with a blank coin are skipped, and the rest are
    /// renormalized with their stored classification, so a stored ReserveToken entry comes back as
    /// BTC.
    /// </summary>
    public override void LoadSettings(IReadOnlyDictionary<string, string?> settings)
    {
        var selectedCoins = FilterSettingsSerializer.Load<RememberedCoin[]>(settings) ?? [];
        _selectedCoins.Clear();
        _rememberedSelectedCoins.Clear();

        foreach (var remembered in selectedCoins.OfType<RememberedCoin>().Where(coin => !string.IsNullOrWhiteSpace(coin.Coin)))
        {
            var coin = NormalizeCoinKey(remembered.Coin, remembered.Classification);
            var normalized = remembered with { Coin = coin };
            _selectedCoins.Add(coin);
            _rememberedSelectedCoins[coin] = normalized;
        }

        // Configuration change is not signalled here, only the selection change.
        ApplyLatestItems();
        _selectionChanged.OnNext(Unit.Default);
    }

    /// <summary>
    /// Rebuilds both lists from the aggregates. It refreshes remembered details for selected coins
    /// first, so missing-coin lookups and the final configuration notice see current data.
    /// </summary>
    protected override void ApplyLatestItems()
    {
        var rememberedChanged = false;

        // The configuration change is raised at the end only if a remembered entry actually
        // differs; record equality makes an unchanged entry compare equal.
        foreach (var aggregate in _aggregatesByCoin.Values.Where(aggregate => _selectedCoins.Contains(aggregate.Coin)))
        {
            var remembered = new RememberedCoin(aggregate.DisplayCurrency, aggregate.Coin, aggregate.Classification);
            if (!_rememberedSelectedCoins.TryGetValue(aggregate.Coin, out var existing) || existing != remembered)
            {
                _rememberedSelectedCoins[aggregate.Coin] = remembered;
                rememberedChanged = true;
            }
        }

        var aggregates = _aggregatesByCoin.Values.ToList();
        var availableCoins = new HashSet<string>(aggregates.Select(x => x.Coin), StringComparer.OrdinalIgnoreCase);
        // Selected coins with no rows, kept so the user can still see and uncheck them.
        var missingSelectedCoins = _selectedCoins
            .Where(coin => !availableCoins.Contains(coin))
            .Select(GetRememberedCoin)
            .Where(coin => coin is not null)
            .Cast<RememberedCoin>()
            .ToList();

        // Nothing to show: both lists and all caches are emptied and HasOptions turns false.
        if (aggregates.Count == 0 && missingSelectedCoins.Count == 0)
        {
            SyncCollection(UngroupedCoins, Array.Empty<CoinOptionViewModel>());
            SyncCollection(Groups, Array.Empty<CoinGroupViewModel>());
            _optionsByCoin.Clear();
            _groupsByClassification.Clear();
            _otherOptionsByGroup.Clear();
            HasOptions = false;
            UpdateSelectionState();
            return;
        }

        HasOptions = true;

        var visibleCoins = new HashSet<string>(availableCoins, StringComparer.OrdinalIgnoreCase);
        visibleCoins.UnionWith(missingSelectedCoins.Select(coin => coin.Coin));

        // Options for coins no longer visible are dropped, so a coin that returns gets a fresh
        // option.
        foreach (var coin in _optionsByCoin.Keys.Where(coin => !visibleCoins.Contains(coin)).ToList())
        {
            _optionsByCoin.Remove(coin);
        }

        var nonGrouped = new List<CoinAggregate>();
        var groups = new List<(CoinClassification Classification, List<CoinAggregate> Items)>();

        foreach (var classification in PrimaryGroups)
        {
            var items = aggregates
                .Where(x => x.Classification == classification)
                .ToList();
            // A classification with one coin shows it ungrouped; two or more form a group.
            if (items.Count == 1)
            {
                nonGrouped.Add(items[0]);
            }
            else if (items.Count >= 2)
            {
                groups.Add((classification, items));
            }
        }

        foreach (var classification in SecondaryGroups)
        {
            var items = aggregates
                .Where(x => x.Classification == classification)
                .ToList();
            if (items.Count == 1)
            {
                nonGrouped.Add(items[0]);
            }
            else if (items.Count >= 2)
            {
                groups.Add((classification, items));
            }
        }

        var groupedSet = new HashSet<string>(groups.SelectMany(x => x.Items).Select(c => c.Coin), StringComparer.OrdinalIgnoreCase);
        var nonGroupedSet = new HashSet<string>(nonGrouped.Select(x => x.Coin), StringComparer.OrdinalIgnoreCase);
        // Aggregates whose classification is in neither array also become ungrouped singles.
        var leftoverNonGrouped = aggregates
            .Where(x => !groupedSet.Contains(x.Coin) && !nonGroupedSet.Contains(x.Coin))
            .ToList();
        nonGrouped.AddRange(leftoverNonGrouped);

        // BTC and ETH, when present as singles, are placed ahead of the NAV-sorted rest.
        var pinned = GetPinnedSingles(nonGrouped);

        BuildUngroupedList(pinned, nonGrouped, missingSelectedCoins);
        BuildGroupedList(groups);
        UpdateSelectionState();

        if (rememberedChanged)
        {
            NotifyConfigurationChanged();
        }
    }

    private void ApplyItemChanges(IChangeSet<CoinFilterItem<TKey>, TKey> changes)
    {
        foreach (var change in changes)
        {
            switch (change.Reason)
            {
                case ChangeReason.Add:
                    UpsertItem(change.Key, change.Current);
                    break;
                case ChangeReason.Update:
                case ChangeReason.Refresh:
                    UpsertItem(change.Key, change.Current);
                    break;
                case ChangeReason.Remove:
                    RemoveItem(change.Key);
                    break;
            }
        }

        RequestRefresh();
    }

    private void UpsertItem(TKey rowKey, CoinFilterItem<TKey> item)
    {
        if (_itemsByKey.TryGetValue(rowKey, out var previous))
        {
            RemoveAggregate(rowKey, previous);
        }

        if (string.IsNullOrWhiteSpace(item.Coin))
        {
            _itemsByKey.Remove(rowKey);
            return;
        }

        var coin = NormalizeCoinKey(item.Coin.Trim(), item.Classification);
        var normalizedClassification = NormalizeClassification(coin, item.Classification);
        var snapshot = new CoinSnapshot(item.DisplayCurrency, coin, normalizedClassification, item.Nav);
        _itemsByKey[rowKey] = snapshot;
        AddAggregate(rowKey, snapshot);
    }

    private void RemoveItem(TKey rowKey)
    {
        if (!_itemsByKey.TryGetValue(rowKey, out var snapshot))
        {
            return;
        }

        _itemsByKey.Remove(rowKey);
        RemoveAggregate(rowKey, snapshot);
    }

    private void AddAggregate(TKey rowKey, CoinSnapshot snapshot)
    {
        if (!_aggregatesByCoin.TryGetValue(snapshot.Coin, out var aggregate))
        {
            aggregate = new CoinAggregate(snapshot.DisplayCurrency, snapshot.Coin, snapshot.Classification);
            _aggregatesByCoin[snapshot.Coin] = aggregate;
        }

        aggregate.AddOrUpdate(rowKey, snapshot.Nav, snapshot.Classification);
    }

    private void RemoveAggregate(TKey rowKey, CoinSnapshot snapshot)
    {
        if (!_aggregatesByCoin.TryGetValue(snapshot.Coin, out var aggregate))
        {
            return;
        }

        aggregate.Remove(rowKey);
        if (aggregate.Count == 0)
        {
            _aggregatesByCoin.Remove(snapshot.Coin);
        }
    }

    /// <summary>
    /// Order is pinned coins, then the other singles, then missing selected coins; the check state
    /// of each option is recomputed under _isUpdating.
    /// </summary>
    private void BuildUngroupedList(
        IReadOnlyList<CoinAggregate> pinned,
        IReadOnlyList<CoinAggregate> nonGrouped,
        IReadOnlyList<RememberedCoin> missingSelectedCoins)
    {
        _isUpdating = true;

        try
        {
            var desired = new List<CoinOptionViewModel>();

            foreach (var coin in pinned)
            {
                desired.Add(GetOrCreateOption(coin.DisplayCurrency, coin.Coin));
            }

            // Sorted by TotalNav descending, ties by coin name: A 500, B 500, C 900 gives C, A, B.
            foreach (var coin in nonGrouped
                         .OrderByDescending(x => x.TotalNav)
                         .ThenBy(x => x.Coin, StringComparer.OrdinalIgnoreCase))
            {
                // Pinned coins were already added above and are not repeated.
                if (pinned.Any(x => string.Equals(x.Coin, coin.Coin, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                desired.Add(GetOrCreateOption(coin.DisplayCurrency, coin.Coin));
            }

            // Missing selected coins come last, alphabetically.
            foreach (var coin in missingSelectedCoins.OrderBy(coin => coin.Coin, StringComparer.OrdinalIgnoreCase))
            {
                desired.Add(GetOrCreateOption(coin.DisplayCurrency, coin.Coin));
            }

            foreach (var option in desired)
            {
                UpdateOptionCheckState(option);
            }

            SyncCollection(UngroupedCoins, desired);
        }
        finally
        {
            _isUpdating = false;
        }
    }

    /// <summary>
    /// Each group shows its five largest coins by TotalNav plus any selected coin outside them; the
    /// rest collapse into one Other option. Group view models are cached per classification.
    /// </summary>
    private void BuildGroupedList(IReadOnlyList<(CoinClassification Classification, List<CoinAggregate> Items)> groups)
    {
        _isUpdating = true;

        try
        {
            var desired = new List<CoinGroupViewModel>();

            foreach (var (classification, items) in groups)
            {
                var ordered = items
                    .OrderByDescending(x => x.TotalNav)
                    .ThenBy(x => x.Coin, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // With eight coins where the seventh is selected, the group lists coins one to
                // five and seven, and Other covers six and eight.
                var top = ordered.Take(5).ToList();
                var selectedBeyondTop = ordered
                    .Where(coin => _selectedCoins.Contains(coin.Coin))
                    .Where(coin => top.All(topCoin => !string.Equals(topCoin.Coin, coin.Coin, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                top.AddRange(selectedBeyondTop);
                var topCoinIds = new HashSet<string>(top.Select(coin => coin.Coin), StringComparer.OrdinalIgnoreCase);

                var otherCoins = ordered
                    .Where(coin => !topCoinIds.Contains(coin.Coin))
                    .Select(x => x.Coin)
                    .ToList();

                var group = new List<CoinOptionViewModel>();
                foreach (var coin in top)
                {
                    group.Add(GetOrCreateOption(coin.DisplayCurrency, coin.Coin));
                }

                if (otherCoins.Count > 0)
                {
                    var other = GetOrCreateOtherOption(classification, otherCoins);
                    group.Add(other);
                }
                else
                {
                    // No leftover coins means the Other option for this classification is dropped
                    // from the cache.
                    _otherOptionsByGroup.Remove(classification);
                }

                foreach (var option in group)
                {
                    UpdateOptionCheckState(option);
                }

                if (!_groupsByClassification.TryGetValue(classification, out var groupVm))
                {
                    var header = UserFriendlyStrings.ToFriendlyName(classification);
                    groupVm = new CoinGroupViewModel(header, group);

                    // Skip(1) ignores the value WhenAnyValue reports on subscribing, so only later
                    // changes reach OnGroupCheckedChanged.
                    groupVm.WhenAnyValue(x => x.IsChecked)
                        .Skip(1)
                        .Do(_ => OnGroupCheckedChanged(groupVm))
                        .Subscribe()
                        .DisposeWith(_subscriptions);

                    _groupsByClassification[classification] = groupVm;
                }
                else
                {
                    // An existing group keeps its instance and only has its items resynchronized.
                    SyncCollection(groupVm.Items, group);
                }

                desired.Add(groupVm);
                UpdateGroupCheckState(groupVm);
            }

            SyncCollection(Groups, desired);

            // Groups for classifications that no longer form a group leave the cache, so a later
            // group gets a new view model.
            var desiredKeys = new HashSet<CoinClassification>(groups.Select(x => x.Classification));
            foreach (var key in _groupsByClassification.Keys.Where(key => !desiredKeys.Contains(key)).ToList())
            {
                _groupsByClassification.Remove(key);
            }
        }
        finally
        {
            _isUpdating = false;
        }
    }

    /// <summary>
    /// A null IsChecked, the indeterminate state, changes nothing. For an Other option, every coin
    /// it covers is added or removed together.
    /// </summary>
    private void OnOptionCheckedChanged(CoinOptionViewModel option)
    {
        if (_isUpdating)
        {
            return;
        }

        if (option.IsChecked is null)
        {
            return;
        }

        var isChecked = option.IsChecked.Value;

        foreach (var coin in option.CoinIds)
        {
            if (isChecked)
            {
                _selectedCoins.Add(coin);
                RememberCoin(coin, option.DisplayCurrency);
            }
            else
            {
                _selectedCoins.Remove(coin);
                _rememberedSelectedCoins.Remove(coin);
            }
        }

        // The option and its group are recomputed from the set, so the shown state follows what
        // was actually stored.
        UpdateOptionCheckState(option);
        UpdateGroupCheckStateForOption(option);
        UpdateSelectionState();
        _selectionChanged.OnNext(Unit.Default);
        NotifyConfigurationChanged();

        // Unchecking a coin with no rows must rebuild, otherwise its missing-coin option would
        // stay listed.
        if (!isChecked && option.CoinIds.Any(coin => !_aggregatesByCoin.ContainsKey(coin)))
        {
            ApplyLatestItems();
        }
    }

    /// <summary>
    /// Options are set under _isUpdating so their own handlers return early; the group applies the
    /// selection for every covered coin itself.
    /// </summary>
    private void OnGroupCheckedChanged(CoinGroupViewModel group)
    {
        if (_isUpdating)
        {
            return;
        }

        if (group.IsChecked is null)
        {
            return;
        }

        _isUpdating = true;

        try
        {
            foreach (var option in group.Items)
            {
                option.IsChecked = group.IsChecked.Value;
                foreach (var coin in option.CoinIds)
                {
                    if (group.IsChecked.Value)
                    {
                        _selectedCoins.Add(coin);
                        RememberCoin(coin, option.DisplayCurrency);
                    }
                    else
                    {
                        _selectedCoins.Remove(coin);
                        _rememberedSelectedCoins.Remove(coin);
                    }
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

        // As in OnOptionCheckedChanged, unchecking coins with no rows triggers a rebuild so they
        // disappear.
        if (!group.IsChecked.Value && group.Items.SelectMany(option => option.CoinIds).Any(coin => !_aggregatesByCoin.ContainsKey(coin)))
        {
            ApplyLatestItems();
        }
    }

    /// <summary>
    /// Counts coin ids, not options. With five coins plus an Other covering three, two selected
    /// gives 2 of 8 and therefore null. The previous flag is restored so a call from inside a
    /// rebuild leaves _isUpdating set.
    /// </summary>
    private void UpdateGroupCheckState(CoinGroupViewModel group)
    {
        var wasUpdating = _isUpdating;
        _isUpdating = true;

        try
        {
            var (selectedChildren, totalChildren) = CountGroupSelections(group);
            group.UpdateSelectedCount(selectedChildren);
            if (selectedChildren == 0)
            {
                group.IsChecked = false;
            }
            else if (selectedChildren == totalChildren)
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

    private void UpdateGroupCheckStateForOption(CoinOptionViewModel option)
    {
        // Linear search by reference over the current groups; an option in no group leaves all
        // groups untouched.
        var group = Groups.FirstOrDefault(g => g.Items.Contains(option));
        if (group is not null)
        {
            UpdateGroupCheckState(group);
        }
    }

    /// <summary>
    /// An Other option is checked only when every coin it covers is selected; partial or empty
    /// coverage gives false, not null.
    /// </summary>
    private void UpdateOptionCheckState(CoinOptionViewModel option)
    {
        if (option.IsOther)
        {
            var selected = option.CoinIds.Count(coin => _selectedCoins.Contains(coin));
            option.IsChecked = selected > 0 && selected == option.CoinIds.Count;
            return;
        }

        var coin = option.CoinIds.Count > 0 ? option.CoinIds[0] : null;
        option.IsChecked = coin is not null && _selectedCoins.Contains(coin);
    }

    private (int SelectedChildren, int TotalChildren) CountGroupSelections(CoinGroupViewModel group)
    {
        var total = 0;
        var selected = 0;

        foreach (var option in group.Items)
        {
            total += option.CoinIds.Count;
            selected += option.CoinIds.Count(coin => _selectedCoins.Contains(coin));
        }

        return (selected, total);
    }

    /// <summary>
    /// Count comes from the set, so coins selected while missing from the data still count.
    /// </summary>
    private void UpdateSelectionState()
    {
        SetSelectedCount(_selectedCoins.Count);
        SetHasSelection(_selectedCount > 0);
        OnPropertyChanged(nameof(ShowClear));
        NotifyStateChanged();
    }

    private void SetHasSelection(bool value)
    {
        SetProperty(ref _hasSelection, value, nameof(HasSelection));
    }

    private void SetSelectedCount(int value)
    {
        SetProperty(ref _selectedCount, value, nameof(SelectedCount));
    }

    /// <summary>
    /// The display currency is used only on creation; a cached option keeps the currency it was
    /// first made with.
    /// </summary>
    private CoinOptionViewModel GetOrCreateOption(string displayCurrency, string coin)
    {
        if (_optionsByCoin.TryGetValue(coin, out var existing))
        {
            return existing;
        }

        var option = new CoinOptionViewModel(displayCurrency, coin, new[] { coin }, isOther: false);
        option.WhenAnyValue(x => x.IsChecked)
            .Skip(1)
            .Do(_ => OnOptionCheckedChanged(option))
            .Subscribe()
            .DisposeWith(_subscriptions);

        _optionsByCoin[coin] = option;
        return option;
    }

    /// <summary>
    /// A reused Other option gets the new coin list but keeps its header.
    /// </summary>
    private CoinOptionViewModel GetOrCreateOtherOption(CoinClassification classification, IReadOnlyList<string> coins)
    {
        if (_otherOptionsByGroup.TryGetValue(classification, out var existing))
        {
            existing.UpdateCoinIds(coins);
            return existing;
        }

        // Header and display text are both "Other " plus the friendly classification name.
        var header = "Other " + UserFriendlyStrings.ToFriendlyName(classification);
        var option = new CoinOptionViewModel(header, header, coins, isOther: true);

        option.WhenAnyValue(x => x.IsChecked)
            .Skip(1)
            .Do(_ => OnOptionCheckedChanged(option))
            .Subscribe()
            .DisposeWith(_subscriptions);

        _otherOptionsByGroup[classification] = option;
        return option;
    }

    /// <summary>
    /// Details from a live aggregate always win. The fallback, with NonAccreditedToken, is written
    /// only when nothing is remembered yet, so it never replaces stored details.
    /// </summary>
    private void RememberCoin(string coin, string fallbackDisplayCurrency)
    {
        if (_aggregatesByCoin.TryGetValue(coin, out var aggregate))
        {
            _rememberedSelectedCoins[coin] = new RememberedCoin(aggregate.DisplayCurrency, aggregate.Coin, aggregate.Classification);
            return;
        }

        if (!_rememberedSelectedCoins.ContainsKey(coin))
        {
            _rememberedSelectedCoins[coin] = new RememberedCoin(fallbackDisplayCurrency, coin, CoinClassification.NonAccreditedToken);
        }
    }

    /// <summary>
    /// Looks in the live aggregates, then the remembered entries, then the option cache; null means
    /// the coin cannot be shown, and the caller drops it.
    /// </summary>
    private RememberedCoin? GetRememberedCoin(string coin)
    {
        if (_aggregatesByCoin.TryGetValue(coin, out var aggregate))
        {
            return new RememberedCoin(aggregate.DisplayCurrency, aggregate.Coin, aggregate.Classification);
        }

        if (_rememberedSelectedCoins.TryGetValue(coin, out var remembered))
        {
            return remembered;
        }

        if (_optionsByCoin.TryGetValue(coin, out var option))
        {
            return new RememberedCoin(option.DisplayCurrency, coin, CoinClassification.NonAccreditedToken);
        }

        return null;
    }

    /// <summary>
    /// Returns BTC then ETH, each only if present among the singles.
    /// </summary>
    private static IReadOnlyList<CoinAggregate> GetPinnedSingles(IReadOnlyList<CoinAggregate> nonGrouped)
    {
        var result = new List<CoinAggregate>();

        var btc = nonGrouped.FirstOrDefault(x => IsPinned(x.Coin, "BTC"));
        if (btc is not null)
        {
            result.Add(btc);
        }

        var eth = nonGrouped.FirstOrDefault(x => IsPinned(x.Coin, "ETH"));
        if (eth is not null)
        {
            result.Add(eth);
        }

        return result;
    }

    private static bool IsPinned(string coin, string pinned)
    {
        return string.Equals(coin, pinned, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ReserveToken turns any coin into "BTC" and EthereumToken into "ETH"; other classifications
    /// keep the coin as given, without changing case.
    /// </summary>
    private static string NormalizeCoinKey(string coin, CoinClassification classification)
    {
        return classification switch
        {
            CoinClassification.ReserveToken => "BTC",
            CoinClassification.EthereumToken => "ETH",
            _ => coin
        };
    }

    /// <summary>
    /// A key equal to BTC in any case is forced to ReserveToken, so a "btc" row with VaultShare
    /// joins the BTC aggregate as ReserveToken.
    /// </summary>
    private static CoinClassification NormalizeClassification(string coin, CoinClassification classification)
    {
        if (string.Equals(coin, "BTC", StringComparison.OrdinalIgnoreCase))
        {
            return CoinClassification.ReserveToken;
        }

        return classification;
    }

    /// <summary>
    /// First removes items not desired, then walks the desired order, moving or inserting as
    /// needed. Example: target A,B,C and desired C,A; removing B gives A,C, then C moves to index
    /// 0.
    /// </summary>
    private static void SyncCollection<T>(ObservableCollection<T> target, IReadOnlyList<T> desired)
        where T : class
    {
        var desiredSet = new HashSet<T>(desired);

        for (var i = target.Count - 1; i >= 0; i--)
        {
            if (!desiredSet.Contains(target[i]))
            {
                target.RemoveAt(i);
            }
        }

        for (var i = 0; i < desired.Count; i++)
        {
            var item = desired[i];
            if (i < target.Count)
            {
                if (!ReferenceEquals(target[i], item))
                {
                    var currentIndex = target.IndexOf(item);
                    if (currentIndex >= 0)
                    {
                        target.Move(currentIndex, i);
                    }
                    else
                    {
                        target.Insert(i, item);
                    }
                }
            }
            else
            {
                target.Add(item);
            }
        }
    }

    /// <summary>
    /// Running totals for one coin across rows; Count reaching zero tells RemoveAggregate to drop
    /// it.
    /// </summary>
    private sealed class CoinAggregate
    {
        private readonly Dictionary<TKey, CoinAggregateEntry> _entries = new(EqualityComparer<TKey>.Default);

        public CoinAggregate(string displayCurrency, string coin, CoinClassification classification)
        {
            DisplayCurrency = displayCurrency;
            Coin = coin;
            Classification = classification;
        }

        public string DisplayCurrency { get; }

        public string Coin { get; }

        public CoinClassification Classification { get; private set; }

        public decimal TotalNav { get; private set; }

        public decimal MaxAbsNav { get; private set; }

        public int Count => _entries.Count;

        /// <summary>
        /// The row's earlier NAV is subtracted first, so updates do not double count. The
        /// classification follows the largest absolute NAV, and a tie goes to ReserveToken.
        /// </summary>
        public void AddOrUpdate(TKey rowKey, decimal nav, CoinClassification classification)
        {
            if (_entries.TryGetValue(rowKey, out var previous))
            {
                TotalNav -= previous.Nav;
                _entries.Remove(rowKey);
            }

            var absNav = Math.Abs(nav);
            _entries[rowKey] = new CoinAggregateEntry(nav, absNav, classification);
            TotalNav += nav;

            if (_entries.Count == 1 || absNav > MaxAbsNav)
            {
                MaxAbsNav = absNav;
                Classification = classification;
            }
            else if (absNav == MaxAbsNav && classification == CoinClassification.ReserveToken)
            {
                Classification = classification;
            }
        }

        /// <summary>
        /// Unknown keys are ignored. When the removed row held the maximum, the maximum and
        /// classification are recomputed from the remaining rows.
        /// </summary>
        public void Remove(TKey rowKey)
        {
            if (!_entries.TryGetValue(rowKey, out var previous))
            {
                return;
            }

            _entries.Remove(rowKey);
            TotalNav -= previous.Nav;

            if (_entries.Count == 0)
            {
                MaxAbsNav = 0m;
                return;
            }

            if (previous.AbsNav >= MaxAbsNav)
            {
                var best = _entries.Values.OrderByDescending(x => x.AbsNav).First();
                MaxAbsNav = best.AbsNav;
                Classification = best.Classification;
            }
        }

        private readonly record struct CoinAggregateEntry(decimal Nav, decimal AbsNav, CoinClassification Classification);
    }

    /// <summary>
    /// Normalized view of one row, kept per row key so its contribution can later be undone.
    /// </summary>
    private readonly record struct CoinSnapshot(string DisplayCurrency, string Coin, CoinClassification Classification, decimal Nav);

    /// <summary>
    /// Record equality lets ApplyLatestItems detect whether remembered details changed.
    /// </summary>
    private sealed record RememberedCoin(string DisplayCurrency, string Coin, CoinClassification Classification);
}
