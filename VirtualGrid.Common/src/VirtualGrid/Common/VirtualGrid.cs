/*
 * Keeps a grouped, sorted and filtered tree of projection nodes over a DynamicData source cache,
 * and turns the visible part of that tree into a flat list of row presentations for a virtualizing
 * row collection. ProcessSourceChanges applies change sets under one reader-writer lock: it
 * upserts leaf nodes, attaches them to group nodes created on demand, and marks the snapshot for
 * either a refresh or a structural rebuild. PrepareSimpleSnapshot later applies group toggles,
 * walks the expanded tree into _currentSnapshot, and maps the captured list changes to
 * presentation change sets or a reset. Selection, filter, grouping and sort settings change the
 * same locked state. Work that must wait for queued source notifications is polled on the
 * projection scheduler, and events are raised on the apply scheduler.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using DynamicData.Kernel;
namespace VirtualGrid.Common;
public partial class VirtualGrid<T, TKey, TRow> : IDisposable
    where T : class
    where TRow : VirtualizedRowViewModel<T, TKey>
{
    /// <summary>
    /// Source cache given at construction. It is read through Connect for the prefiltered stream
    /// and through Items when the tree is rebuilt or when an export ignores grouping.
    /// </summary>
    private readonly ISourceCache<T, TKey> _itemsCache;
    /// <summary>
    /// Built once from a single Connect call. Because of Switch, every new prefilter list drops the
    /// old filtered chain and subscribes again to the cache stream with the new predicates.
    /// </summary>
    private readonly IObservable<IChangeSet<T, TKey>> _prefilteredChanges;
    /// <summary>
    /// Every group and leaf node by its ProjectionKey. Groups use ForGroup(path) and leaves use
    /// their effective key. The synthetic root is never stored here, so it can't be selected or
    /// pruned.
    /// </summary>
    private readonly Dictionary<ProjectionKey<TKey>, ProjectionNode<T, TKey>> _projectionIndex = [];
    /// <summary>
    /// Row key to all leaf nodes for that row: one node in single-key mode, one per group path in
    /// multi-key mode. A row key is present only while at least one leaf exists, and the number of
    /// keys is what LeafCount reports.
    /// </summary>
    private readonly Dictionary<TKey, List<ProjectionNode<T, TKey>>> _leafProjectionsByRowKey = [];
    /// <summary>
    /// Group nodes bucketed by depth. Depth 0 supplies the roots for the visible walk, level expand
    /// and collapse iterate one bucket, and pruning removes a bucket once it is empty.
    /// </summary>
    private readonly Dictionary<int, HashSet<ProjectionNode<T, TKey>>> _groupsByDepth = [];
    /// <summary>
    /// Collapsed default per group level. It only takes effect while the level is also listed in
    /// _groupLevelDefaultsAuthoritative.
    /// </summary>
    private readonly Dictionary<int, bool> _groupLevelCollapsedDefaults = [];
    /// <summary>
    /// Levels whose default overrides per-group state. New groups at such a depth start in the
    /// default state, and PrepareSimpleSnapshot forces toggles at that depth back to the default.
    /// </summary>
    private readonly HashSet<int> _groupLevelDefaultsAuthoritative = [];
    /// <summary>
    /// Remembered collapsed state per group path. A group that is recreated after a rebuild or
    /// after pruning gets its old state back, and this entry wins over a level default in
    /// GetOrCreateGroup.
    /// </summary>
    private readonly Dictionary<GroupPathKey, bool> _groupCollapsedStateCache = [];
    /// <summary>
    /// Parent of every leaf while no grouping columns are set. It has depth -1, so it is walked but
    /// never emitted into the snapshot.
    /// </summary>
    private ProjectionNode<T, TKey>? _syntheticRoot;
    /// <summary>
    /// Guards the indexes, the tree, the selection and the snapshot fields. Recursion is allowed,
    /// but entering write mode while holding read mode still throws LockRecursionException.
    /// </summary>
    private readonly ReaderWriterLockSlim _projectionLock = new(LockRecursionPolicy.SupportsRecursion);
    private readonly VirtualizingRowCollection<T, TKey, TRow> _rows;
    private readonly VirtualizingRowCollectionOptions<T, TKey, TRow>? _virtualizingOptions;
    private readonly Subject<BatchTiming> _batchTimings = new();
    /// <summary>
    /// Runs deferred work (toggles, barriers, ready checks, filter reapply). It defaults to the
    /// task pool, so that work runs off the caller's thread.
    /// </summary>
    private readonly IScheduler _projectionScheduler;
    /// <summary>
    /// Thread used to raise public events. It is the row collection's notification scheduler when
    /// one is given and otherwise Scheduler.Immediate, which runs inline.
    /// </summary>
    private readonly IScheduler _applyScheduler;
    private readonly Func<T, TKey> _keySelector;
    /// <summary>
    /// Gives each entity the cached string form of its key. That string is the last segment of
    /// every group path and is handed to every node that is created.
    /// </summary>
    private readonly Func<T, string> _rowHashProvider;
    /// <summary>
    /// Key strings keyed with the caller's equality comparer, so keys that compare equal share one
    /// formatted string.
    /// </summary>
    private readonly ConcurrentDictionary<TKey, string> _keyStringCache;
    private readonly Func<TKey, string> _keyStringFormatter;
    /// <summary>
    /// Last group path computed per row key in single-key mode. RefreshDescriptors clears it and
    /// source removals evict single entries.
    /// </summary>
    private readonly ConcurrentDictionary<TKey, GroupPathKey> _groupPathCache;
    private readonly CompositeDisposable _subscriptions = [];
    /// <summary>
    /// Not readonly because each pipeline rebuild disposes it and replaces it with a new composite.
    /// </summary>
    private CompositeDisposable _pipelineSubscriptions = [];
    private readonly Subject<Unit> _flushRequests = new();
    private readonly Subject<List<ToggleGroupCommand>> _toggleCommands = new();
    /// <summary>
    /// Selection keys: group keys, qualified leaf keys, or plain ForLeaf(rowKey) keys. A plain key
    /// stands for every leaf node of that row.
    /// </summary>
    private readonly HashSet<ProjectionKey<TKey>> _selectedKeys = [];
    /// <summary>
    /// Start of a shift-range selection. It is recomputed after every selection change, so it
    /// always names a selected key or is null.
    /// </summary>
    private ProjectionKey<TKey>? _selectionAnchor;
    /// <summary>
    /// Latest combined user filter. Its initial value accepts every item.
    /// </summary>
    private readonly BehaviorSubject<Func<T, bool>> _filterSubject = new(AcceptAllFilter);
    /// <summary>
    /// Latest prefilter list. Each value re-triggers the Switch in CreatePrefilteredChanges.
    /// </summary>
    private readonly BehaviorSubject<IReadOnlyList<Func<T, bool>>> _prefiltersSubject = new([]);
    private readonly BehaviorSubject<IReadOnlyList<FilterDefinition>> _filterDefinitionsSubject = new([]);
    private readonly Subject<Unit> _filterReapplyRequests = new();
    /// <summary>
    /// Holds the merged reapply-signal subscription. Assigning a new one disposes the previous one.
    /// </summary>
    private readonly SerialDisposable _filterReapplySubscription = new();
    private readonly TimeSpan _flushInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Flat list of visible nodes in display order. Being change-aware, its edits can be captured
    /// as a list change set when a snapshot is prepared.
    /// </summary>
    private ChangeAwareList<ProjectionNode<T, TKey>> _currentSnapshot = new(-1);
    /// <summary>
    /// MutationVersion of each visible node when it was last published. A differing current version
    /// means the row's content changed.
    /// </summary>
    private Dictionary<ProjectionKey<TKey>, long> _currentSnapshotVersions = [];
    /// <summary>
    /// Index of each key in _currentSnapshot after the last full synchronisation. The incremental
    /// path checks these positions before trusting them.
    /// </summary>
    private Dictionary<ProjectionKey<TKey>, int> _currentSnapshotPositions = [];
    /// <summary>
    /// Nodes whose content changed without a structural change. They are consumed by the
    /// incremental snapshot path.
    /// </summary>
    private readonly HashSet<ProjectionNode<T, TKey>> _pendingSnapshotRefreshes = [];
    /// <summary>
    /// Last presentation handed out per key. It is reused while its Generation still equals the
    /// node's MutationVersion.
    /// </summary>
    private Dictionary<ProjectionKey<TKey>, RowPresentation<T, TKey>> _publishedRowsByKey = [];
    /// <summary>
    /// Escalates from None to Refresh to Structural. Once Structural, refresh marks are ignored
    /// until a snapshot clears the state.
    /// </summary>
    private SnapshotInvalidationKind _snapshotInvalidation = SnapshotInvalidationKind.None;
    /// <summary>
    /// Passed to CollectVisibleRoots when sorting roots. Zero selects the cached comparers, and it
    /// is reset to zero whenever the row collection is reset.
    /// </summary>
    private long _viewportPreparationVersion;
    /// <summary>
    /// Set when the pipeline is rebuilt after the first build. The next prepared update is then a
    /// full Reset instead of a change set.
    /// </summary>
    private bool _pendingRowCollectionReset;
    private bool _isConnected;
    /// <summary>
    /// Records a rebuild requested while disconnected. Connect carries it out.
    /// </summary>
    private bool _pendingPipelineRebuild;
    private bool _pipelineInitialized;
    /// <summary>
    /// True when exactly one grouping column yields several group keys per row, so one row can
    /// appear under several groups.
    /// </summary>
    private bool _multiKeyGroupingEnabled;
    /// <summary>
    /// Position of that multi-key column among the grouping columns, or -1 when there is none.
    /// </summary>
    private int _multiKeyGroupByIndex = -1;
    private List<DisplayColumn<T, TKey>> _displayColumns = [];
    /// <summary>
    /// Optional export column list. Null means exports use the display columns.
    /// </summary>
    private List<DisplayColumn<T, TKey>>? _exportColumns;
    /// <summary>
    /// Grouping chosen through SetGrouping. Null means grouping comes from each column's
    /// GroupByIndex state.
    /// </summary>
    private List<DisplayColumn<T, TKey>>? _explicitGroupColumns;
    private List<DisplayColumn<T, TKey>> _groupByColumns = [];
    private List<DisplayColumn<T, TKey>> _sortByColumns = [];
    /// <summary>
    /// Columns used to order leaves. RefreshDescriptors sets it to a copy of the sort columns.
    /// </summary>
    private List<DisplayColumn<T, TKey>> _leafSortColumns = [];
    private Dictionary<DisplayColumn<T, TKey>, ColumnState> _columnStates = [];
    /// <summary>
    /// Comparers built lazily from the current sort columns. RefreshDescriptors and pipeline resets
    /// clear them so they are rebuilt.
    /// </summary>
    private IComparer<ProjectionNode<T, TKey>>? _groupSortComparer;
    private IComparer<ProjectionNode<T, TKey>>? _leafSortComparer;
    private double _lastBatchDurationMs;
    private double _maxBatchDurationMs;
    private bool _disposed;
    /// <summary>
    /// Number of distinct row keys that currently have leaves.
    /// </summary>
    private int _leafProjectionCount;
    /// <summary>
    /// Set to 1 when filters change. The next snapshot preparation exchanges it back to 0 and
    /// recounts leaves from the index.
    /// </summary>
    private int _leafCountNeedsRecalc;
    /// <summary>
    /// Set to 1 whenever the leaf count may have changed. TryNotifyLeafCountChanged consumes it.
    /// </summary>
    private int _leafCountNotifyPending;
    /// <summary>
    /// Count last reported through LeafCountChanged, so an unchanged count raises nothing.
    /// </summary>
    private int _lastNotifiedLeafCount;
    private GridSelectionMode _selectionMode = GridSelectionMode.Multiple;
    private long _fullSnapshotPreparationCount;
    private long _incrementalSnapshotPreparationCount;
    private long _skippedSnapshotPreparationCount;
    /// <summary>
    /// Notification counters for the current pipeline. Every rebuild swaps in a new instance, and
    /// deferred callbacks holding the old one see the mismatch and stop.
    /// </summary>
    private SourceNotificationState _sourceNotificationState = new();

    public VirtualGrid(ISourceCache<T, TKey> sourceCache, Func<T, TKey> keySelector, IScheduler? projectionScheduler = null, VirtualizingRowCollectionOptions<T, TKey, TRow>? virtualizingOptions = null, Func<TKey, string>? keyStringSelector = null, IEqualityComparer<TKey>? keyComparer = null)
    {
        ArgumentNullException.ThrowIfNull(sourceCache);
        ArgumentNullException.ThrowIfNull(keySelector);

        _keySelector = keySelector;
        // One comparer serves both key-indexed caches, so keys that are equal under a custom
        // comparer share entries.
        var effectiveKeyComparer = keyComparer ?? EqualityComparer<TKey>.Default;
        // The default formatter turns a null key into an empty string instead of throwing.
        _keyStringFormatter = keyStringSelector ?? (static key => key?.ToString() ?? string.Empty);
        _keyStringCache = new(effectiveKeyComparer);
        // Each key is formatted once and then served from the cache.
        _rowHashProvider = entity =>
        {
            var key = _keySelector(entity);
            return _keyStringCache.GetOrAdd(key, _keyStringFormatter);
        };
        _groupPathCache = new(effectiveKeyComparer);
        _virtualizingOptions = virtualizingOptions;
        _rows = new(virtualizingOptions);
        _projectionScheduler = projectionScheduler ?? TaskPoolScheduler.Default;
        _applyScheduler = virtualizingOptions?.NotificationScheduler ?? Scheduler.Immediate;
        _itemsCache = sourceCache;
        // Connect's second argument suppresses empty change sets.
        _prefilteredChanges = CreatePrefilteredChanges(_itemsCache.Connect(null, true));
        // Adding the subjects here makes Dispose of _subscriptions tear them down together with
        // the reapply subscription.
        _subscriptions.Add(_filterSubject);
        _subscriptions.Add(_prefiltersSubject);
        _subscriptions.Add(_filterDefinitionsSubject);
        _subscriptions.Add(_filterReapplyRequests);
        _subscriptions.Add(_filterReapplySubscription);
    }
    /// <summary>
    /// Chains one FilterImmutable per predicate, so the list [p1, p2] yields
    /// baseChanges.FilterImmutable(p1).FilterImmutable(p2). An empty list passes the stream through
    /// unchanged. Because of Switch, a new list unsubscribes the old chain and subscribes the new
    /// one, so the cache's current items arrive again through the new filters.
    /// </summary>
    private IObservable<IChangeSet<T, TKey>> CreatePrefilteredChanges(IObservable<IChangeSet<T, TKey>> baseChanges) =>
        _prefiltersSubject
            .Select(prefilters =>
                prefilters is { Count: > 0 }
                    ? prefilters.Aggregate(baseChanges, (stream, predicate) => stream.FilterImmutable(predicate))
                    : baseChanges)
            .Switch();

    /// <summary>
    /// Finds the display column configured for the given entity property name.
    /// The match is case-insensitive against <see cref="DisplayColumn{T,TKey}.MemberPath"/>,
    /// <see cref="DisplayColumn{T,TKey}.BindingMember"/>, and <see cref="DisplayColumn{T,TKey}.ColumnHeader"/>.
    /// </summary>
    public DisplayColumn<T, TKey>? GetDisplayColumnForPropertyName(string propertyName)
    {
        // Null, empty or whitespace names return null without taking the lock.
        if (string.IsNullOrWhiteSpace(propertyName))
            return null;

        _projectionLock.EnterReadLock();
        try
        {
            // Returns the first display column, in display order, where any one of the three names
            // matches.
            return _displayColumns.FirstOrDefault(column =>
                string.Equals(column.MemberPath, propertyName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(column.BindingMember, propertyName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(column.ColumnHeader, propertyName, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Missing entries get a default state that is stored on the spot. A lookup can therefore add
    /// to _columnStates, so callers that mutate should hold the write lock.
    /// </summary>
    private ColumnState GetState(DisplayColumn<T, TKey> column)
    {
        if (_columnStates.TryGetValue(column, out var state))
            return state;

        state = ColumnState.CreateDefault();
        _columnStates[column] = state;
        return state;
    }
    /// <summary>
    /// Polls until the target notification has been processed. For example, with a target of 5 and
    /// Processed at 3 it reschedules itself one tick later. At 5 it moves to the apply scheduler,
    /// sets Ready and raises ProjectionReady. It gives up silently if the grid is disposed or the
    /// pipeline has been rebuilt, which the identity check on the state instance detects.
    /// </summary>
    private void ScheduleProjectionReady(SourceNotificationState notificationState, long targetNotification)
    {
        _projectionScheduler.Schedule((this, notificationState, targetNotification), static (_, state) =>
        {
            if (state.Item1._disposed || !ReferenceEquals(Volatile.Read(ref state.Item1._sourceNotificationState), state.Item2))
                return Disposable.Empty;

            if (Interlocked.Read(ref state.Item2.Processed) >= state.Item3)
            {
                // The check is repeated on the apply scheduler because a rebuild or Dispose may
                // happen between the two hops.
                state.Item1._applyScheduler.Schedule((state), static (_, ready) =>
                {
                    if (ready.Item1._disposed || !ReferenceEquals(Volatile.Read(ref ready.Item1._sourceNotificationState), ready.Item2))
                        return Disposable.Empty;

                    Volatile.Write(ref ready.Item2.Ready, true);
                    ready.Item1.ProjectionReady?.Invoke(ready.Item1, EventArgs.Empty);
                    return Disposable.Empty;
                });
                return Disposable.Empty;
            }

            // A one-tick delay keeps the poll from re-running inline on the same pass.
            state.Item1._projectionScheduler.Schedule((state.Item1, state.Item2, state.Item3), TimeSpan.FromTicks(1), static (_, retry) =>
            {
                retry.Item1.ScheduleProjectionReady(retry.Item2, retry.Item3);
                return Disposable.Empty;
            });
            return Disposable.Empty;
        });
    }
    public VirtualizingRowCollection<T, TKey, TRow> Rows => _rows;

    /// <summary>
    /// Reads Ready from the current notification state. After a pipeline rebuild a new state starts
    /// out false until its ready check completes.
    /// </summary>
    public bool IsProjectionReady => !_disposed && Volatile.Read(ref Volatile.Read(ref _sourceNotificationState).Ready);

    /// <summary>
    /// Counts row keys, not leaf nodes. In multi-key mode a row shown under three groups counts
    /// once.
    /// </summary>
    public int LeafCount => Volatile.Read(ref _leafProjectionCount);
    public ISourceCache<T, TKey> SourceCache => _itemsCache;
    public IObservable<IChangeSet<T, TKey>> PrefilteredChanges => _prefilteredChanges;

    public IObservable<BatchTiming> BatchTimings => _batchTimings.AsObservable();

    public double LastBatchDurationMs => Volatile.Read(ref _lastBatchDurationMs);
    public double MaxBatchDurationMs => Volatile.Read(ref _maxBatchDurationMs);

    internal long FullSnapshotPreparationCount => Interlocked.Read(ref _fullSnapshotPreparationCount);
    internal long IncrementalSnapshotPreparationCount => Interlocked.Read(ref _incrementalSnapshotPreparationCount);
    internal long SkippedSnapshotPreparationCount => Interlocked.Read(ref _skippedSnapshotPreparationCount);
    /// <summary>
    /// When set, PrepareSimpleSnapshot skips the incremental path and always synchronises the whole
    /// snapshot.
    /// </summary>
    internal bool ForceFullSnapshotPreparationForTesting { get; set; }

    internal void SetSnapshotPositionForTesting(ProjectionKey<TKey> key, int index)
    {
        _projectionLock.EnterWriteLock();
        try
        {
            _currentSnapshotPositions[key] = index;
        }
        finally
        {
            _projectionLock.ExitWriteLock();
        }
    }
    public event EventHandler<EventArgs>? SelectionChanged;
    public event EventHandler<GroupLevelStateChangedEventArgs>? GroupLevelStateChanged;
    public event EventHandler<EventArgs>? LeafCountChanged;
    public event EventHandler<EventArgs>? ProjectionReady;
    public IReadOnlyList<RowPresentation<T, TKey>> SelectedRows => GetSelectedRows();
    public IReadOnlyCollection<ProjectionKey<TKey>> SelectedKeys => GetSelectedKeysSnapshot();
    /// <summary>
    /// The event is posted to the apply scheduler instead of being raised on the calling thread.
    /// </summary>
    private void NotifySelectionChanged() => _applyScheduler.Schedule(Unit.Default, (_, _) =>
    {
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        return Disposable.Empty;
    });
    public GridSelectionMode SelectionMode
    {
        get => _selectionMode;
        // Changing the mode does not trim an existing selection.
        set => _selectionMode = value;
    }
    /// <summary>
    /// default for a nullable ProjectionKey is null, so the anchor is cleared along with the
    /// selection.
    /// </summary>
    public void ClearSelection() => ApplySelection([], default);

    public void SelectAll()
    {
        if (_selectionMode == GridSelectionMode.None)
            return;

        // Single mode selects the first leaf in index enumeration order. That order comes from the
        // dictionary, not from what is displayed.
        if (_selectionMode == GridSelectionMode.Single)
        {
            ProjectionNode<T, TKey>? firstLeaf = null;
            _projectionLock.EnterReadLock();
            try
            {
                foreach (var projection in _projectionIndex.Values)
                {
                    if (projection.IsGroup)
                        continue;

                    firstLeaf = projection;
                    break;
                }
            }
            finally
            {
                _projectionLock.ExitReadLock();
            }

            if (firstLeaf is not null)
                SelectSingle(firstLeaf.EffectiveKey);
            else
                ClearSelection();
            return;
        }

        // Multiple mode selects every leaf in the index, including leaves hidden under collapsed
        // groups. Group rows are not added.
        HashSet<ProjectionKey<TKey>> selection = [];
        ProjectionKey<TKey>? anchor = null;

        _projectionLock.EnterReadLock();
        try
        {
            foreach (var projection in _projectionIndex.Values)
            {
                if (projection.IsGroup)
                    continue;

                // In multi-key mode several leaves of one row normalise to the same plain row key,
                // so the set holds that row once.
                var key = GetSelectionKey(projection);
                selection.Add(key);
                anchor ??= key;
            }
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }

        ApplySelection(selection, anchor);
    }

    public bool SelectSingle(ProjectionKey<TKey> key)
    {
        if (_selectionMode == GridSelectionMode.None)
            return false;

        // The key is normalised so that a qualified leaf key and a plain row key select the same
        // thing.
        if (!TryNormalizeSelectionKey(key, out var selectionKey))
            return false;

        ApplySelection([selectionKey], selectionKey);
        return true;
    }
    private bool TryGetProjectionNode(TKey key, [NotNullWhen(true)] out ProjectionNode<T, TKey>? projection)
    {
        _projectionLock.EnterReadLock();
        try
        {
            return TryGetProjectionNodeUnsafe(key, out projection);
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }
    public bool TryGetRow(TKey key, [NotNullWhen(true)] out RowPresentation<T, TKey>? row)
    {
        _projectionLock.EnterReadLock();
        try
        {
            if (!TryGetProjectionNodeUnsafe(key, out var projection))
            {
                row = null;
                return false;
            }

            // A new presentation is built from the display columns every call. The published cache
            // is not used.
            row = CreatePresentation(projection);
            return true;
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }
    public bool SelectSingle(TKey key)
    {
        if (_selectionMode == GridSelectionMode.None)
            return false;

        // Only row keys that currently have a leaf can be selected. The selection then stores the
        // plain leaf key, which covers every leaf of the row.
        if (!ContainsRowKey(key))
            return false;

        var declaredKey = ProjectionKey<TKey>.ForLeaf(key);
        ApplySelection([declaredKey], declaredKey);
        return true;
    }

    public bool ToggleSelection(ProjectionKey<TKey> key)
    {
        if (_selectionMode == GridSelectionMode.None)
            return false;

        if (!TryNormalizeSelectionKey(key, out var selectionKey))
            return false;

        // Gets a fresh mutable copy with stale keys already dropped, so changing it doesn't touch
        // _selectedKeys.
        var selection = GetSelectedKeysSnapshot();

        // Add returns false when the key is already present, and then the key is removed. That is
        // the toggle.
        if (!selection.Add(selectionKey))
            selection.Remove(selectionKey);

        // Single mode keeps only the toggled key. For example {A} toggled with B becomes {A, B},
        // which is cut to {B}, while toggling A from {A} leaves an empty set.
        if (_selectionMode == GridSelectionMode.Single && selection.Count > 1)
            selection = [selectionKey];

        ApplySelection(selection, selectionKey);
        return true;
    }
    public bool ToggleSelection(TKey key)
    {
        if (_selectionMode == GridSelectionMode.None)
            return false;

        if (!ContainsRowKey(key))
            return false;

        var declaredKey = ProjectionKey<TKey>.ForLeaf(key);
        // In Single mode a selected row is cleared and any other row replaces the whole selection.
        if (_selectionMode == GridSelectionMode.Single)
        {
            if (GetSelectedKeysSnapshot().Contains(declaredKey))
                ApplySelection([], default);
            else
                ApplySelection([declaredKey], declaredKey);

            return true;
        }

        var selection = GetSelectedKeysSnapshot();
        if (!selection.Add(declaredKey))
            selection.Remove(declaredKey);

        ApplySelection(selection, declaredKey);
        return true;
    }
    /// <summary>
    /// Selects the visible rows between the anchor and the target, both ends included, in display
    /// order. For example, anchor at index 2 and target at 5 selects rows 2 through 5. The anchor
    /// stays put, so repeated shift-clicks pivot around it.
    /// </summary>
    public bool SelectRange(ProjectionKey<TKey> key, bool additive = false)
    {
        if (_selectionMode == GridSelectionMode.None)
            return false;

        if (!TryNormalizeSelectionKey(key, out var selectionKey))
            return false;

        if (_selectionMode == GridSelectionMode.Single)
        {
            ApplySelection([selectionKey], selectionKey);
            return true;
        }

        List<ProjectionKey<TKey>> visibleKeys;
        _projectionLock.EnterReadLock();
        try
        {
            // Rows hidden under collapsed groups are not in the snapshot and can't be part of a
            // range.
            visibleKeys = [.. _currentSnapshot.Select(GetSelectionKey)];
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }

        var index = visibleKeys.FindIndex(candidate => candidate.Equals(selectionKey));
        if (index < 0)
            return false;

        var anchorKey = _selectionAnchor ?? selectionKey;
        var anchorIndex = visibleKeys.FindIndex(candidate => candidate.Equals(anchorKey));
        // An anchor that is no longer visible falls back to the target, so only that one row is
        // selected.
        if (anchorIndex < 0)
            anchorIndex = index;

        // Additive mode merges the range into the existing selection. Otherwise the range replaces
        // it.
        var selection = additive ? GetSelectedKeysSnapshot() : [];
        for (var target = Math.Min(anchorIndex, index); target <= Math.Max(anchorIndex, index); target++)
            selection.Add(visibleKeys[target]);

        ApplySelection(selection, anchorKey);
        return true;
    }
    /// <summary>
    /// Maps a key to the form stored in the selection. A key found in the index goes through
    /// GetSelectionKey. A plain leaf key that isn't indexed itself falls back to the first leaf
    /// recorded for that row key.
    /// </summary>
    private bool TryNormalizeSelectionKey(ProjectionKey<TKey> key, out ProjectionKey<TKey> selectionKey)
    {
        _projectionLock.EnterReadLock();
        try
        {
            if (_projectionIndex.TryGetValue(key, out var projection))
            {
                selectionKey = GetSelectionKey(projection);
                return true;
            }

            if (!key.IsGroup && key.LeafQualifier is null &&
                _leafProjectionsByRowKey.TryGetValue(key.LeafKey, out var leafProjections) &&
                leafProjections.Count > 0)
            {
                selectionKey = GetSelectionKey(leafProjections[0]);
                return true;
            }

            selectionKey = default;
            return false;
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }
    public bool SelectRange(TKey key, bool additive = false)
    {
        if (!TryGetProjectionNode(key, out var projection))
            return false;

        return SelectRange(GetSelectionKey(projection), additive);
    }
    /// <summary>
    /// Group keys stay as they are. A leaf key that yields a row key becomes the plain
    /// ForLeaf(rowKey), so every copy of a row shares one selection entry.
    /// </summary>
    private ProjectionKey<TKey> GetSelectionKey(ProjectionNode<T, TKey> projection)
    {
        if (projection.IsGroup)
            return projection.EffectiveKey;

        var key = projection.EffectiveKey;
        return key.TryGetLeafKey(out var rowKey) 
            ? ProjectionKey<TKey>.ForLeaf(rowKey) 
            : key;
    }
    /// <summary>
    /// Resolves each selected key to a live node and skips keys with no node. A plain row key
    /// contributes only the first leaf's presentation, even when the row has several leaves.
    /// </summary>
    private IReadOnlyList<RowPresentation<T, TKey>> GetSelectedRows()
    {
        _projectionLock.EnterReadLock();
        try
        {
            if (_selectedKeys.Count == 0)
                return [];

            List<RowPresentation<T, TKey>> rows = new(_selectedKeys.Count);
            foreach (var key in _selectedKeys)
            {
                if (key.IsGroup)
                {
                    if (_projectionIndex.TryGetValue(key, out var groupProjection))
                        rows.Add(CreatePresentation(groupProjection));

                    continue;
                }

                if (key.LeafQualifier is not null)
                {
                    if (_projectionIndex.TryGetValue(key, out var leafProjection))
                        rows.Add(CreatePresentation(leafProjection));

                    continue;
                }

                if (_leafProjectionsByRowKey.TryGetValue(key.LeafKey, out var leafProjections) &&
                    leafProjections.Count > 0)
                {
                    rows.Add(CreatePresentation(leafProjections[0]));
                }
            }

            return rows;
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }
    /// <summary>
    /// Returns a new set holding only the keys that still resolve to nodes. Callers mutate it
    /// freely and then pass it back through ApplySelection.
    /// </summary>
    private HashSet<ProjectionKey<TKey>> GetSelectedKeysSnapshot()
    {
        _projectionLock.EnterReadLock();
        try
        {
            if (_selectedKeys.Count == 0)
                return [];

            HashSet<ProjectionKey<TKey>> normalized = [];

            foreach (var key in _selectedKeys)
            {
                if (key.IsGroup)
                {
                    if (_projectionIndex.ContainsKey(key))
                        normalized.Add(key);
                }
                else if (key.LeafQualifier is not null)
                {
                    if (_projectionIndex.ContainsKey(key))
                        normalized.Add(key);
                }
                else if (_leafProjectionsByRowKey.ContainsKey(key.LeafKey))
                {
                    normalized.Add(key);
                }
            }

            return normalized;
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }
    /// <summary>
    /// A plain row key yields every leaf of that row, so selecting a row marks each of its copies.
    /// This is a lazy iterator that reads the indexes, so it must be enumerated while the lock is
    /// held.
    /// </summary>
    private IEnumerable<ProjectionNode<T, TKey>> GetProjectionsForSelectionKey(ProjectionKey<TKey> key)
    {
        if (key.IsGroup)
        {
            if (_projectionIndex.TryGetValue(key, out var group))
                yield return group;
            yield break;
        }

        if (key.LeafQualifier is not null)
        {
            if (_projectionIndex.TryGetValue(key, out var leaf))
                yield return leaf;
            yield break;
        }

        if (!_leafProjectionsByRowKey.TryGetValue(key.LeafKey, out var leaves))
            yield break;

        foreach (var leaf in leaves)
            yield return leaf;
    }
    /// <summary>
    /// Caller must hold the lock. The row-key list is checked first because in multi-key mode the
    /// leaves are indexed under qualified keys, and the plain leaf key is only a fallback.
    /// </summary>
    private bool TryGetProjectionNodeUnsafe(TKey key, [NotNullWhen(true)] out ProjectionNode<T, TKey>? projection)
    {
        if (_leafProjectionsByRowKey.TryGetValue(key, out var leaves) && leaves.Count > 0)
        {
            projection = leaves[0];
            return true;
        }

        var declaredKey = ProjectionKey<TKey>.ForLeaf(key);
        if (_projectionIndex.TryGetValue(declaredKey, out projection) && !projection.IsGroup)
            return true;

        projection = null;
        return false;
    }

    private bool ContainsRowKey(TKey key)
    {
        _projectionLock.EnterReadLock();
        try
        {
            return _leafProjectionsByRowKey.ContainsKey(key) || _projectionIndex.ContainsKey(ProjectionKey<TKey>.ForLeaf(key));
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }
    /// <summary>
    /// Node flags and the key set change under the write lock, and the changed nodes are marked for
    /// an incremental refresh. Flush and the event run after the lock is released. Flush happens
    /// only when some node actually flipped, and the event only when the key set differs.
    /// </summary>
    private void ApplySelection(HashSet<ProjectionKey<TKey>> nextSelection, ProjectionKey<TKey>? requestedAnchor)
    {
        if (_disposed)
            return;

        List<ProjectionNode<T, TKey>> dirtyProjections;
        bool changed = false;

        _projectionLock.EnterWriteLock();
        try
        {
            // Copied before ApplySelectionUnsafe overwrites _selectedKeys, so the added and
            // removed keys can be computed afterwards.
            var previousKeys = new HashSet<ProjectionKey<TKey>>(_selectedKeys);
            dirtyProjections = ApplySelectionUnsafe(nextSelection, requestedAnchor, previousKeys, out var addedKeys, out var removedKeys);
            if (dirtyProjections is { Count: > 0 })
            {
                foreach (var projection in dirtyProjections)
                    MarkSnapshotRefresh(projection);
            }
            changed = addedKeys.Count > 0 || removedKeys.Count > 0;
        }
        finally
        {
            _projectionLock.ExitWriteLock();
        }

        if (dirtyProjections is { Count: > 0 })
            Flush();

        if (changed)
            NotifySelectionChanged();
    }

    /// <summary>
    /// Clears Selected on nodes of keys that leave the selection, then sets it on nodes of keys in
    /// the new selection. Only nodes whose flag flips are returned, which keeps the refresh set
    /// minimal. Finally _selectedKeys is replaced, the anchor recomputed, and the key differences
    /// reported.
    /// </summary>
    private List<ProjectionNode<T, TKey>> ApplySelectionUnsafe(
        HashSet<ProjectionKey<TKey>> nextSelection,
        ProjectionKey<TKey>? requestedAnchor,
        HashSet<ProjectionKey<TKey>> previousKeys,
        out List<ProjectionKey<TKey>> addedKeys,
        out List<ProjectionKey<TKey>> removedKeys)
    {
        List<ProjectionNode<T, TKey>> dirtyProjections = [];

        var previousAnchor = _selectionAnchor;
        foreach (var previousKey in _selectedKeys)
        {
            if (nextSelection.Contains(previousKey))
                continue;

            foreach (var projection in GetProjectionsForSelectionKey(previousKey))
            {
                if (!projection.Selected)
                    continue;

                projection.Selected = false;
                dirtyProjections.Add(projection);
            }
        }

        foreach (var newKey in nextSelection)
        {
            if (_selectedKeys.Contains(newKey))
            {
                foreach (var projection in GetProjectionsForSelectionKey(newKey))
                {
                    if (projection.Selected)
                        continue;

                    projection.Selected = true;
                    dirtyProjections.Add(projection);
                }

                continue;
            }

            foreach (var projection in GetProjectionsForSelectionKey(newKey))
            {
                if (projection.Selected)
                    continue;

                projection.Selected = true;
                dirtyProjections.Add(projection);
            }
        }

        _selectedKeys.Clear();
        foreach (var key in nextSelection)
            _selectedKeys.Add(key);

        _selectionAnchor = ComputeAnchorAfterSelection(requestedAnchor, previousAnchor);
        addedKeys = _selectedKeys.Where(k => !previousKeys.Contains(k)).ToList();
        removedKeys = previousKeys.Where(k => !_selectedKeys.Contains(k)).ToList();
        return dirtyProjections;
    }

    /// <summary>
    /// Keeps the requested anchor if it is selected, otherwise the previous anchor if it is still
    /// selected, otherwise the first key the hash set enumerates. An empty selection gives null.
    /// </summary>
    private ProjectionKey<TKey>? ComputeAnchorAfterSelection(
        ProjectionKey<TKey>? requestedAnchor,
        ProjectionKey<TKey>? previousAnchor)
    {
        if (requestedAnchor is not null && _selectedKeys.Contains(requestedAnchor.Value))
            return requestedAnchor.Value;

        if (previousAnchor is not null && _selectedKeys.Contains(previousAnchor.Value))
            return previousAnchor.Value;

        foreach (var key in _selectedKeys)
            return key;

        return null;
    }
    /// <summary>
    /// Drops selected keys that no longer resolve. Valid keys are every index key plus a plain leaf
    /// key for each row that has leaves. Node flags are left alone because stale keys no longer
    /// have nodes. Returns true only if something was removed, so the caller knows to raise
    /// SelectionChanged.
    /// </summary>
    private bool CleanupSelectionUnsafe()
    {
        if (_selectedKeys.Count == 0)
            return false;

        HashSet<ProjectionKey<TKey>> validKeys = [];
        if (_projectionIndex is { Count: > 0 })
            validKeys.UnionWith(_projectionIndex.Keys);
        if (_leafProjectionsByRowKey is { Count: > 0 })
            foreach (var rowKey in _leafProjectionsByRowKey.Keys)
                validKeys.Add(ProjectionKey<TKey>.ForLeaf(rowKey));

        List<ProjectionKey<TKey>>? staleKeys = null;
        foreach (var selectedKey in _selectedKeys)
        {
            if (validKeys.Contains(selectedKey))
                continue;

            staleKeys ??= [];
            staleKeys.Add(selectedKey);
        }

        if (staleKeys is null || staleKeys.Count == 0)
            return false;

        foreach (var staleKey in staleKeys)
        {
            _selectedKeys.Remove(staleKey);
        }

        _selectionAnchor = ComputeAnchorAfterSelection(null, _selectionAnchor);

        return true;
    }
    /// <summary>
    /// Brings a new or updated node's flag in line with the key set. Without this, a recreated
    /// group whose path key is still selected would show as unselected.
    /// </summary>
    private void SyncProjectionSelection(ProjectionNode<T, TKey> projection)
    {
        var shouldBeSelected = _selectedKeys.Contains(GetSelectionKey(projection));
        if (projection.Selected != shouldBeSelected)
            projection.Selected = shouldBeSelected;
    }
    /// <summary>
    /// Returns false without touching nodes when the key was not selected. Otherwise the key's
    /// nodes are unmarked and the anchor is recomputed in case it pointed at the removed key.
    /// </summary>
    private bool RemoveSelectionForKey(ProjectionKey<TKey> key)
    {
        if (!_selectedKeys.Remove(key))
            return false;

        foreach (var projection in GetProjectionsForSelectionKey(key))
        {
            if (projection.Selected)
                projection.Selected = false;
        }

        _selectionAnchor = ComputeAnchorAfterSelection(null, _selectionAnchor);
        return true;
    }

    /// <summary>
    /// When every queued notification has been processed, the flush request is emitted at once.
    /// Otherwise a barrier waits for the queued count read here. For example, with Queued 10 and
    /// Processed 7 the flush fires once Processed reaches 10, so it covers the changes already in
    /// flight.
    /// </summary>
    public void Flush()
    {
        if (_disposed)
            return;

        var notificationState = Volatile.Read(ref _sourceNotificationState);
        var queued = Interlocked.Read(ref notificationState.Queued);
        if (Interlocked.Read(ref notificationState.Processed) >= queued)
        {
            _flushRequests.OnNext(Unit.Default);
            return;
        }

        ScheduleFlushBarrier(notificationState, queued);
    }

    /// <summary>
    /// Same polling pattern as ScheduleProjectionReady, but it ends by pushing a flush request on
    /// the projection scheduler. A rebuilt pipeline or Dispose makes it stop silently.
    /// </summary>
    private void ScheduleFlushBarrier(SourceNotificationState notificationState, long targetNotification)
    {
        _projectionScheduler.Schedule((this, notificationState, targetNotification), static (_, state) =>
        {
            if (state.Item1._disposed)
                return Disposable.Empty;
            if (!ReferenceEquals(Volatile.Read(ref state.Item1._sourceNotificationState), state.Item2))
                return Disposable.Empty;

            if (Interlocked.Read(ref state.Item2.Processed) >= state.Item3)
            {
                state.Item1._flushRequests.OnNext(Unit.Default);
                return Disposable.Empty;
            }

            state.Item1._projectionScheduler.Schedule((state.Item1, state.Item2, state.Item3), TimeSpan.FromTicks(1), static (_, retry) =>
            {
                retry.Item1.ScheduleFlushBarrier(retry.Item2, retry.Item3);
                return Disposable.Empty;
            });
            return Disposable.Empty;
        });
    }

    /// <summary>
    /// A null predicate clears every filter. A non-null one is appended to the current definitions
    /// through AddFilters and does not replace them.
    /// </summary>
    public void SetFilter(Func<T, bool>? predicate, IObservable<Unit>? reapplySignals = null)
    {
        if (_disposed)
            return;

        if (predicate is null)
        {
            AddFilters();
            return;
        }

        AddFilters(new FilterDefinition(predicate, reapplySignals));
    }

    public readonly record struct FilterDefinition(
        Func<T, bool> Predicate,
        IObservable<Unit>? ReapplySignals = null);

    /// <summary>
    /// Null predicates are dropped first. If nothing is left, including a call with no arguments,
    /// all filters are cleared. Otherwise the new definitions are appended to the current list and
    /// the whole list is applied again.
    /// </summary>
    public void AddFilters(params FilterDefinition[] filters)
    {
        if (_disposed)
            return;

        var normalized = filters is { Length: > 0 }
            ? [.. filters.Where(f => f.Predicate is not null)]
            : new List<FilterDefinition>();

        if (normalized.Count == 0)
        {
            ApplyFilterDefinitions([]);
            return;
        }

        var current = new List<FilterDefinition>(_filterDefinitionsSubject.Value);
        current.AddRange(normalized);
        ApplyFilterDefinitions(current);
    }

    public void ClearFilters()
    {
        AddFilters();
    }

    /// <summary>
    /// Publishes the list, pushes one combined predicate, and replaces the reapply subscription.
    /// The combined predicate closes over the given list, so later changes to the list are not
    /// seen.
    /// </summary>
    private void ApplyFilterDefinitions(IReadOnlyList<FilterDefinition> definitions)
    {
        _filterDefinitionsSubject.OnNext(definitions);

        // No definitions means the shared accept-all predicate. Otherwise a row must pass every
        // predicate, and the check stops at the first false.
        Func<T, bool> combined = definitions.Count == 0
            ? AcceptAllFilter
            : row =>
            {
                foreach (var f in definitions)
                {
                    if (!f.Predicate(row))
                        return false;
                }
                return true;
            };

        _filterSubject.OnNext(combined);
        // Filter changes can hide or reveal rows without per-key bookkeeping, so the leaf count is
        // recounted at the next snapshot preparation.
        Volatile.Write(ref _leafCountNeedsRecalc, 1);

        if (definitions.Count > 0)
        {
            // Any definition's signal triggers a re-evaluation. A definition without signals
            // contributes an empty stream, which never fires.
            var reapplySignals = Observable.Merge(
                definitions.Select(f => f.ReapplySignals ?? Observable.Empty<Unit>()));
            _filterReapplySubscription.Disposable = reapplySignals
                .Subscribe(_ => RequestFilterReevaluation());
        }
        else
        {
            _filterReapplySubscription.Disposable = Disposable.Empty;
        }
    }

    /// <summary>
    /// Replaces the prefilter list, null entries excluded, and pushes it. An empty or null argument
    /// clears every prefilter.
    /// </summary>
    public void SetPrefilters(params Func<T, bool>[]? prefilters)
    {
        if (_disposed)
            return;

        var normalizedPrefilters = prefilters is { Length: > 0 }
            ? [.. prefilters.Where(p => p is not null)]
            : new List<Func<T, bool>>();

        _prefiltersSubject.OnNext(normalizedPrefilters);
        Volatile.Write(ref _leafCountNeedsRecalc, 1);
    }

    public void ClearPrefilters()
    {
        SetPrefilters();
    }

    /// <summary>
    /// Posts onto the projection scheduler so the reapply request is emitted off the calling
    /// thread.
    /// </summary>
    public void RequestFilterReevaluation()
    {
        if (_disposed)
            return;

        _projectionScheduler.Schedule(this, static (_, grid) =>
        {
            grid._filterReapplyRequests.OnNext(Unit.Default);
            return Disposable.Empty;
        });
    }
    /// <summary>
    /// The first call marks the grid connected and builds the pipeline. Later calls only rebuild
    /// when a rebuild was deferred earlier.
    /// </summary>
    public void Connect()
    {
        if (_disposed)
            return;

        if (_isConnected)
        {
            if (_pendingPipelineRebuild)
            {
                _pendingPipelineRebuild = false;
                ResetAndRebuildPipeline();
            }
            return;
        }

        _isConnected = true;
        _pendingPipelineRebuild = false;
        ResetAndRebuildPipeline();
    }

    /// <summary>
    /// While disconnected the rebuild is only recorded, and Connect performs it. Once connected it
    /// happens immediately.
    /// </summary>
    private void RequestPipelineRebuild()
    {
        if (_disposed)
            return;

        if (!_isConnected)
        {
            _pendingPipelineRebuild = true;
            return;
        }

        _pendingPipelineRebuild = false;
        ResetAndRebuildPipeline();
    }

    /// <summary>
    /// Resets the tree and builds a new pipeline. The new notification state is published first so
    /// callbacks polling the old one stop. Old subscriptions are disposed before the indexes are
    /// cleared. When a pipeline already existed, the next snapshot is flagged as a full reset.
    /// Path-level collapsed states and the selection survive.
    /// </summary>
    private void ResetAndRebuildPipeline()
    {
        if (_disposed)
            return;

        _pendingPipelineRebuild = false;
        var wasInitialized = _pipelineInitialized;
        SourceNotificationState notificationState = new();
        Volatile.Write(ref _sourceNotificationState, notificationState);

        _pipelineSubscriptions.Dispose();
        _pipelineSubscriptions = [];

        // The very first build needs no reset because nothing has been published yet.
        _pendingRowCollectionReset = wasInitialized;

        _projectionLock.EnterWriteLock();
        try
        {
            _projectionIndex.Clear();
            ResetLeafProjectionCount();
            _groupsByDepth.Clear();
            _syntheticRoot = null;
            _groupSortComparer = null;
            _leafSortComparer = null;
        }
        finally
        {
            _projectionLock.ExitWriteLock();
        }

        SetupPipeline(notificationState);

        _pipelineInitialized = true;
    }

    internal List<ProjectionNode<T, TKey>> CreateSnapshotForTesting()
    {
        _projectionLock.EnterReadLock();
        try
        {
            return [.. _currentSnapshot];
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }

    internal TResult ReadProjectionSnapshotForTesting<TResult>(Func<IReadOnlyList<ProjectionNode<T, TKey>>, TResult> func)
    {
        ArgumentNullException.ThrowIfNull(func);

        _projectionLock.EnterReadLock();
        try
        {
            return func(_currentSnapshot.AsReadOnly());
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }

    /// <summary>
    /// The callback runs under the read lock against presentations built or reused for the current
    /// snapshot. It must not call members that take the write lock, because ReaderWriterLockSlim
    /// will not move from read to write mode.
    /// </summary>
    public TResult ReadRows<TResult>(Func<IReadOnlyList<RowPresentation<T, TKey>>, TResult> func)
    {
        ArgumentNullException.ThrowIfNull(func);

        _projectionLock.EnterReadLock();
        try
        {
            return func(CreatePublishedSnapshot());
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }

    public IReadOnlyList<T> GetDescendantRows(ProjectionKey<TKey> key)
    {
        _projectionLock.EnterReadLock();
        try
        {
            if (!_projectionIndex.TryGetValue(key, out var projection))
                return [];

            // A leaf returns its own row only when it is a data row. Otherwise the result is
            // empty.
            if (!projection.IsGroup)
                return projection.IsDataRow ? [projection.Row!] : [];

            // A group returns the rows flattened from its subtree.
            return projection.FlattenChildren().ToArray();
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }

    internal int GetDirectChildCount(ProjectionKey<TKey> key)
    {
        _projectionLock.EnterReadLock();
        try
        {
            // Unknown keys report zero children.
            return _projectionIndex.TryGetValue(key, out var projection) ? projection.Children.Count : 0;
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }

    internal IReadOnlyList<RowPresentation<T, TKey>> GetDirectChildren(ProjectionKey<TKey> key)
    {
        _projectionLock.EnterReadLock();
        try
        {
            if (!_projectionIndex.TryGetValue(key, out var parent) || !parent.IsGroup)
                return [];

            // Children come back in the parent's sort order, each wrapped in a new presentation.
            var sortedChildren = parent.GetSortedChildren();
            var children = new RowPresentation<T, TKey>[sortedChildren.Count];
            for (var i = 0; i < sortedChildren.Count; i++)
                children[i] = CreatePresentation(sortedChildren[i]);

            return children;
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }

    /// <summary>
    /// The display columns are copied under the lock, then the full export overload runs with group
    /// rows and without placeholders.
    /// </summary>
    public Task ExportAsync(IVirtualGridExportWriter<T, TKey> writer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(writer);

        _projectionLock.EnterReadLock();
        IReadOnlyList<DisplayColumn<T, TKey>> columns;
        try
        {
            columns = [.. _displayColumns];
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }

        return ExportAsync(
            writer,
            columns,
            includeGroupRows: true,
            includePlaceholderRows: false,
            ignoreGroupingAndSorting: false,
            cancellationToken);
    }

    public IReadOnlyList<DisplayColumn<T, TKey>> GetExportColumns()
    {
        _projectionLock.EnterReadLock();
        try
        {
            // The explicit export columns if any were set, otherwise the display columns. Either
            // way a copy is returned.
            return [.. _exportColumns ?? _displayColumns];
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }
    }

    public Task ExportAsync(
        IVirtualGridExportWriter<T, TKey> writer,
        IReadOnlyList<DisplayColumn<T, TKey>> columns,
        CancellationToken cancellationToken = default)
        => ExportAsync(writer, columns, includeGroupRows: true, includePlaceholderRows: false, ignoreGroupingAndSorting: false, cancellationToken);

    /// <summary>
    /// Ignoring grouping and sorting also drops group rows, because the flat source order has none.
    /// </summary>
    public Task ExportAsync(
        IVirtualGridExportWriter<T, TKey> writer,
        IReadOnlyList<DisplayColumn<T, TKey>> columns,
        bool ignoreGroupingAndSorting,
        CancellationToken cancellationToken = default)
        => ExportAsync(
            writer,
            columns,
            includeGroupRows: !ignoreGroupingAndSorting,
            includePlaceholderRows: false,
            ignoreGroupingAndSorting: ignoreGroupingAndSorting,
            cancellationToken);

    /// <summary>
    /// The caller configures a new builder, which is then handed to the two-argument export
    /// overload as the writer.
    /// </summary>
    public Task ExportAsync(Action<ExportWriterBuilder<T, TKey>> configureWriter, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configureWriter);
        var builder = new ExportWriterBuilder<T, TKey>();
        configureWriter(builder);
        return ExportAsync(builder, cancellationToken);
    }

    /// <summary>
    /// Rows are collected under the read lock, then the header and rows are written after the lock
    /// is released. An awaiting writer therefore never holds the lock. Each row gets one value per
    /// export column through GetProjectedValueObject. Cancellation is checked before every row.
    /// </summary>
    public async Task ExportAsync(
        IVirtualGridExportWriter<T, TKey> writer,
        IReadOnlyList<DisplayColumn<T, TKey>> columns,
        bool includeGroupRows,
        bool includePlaceholderRows,
        bool ignoreGroupingAndSorting,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(columns);

        var exportColumns = columns.ToList();
        IReadOnlyList<RowPresentation<T, TKey>> rows;

        _projectionLock.EnterReadLock();
        try
        {
            // Walks the source cache in its own order and applies the current filters. Only rows
            // that already have a projection are exported, and in multi-key mode only the first
            // leaf per row, so each row appears once.
            if (ignoreGroupingAndSorting)
            {
                var discoveredRows = new List<RowPresentation<T, TKey>>();
                foreach (var item in _itemsCache.Items)
                {
                    if (!PassesFilters(item))
                        continue;

                    var key = _keySelector(item);
                    if (_multiKeyGroupingEnabled)
                    {
                        if (_leafProjectionsByRowKey.TryGetValue(key, out var leaves) && leaves.Count > 0)
                            discoveredRows.Add(CreatePresentation(leaves[0], exportColumns));
                    }
                    else
                    {
                        var projectionKey = ProjectionKey<TKey>.ForLeaf(key);
                        if (_projectionIndex.TryGetValue(projectionKey, out var projection))
                            discoveredRows.Add(CreatePresentation(projection, exportColumns));
                    }
                }

                rows = discoveredRows;
            }
            else
            {
                // Otherwise the visible snapshot is exported in display order, group rows
                // included. Rows under collapsed groups are not in it.
                var snapshot = new List<RowPresentation<T, TKey>>(_currentSnapshot.Count);
                foreach (var projection in _currentSnapshot)
                    snapshot.Add(CreatePresentation(projection, exportColumns));

                rows = snapshot;
            }
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }

        // Group rows can't be emitted while grouping is ignored, whatever includeGroupRows says.
        var effectiveIncludeGroupRows = includeGroupRows && !ignoreGroupingAndSorting;
        await writer.WriteHeaderAsync(exportColumns, cancellationToken).ConfigureAwait(false);

        foreach (var row in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if ((!includePlaceholderRows && row.IsPlaceholder) || (!effectiveIncludeGroupRows && row.IsGroup))
                continue;

            var projectedValues = new object?[exportColumns.Count];
            for (var i = 0; i < exportColumns.Count; i++)
                projectedValues[i] = row.GetProjectedValueObject(exportColumns[i]);

            await writer.WriteRowAsync(row, exportColumns, projectedValues, cancellationToken).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Replaces the display columns. States are kept for columns that stay, new columns get
    /// defaults, and explicit grouping is cut to columns still displayed. When connected, the tree
    /// is rebuilt under the same write lock, and the pipeline is rebuilt after the lock is
    /// released.
    /// </summary>
    public void SetDisplayColumns(IEnumerable<DisplayColumn<T, TKey>> columns)
    {
        _projectionLock.EnterWriteLock();
        try
        {
            _displayColumns.Clear();
            _displayColumns.AddRange(columns);
            Dictionary<DisplayColumn<T, TKey>, ColumnState> newStates = new(_displayColumns.Count);
            foreach (var column in _displayColumns)
            {
                if (_columnStates.TryGetValue(column, out var state))
                    newStates[column] = state;
                else
                    newStates[column] = ColumnState.CreateDefault();
            }
            _columnStates = newStates;

            if (_explicitGroupColumns is not null)
            {
                _explicitGroupColumns = _explicitGroupColumns
                    .Where(_displayColumns.Contains)
                    .ToList();

                // If no explicit grouping column survives, grouping falls back to the per-column
                // GroupByIndex state.
                if (_explicitGroupColumns.Count == 0)
                    _explicitGroupColumns = null;
            }

            RefreshDescriptors();
            if (_isConnected)
                RebuildProjectionsFromScratchCore();
        }
        finally
        {
            _projectionLock.ExitWriteLock();
        }
        RequestPipelineRebuild();
    }

    /// <summary>
    /// Stores export columns in first-seen order, skipping nulls and duplicates. An empty result
    /// sets the field to null, so GetExportColumns falls back to the display columns.
    /// </summary>
    public void SetExportColumns(IEnumerable<DisplayColumn<T, TKey>> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);

        _projectionLock.EnterWriteLock();
        try
        {
            var list = new List<DisplayColumn<T, TKey>>();
            var seen = new HashSet<DisplayColumn<T, TKey>>();
            foreach (var column in columns)
            {
                if (column is null)
                    continue;

                if (seen.Add(column))
                    list.Add(column);
            }

            _exportColumns = list.Count > 0 ? list : null;
        }
        finally
        {
            _projectionLock.ExitWriteLock();
        }
    }
    public void SetGrouping(IReadOnlyList<DisplayColumn<T, TKey>>? columns)
    {
        _projectionLock.EnterWriteLock();
        try
        {
            // Clearing grouping also resets every display column's GroupByIndex, so the
            // state-based fallback produces no grouping either.
            if (columns is null || columns.Count == 0)
            {
                _explicitGroupColumns = null;
                foreach (var column in _displayColumns)
                    GetState(column).GroupByIndex = -1;
            }
            else
            {
                _explicitGroupColumns = new(columns.Count);
                foreach (var column in columns)
                {
                    // Columns that aren't currently displayed are ignored.
                    if (column is not null && _displayColumns.Contains(column))
                        _explicitGroupColumns.Add(column);
                }

                if (_explicitGroupColumns.Count == 0)
                    _explicitGroupColumns = null;
            }

            RefreshDescriptors();
            if (_isConnected)
                RebuildProjectionsFromScratchCore();
        }
        finally
        {
            _projectionLock.ExitWriteLock();
        }
        RequestPipelineRebuild();
    }
    /// <summary>
    /// Columns are matched to descriptors by reference, and the first matching descriptor wins. A
    /// descriptor's position is its priority. For example, [(B, Descending), (A, Ascending)] gives
    /// B index 0 and A index 1, while every other display column gets -1 and Ascending. Only the
    /// pipeline is rebuilt, not the tree.
    /// </summary>
    public void SetSortDescriptors(IReadOnlyList<(DisplayColumn<T, TKey> Member, ListSortDirection Direction)> descriptors)
    {
        ArgumentNullException.ThrowIfNull(descriptors);

        _projectionLock.EnterWriteLock();
        try
        {
            for (var i = 0; i < _displayColumns.Count; i++)
            {
                var column = _displayColumns[i];
                var sortIndex = -1;
                var direction = ListSortDirection.Ascending;
                for (var j = 0; j < descriptors.Count; j++)
                {
                    var (mappedColumn, mappedDirection) = descriptors[j];
                    if (ReferenceEquals(mappedColumn, column))
                    {
                        sortIndex = j;
                        direction = mappedDirection;
                        break;
                    }
                }
                var state = GetState(column);
                state.SortByIndex = sortIndex;
                state.SortDirection = direction;
            }

            RefreshDescriptors();
        }
        finally
        {
            _projectionLock.ExitWriteLock();
        }
        RequestPipelineRebuild();
    }
    /// <summary>
    /// Only checks that the group exists. The toggle itself runs later on the projection scheduler,
    /// so true means scheduled, not yet applied.
    /// </summary>
    public bool ToggleGroup(GroupPathKey groupKey)
    {
        if (groupKey is null || groupKey.IsEmpty)
            return false;

        var lookupKey = ProjectionKey<TKey>.ForGroup(groupKey);

        _projectionLock.EnterReadLock();
        bool groupExists;
        try
        {
            groupExists = _projectionIndex.TryGetValue(lookupKey, out var node) && node.IsGroup;
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }

        if (!groupExists)
            return false;

        _projectionScheduler.Schedule((this, lookupKey), static (_, state) =>
        {
            state.Item1.ToggleGroupCore(state.Item2);
            return Disposable.Empty;
        });

        return true;
    }

    /// <summary>
    /// Negative levels are ignored. The change runs on the projection scheduler.
    /// </summary>
    public void SetGroupLevelState(int level, bool isExpanded)
    {
        if (_disposed || level < 0)
            return;

        _projectionScheduler.Schedule((this, level, isExpanded), static (_, state) =>
        {
            state.Item1.ApplyGroupLevelStateCore(state.Item2, state.Item3);
            return Disposable.Empty;
        });
    }

    /// <summary>
    /// Issues a command whose Expand equals the group's current collapsed flag, which inverts it.
    /// When the group's level has an authoritative default that the group currently matches, that
    /// default is disabled first, or PrepareSimpleSnapshot would force the group back to it. For
    /// example, at level 1 with default collapsed and the group collapsed, the default is dropped,
    /// an expanded-level event is raised, and then Expand=true is sent.
    /// </summary>
    private void ToggleGroupCore(ProjectionKey<TKey> lookupKey)
    {
        bool? expected;
        int? depth;

        expected = null;
        depth = null;
        var disableDefault = false;
        var previousDefault = false;

        _projectionLock.EnterReadLock();
        try
        {
            if (_projectionIndex.TryGetValue(lookupKey, out var node) && node.IsGroup)
            {
                expected = node.GroupIsCollapsed;
                depth = node.GroupDepth;
                if (node.GroupDepth >= 0 &&
                    _groupLevelDefaultsAuthoritative.Contains(node.GroupDepth) &&
                    _groupLevelCollapsedDefaults.TryGetValue(node.GroupDepth, out previousDefault) &&
                    node.GroupIsCollapsed == previousDefault)
                {
                    disableDefault = true;
                }
            }
        }
        finally
        {
            _projectionLock.ExitReadLock();
        }

        if (disableDefault && depth.HasValue)
        {
            DisableGroupLevelDefault(depth.Value);
            // A collapsed default that gets disabled is reported as the level no longer being
            // collapsed, without propagating to other levels.
            if (previousDefault)
                RaiseGroupLevelStateChanged(depth.Value, isExpanded: true, propagateToOtherLevels: false);
        }

        if (expected is not null)
        {
            _toggleCommands.OnNext([new ToggleGroupCommand { GroupKey = lookupKey, Expand = expected.Value }]);
            // Flush makes the queued toggle reach snapshot preparation.
            Flush();
        }
    }

    /// <summary>
    /// Makes the requested state the level's authoritative default, so groups created later at this
    /// level follow it. Commands are built only for existing groups that differ from it. The level
    /// event is raised only when the stored default changes, and a level without a stored entry
    /// counts as expanded.
    /// </summary>
    private void ApplyGroupLevelStateCore(int level, bool isExpanded)
    {
        List<ToggleGroupCommand>? commands = null;
        var shouldBeCollapsed = !isExpanded;
        var defaultChanged = false;

        _projectionLock.EnterWriteLock();
        try
        {
            var previousCollapsed = _groupLevelCollapsedDefaults.TryGetValue(level, out var current)
                && current;
            _groupLevelCollapsedDefaults[level] = shouldBeCollapsed;
            _groupLevelDefaultsAuthoritative.Add(level);
            defaultChanged = previousCollapsed != shouldBeCollapsed;

            if (_groupsByDepth.TryGetValue(level, out var groups) && groups.Count > 0)
            {
                commands = new(groups.Count);
                foreach (var group in groups)
                {
                    if (group.GroupIsCollapsed != shouldBeCollapsed)
                    {
                        commands.Add(new ToggleGroupCommand {
                            GroupKey = group.EffectiveKey,
                            Expand = !shouldBeCollapsed
                        });
                    }
                }
            }
        }
        finally
        {
            _projectionLock.ExitWriteLock();
        }

        if (commands is { Count: > 0 })
        {
            _toggleCommands.OnNext(commands);
            Flush();
        }

        if (defaultChanged)
            RaiseGroupLevelStateChanged(level, isExpanded);
    }
    private readonly struct VisibilityChange
    {
        public VisibilityChangeType Type { get; init; }
        public ProjectionNode<T, TKey> Projection { get; init; }
        public int EstimatedOldIndex { get; init; }
    }
    /// <summary>
    /// Builds the next viewport update under the write lock. Steps: apply toggle commands, recount
    /// leaves if filters changed, then choose a path. Nothing invalidated and no reset returns
    /// null. Refresh-only changes try the incremental path. Anything else synchronises the whole
    /// snapshot with the tree and publishes either a reset or a change set mapped from the captured
    /// list changes.
    /// </summary>
    private PreparedViewportUpdate<T, TKey>? PrepareSimpleSnapshot(IList<ToggleGroupCommand>? toggleCommands = null)
    {
        _projectionLock.EnterWriteLock();
        try
        {
            if (toggleCommands is { Count: > 0 })
            {
                var authoritativeLevelsChanged = new HashSet<int>();
                foreach (var command in toggleCommands)
                {
                    if (!_projectionIndex.TryGetValue(command.GroupKey, out var groupProjection) || !groupProjection.IsGroup)
                        continue;

                    var expectedExpandState = command.Expand;
                    // An authoritative level default overrides the command. For example, with
                    // level 0 defaulting to collapsed, a command with Expand=true still ends
                    // collapsed, which is why ToggleGroupCore disables the default first.
                    if (_groupLevelDefaultsAuthoritative.Contains(groupProjection.GroupDepth) &&
                        _groupLevelCollapsedDefaults.TryGetValue(groupProjection.GroupDepth, out var expectedDefault))
                    {
                        expectedExpandState = !expectedDefault;
                    }

                    var shouldBeCollapsed = !expectedExpandState;
                    if (groupProjection.GroupIsCollapsed == shouldBeCollapsed)
                        continue;

                    groupProjection.GroupIsCollapsed = shouldBeCollapsed;
                    // The new state is remembered by path so a recreated group keeps it.
                    if (!groupProjection.GroupPathKey.IsEmpty)
                        _groupCollapsedStateCache[groupProjection.GroupPathKey] = groupProjection.GroupIsCollapsed;
                    authoritativeLevelsChanged.Add(groupProjection.GroupDepth);
                    MarkSnapshotStructuralChange();
                }

                // If a toggle leaves every group at a level in the same state, that state becomes
                // the level's authoritative default.
                foreach (var level in authoritativeLevelsChanged)
                    MaybeSynchronizeLevelDefault(level);
            }

            if (Interlocked.Exchange(ref _leafCountNeedsRecalc, 0) == 1)
                RecalculateLeafProjectionCountUnsafe();

            TryNotifyLeafCountChanged();

            // On reset, previous versions start empty and the snapshot is rebuilt from nothing.
            var previousVersions = _pendingRowCollectionReset ? new() : _currentSnapshotVersions;
            var resetNeeded = _pendingRowCollectionReset;

            if (!resetNeeded)
            {
                if (_snapshotInvalidation == SnapshotInvalidationKind.None)
                {
                    Interlocked.Increment(ref _skippedSnapshotPreparationCount);
                    return null;
                }

                if (!ForceFullSnapshotPreparationForTesting &&
                    _snapshotInvalidation == SnapshotInvalidationKind.Refresh &&
                    TryPrepareIncrementalSnapshot(out var incrementalUpdate))
                {
                    Interlocked.Increment(ref _incrementalSnapshotPreparationCount);
                    return incrementalUpdate;
                }

                // When the incremental path fails or isn't applicable, the change is escalated so
                // the full synchronisation below runs.
                MarkSnapshotStructuralChange();
            }

            if (resetNeeded)
            {
                _currentSnapshot = new(-1);
                _currentSnapshotVersions = [];
                _currentSnapshotPositions = [];
                _publishedRowsByKey = [];
                _viewportPreparationVersion = 0;
            }

            SynchronizeSnapshotWithTree(previousVersions);
            var currentVersions = new Dictionary<ProjectionKey<TKey>, long>(_currentSnapshot.Count);
            foreach (var row in _currentSnapshot)
                currentVersions[row.EffectiveKey] = row.MutationVersion;

            List<Change<ProjectionNode<T, TKey>>>? projectionChanges = null;
            if (!resetNeeded)
            {
                // Captured changes are mapped to presentations. On reset they are captured only to
                // empty the change buffer and are then discarded, because a full snapshot is
                // published instead.
                projectionChanges = [.. _currentSnapshot.CaptureChanges()];
            }
            else
            {
                _currentSnapshot.CaptureChanges();
            }

            _pendingRowCollectionReset = false;
            _currentSnapshotVersions = currentVersions;

            List<RowPresentation<T, TKey>>? publishedSnapshot = null;
            List<Change<RowPresentation<T, TKey>>>? presentationChanges = null;
            if (resetNeeded)
            {
                // A reset builds a fresh presentation for every visible node and repopulates the
                // published cache from scratch.
                List<RowPresentation<T, TKey>> resetSnapshot = new(_currentSnapshot.Count);
                foreach (var row in _currentSnapshot)
                {
                    var presentation = CreatePresentation(row);
                    _publishedRowsByKey[presentation.EffectiveKey] = presentation;
                    resetSnapshot.Add(presentation);
                }

                publishedSnapshot = resetSnapshot;
            }
            else if (projectionChanges is not null)
            {
                presentationChanges = MapProjectionChangesToPresentations(projectionChanges);
                publishedSnapshot = CreatePublishedSnapshot();
            }

            ClearSnapshotInvalidation();
            Interlocked.Increment(ref _fullSnapshotPreparationCount);

            var preparedChangeSet = presentationChanges is { Count: > 0 }
                ? new ChangeSet<RowPresentation<T, TKey>>(presentationChanges)
                : null;

            // An incremental update is returned even with an empty change set, together with the
            // item count and the full published list.
            return resetNeeded
                ? PreparedViewportUpdate<T, TKey>.Reset(publishedSnapshot)
                : PreparedViewportUpdate<T, TKey>.Incremental(
                    preparedChangeSet ?? new ChangeSet<RowPresentation<T, TKey>>(),
                    _currentSnapshot.Count,
                    publishedSnapshot);
        }
        finally
        {
            _projectionLock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Builds Replace or Refresh changes for refreshed nodes without re-walking the tree. Every
    /// recorded position is checked first, and any stale index returns false so the caller falls
    /// back to a full synchronisation. Nodes without a position (not visible) and nodes whose
    /// version is unchanged are skipped. For example, a node at index 4 with version 7 against a
    /// stored 6 yields a Replace at 4 and stores 7. It returns true with a null update when nothing
    /// changed.
    /// </summary>
    private bool TryPrepareIncrementalSnapshot(out PreparedViewportUpdate<T, TKey>? update)
    {
        update = null;

        foreach (var projection in _pendingSnapshotRefreshes)
        {
            var key = projection.EffectiveKey;
            if (_currentSnapshotPositions.TryGetValue(key, out var index) &&
                (index < 0 || index >= _currentSnapshot.Count || !_currentSnapshot[index].EffectiveKey.Equals(key)))
            {
                return false;
            }
        }

        List<Change<RowPresentation<T, TKey>>> changes = new(_pendingSnapshotRefreshes.Count);
        foreach (var projection in _pendingSnapshotRefreshes)
        {
            var key = projection.EffectiveKey;
            if (!_currentSnapshotPositions.TryGetValue(key, out var index))
                continue;

            var version = projection.MutationVersion;
            if (_currentSnapshotVersions.GetValueOrDefault(key) == version)
                continue;

            _currentSnapshot[index] = projection;
            _currentSnapshot.RefreshAt(index);
            _publishedRowsByKey.TryGetValue(key, out var previousPresentation);
            var currentPresentation = CreatePresentation(projection);
            _publishedRowsByKey[key] = currentPresentation;

            // Without a previously published presentation there is nothing to replace, so a
            // Refresh is reported instead.
            var previous = previousPresentation is null
                ? Optional.None<RowPresentation<T, TKey>>()
                : previousPresentation;
            var change = previous.HasValue
                ? new Change<RowPresentation<T, TKey>>(
                    ListChangeReason.Replace,
                    currentPresentation,
                    ref previous,
                    index,
                    index)
                : new Change<RowPresentation<T, TKey>>(
                    ListChangeReason.Refresh,
                    currentPresentation,
                    index);

            changes.Add(change);
            _currentSnapshotVersions[key] = version;
        }

        // The list's own notifications from RefreshAt are discarded because the presentation
        // changes were built directly above.
        _currentSnapshot.CaptureChanges();
        ClearSnapshotInvalidation();

        if (changes.Count == 0)
            return true;

        var changeSet = new ChangeSet<RowPresentation<T, TKey>>(changes);
        update = PreparedViewportUpdate<T, TKey>.Incremental(changeSet, _currentSnapshot.Count);
        return true;
    }

    private RowPresentation<T, TKey> CreatePresentation(ProjectionNode<T, TKey> projection)
        => CreatePresentation(projection, _displayColumns);

    /// <summary>
    /// The node's MutationVersion becomes the presentation's Generation, which later decides
    /// whether a cached presentation can be reused.
    /// </summary>
    private static RowPresentation<T, TKey> CreatePresentation(
        ProjectionNode<T, TKey> projection,
        IReadOnlyList<DisplayColumn<T, TKey>> columns)
    {
        return new RowPresentation<T, TKey>(projection, columns, projection.MutationVersion);
    }

    /// <summary>
    /// Turns captured snapshot changes into presentation changes and keeps the published cache in
    /// step. Assigning a node to an index and then calling RefreshAt produces a Replace followed by
    /// a Refresh for the same key. The Refresh is swallowed through lastUpdatedKey, so each update
    /// is published once.
    /// </summary>
    private List<Change<RowPresentation<T, TKey>>> MapProjectionChangesToPresentations(
        IReadOnlyList<Change<ProjectionNode<T, TKey>>> changes)
    {
        List<Change<RowPresentation<T, TKey>>> presentationChanges = new(changes.Count);
        ProjectionKey<TKey>? lastUpdatedKey = null;

        foreach (var change in changes)
        {
            if (change.Type == ChangeType.Item)
            {
                var item = change.Item;
                if (change.Reason == ListChangeReason.Refresh &&
                    lastUpdatedKey is not null &&
                    lastUpdatedKey.Value == item.Current.EffectiveKey)
                {
                    lastUpdatedKey = null;
                    continue;
                }

                lastUpdatedKey = null;
                switch (change.Reason)
                {
                    case ListChangeReason.Add:
                        var added = GetCurrentPublishedPresentation(item.Current);
                        presentationChanges.Add(new Change<RowPresentation<T, TKey>>(ListChangeReason.Add, added, item.CurrentIndex));
                        break;

                    case ListChangeReason.Remove:
                        // Removal uses the previous index when one is known, since the current
                        // index of a removed item may not be set.
                        var removed = TakePublishedPresentation(item.Current);
                        presentationChanges.Add(new Change<RowPresentation<T, TKey>>(
                            ListChangeReason.Remove,
                            removed,
                            item.PreviousIndex >= 0 ? item.PreviousIndex : item.CurrentIndex));
                        break;

                    case ListChangeReason.Replace:
                        _publishedRowsByKey.TryGetValue(item.Current.EffectiveKey, out var previousPresentation);
                        var current = CreatePresentation(item.Current);
                        _publishedRowsByKey[current.EffectiveKey] = current;
                        var previous = previousPresentation is null
                            ? Optional.None<RowPresentation<T, TKey>>()
                            : previousPresentation;
                        presentationChanges.Add(previous.HasValue
                            ? new Change<RowPresentation<T, TKey>>(
                                ListChangeReason.Replace,
                                current,
                                ref previous,
                                item.CurrentIndex,
                                item.PreviousIndex)
                            : new Change<RowPresentation<T, TKey>>(
                                ListChangeReason.Refresh,
                                current,
                                item.CurrentIndex));
                        lastUpdatedKey = current.EffectiveKey;
                        break;

                    case ListChangeReason.Refresh:
                        var refreshed = GetCurrentPublishedPresentation(item.Current);
                        presentationChanges.Add(new Change<RowPresentation<T, TKey>>(
                            ListChangeReason.Refresh,
                            refreshed,
                            item.CurrentIndex));
                        break;

                    // A move reuses the published presentation and carries both the new and the
                    // old index.
                    case ListChangeReason.Moved:
                        var moved = GetCurrentPublishedPresentation(item.Current);
                        presentationChanges.Add(new Change<RowPresentation<T, TKey>>(moved, item.CurrentIndex, item.PreviousIndex));
                        break;

                    // A clear also empties the published cache, because nothing stays visible.
                    case ListChangeReason.Clear:
                        _publishedRowsByKey.Clear();
                        presentationChanges.Add(new Change<RowPresentation<T, TKey>>(
                            ListChangeReason.Clear,
                            [],
                            -1));
                        break;
                }
                continue;
            }

            // Range changes end any Replace-then-Refresh pairing.
            lastUpdatedKey = null;
            switch (change.Reason)
            {
                case ListChangeReason.AddRange:
                    List<RowPresentation<T, TKey>> added = new(change.Range.Count);
                    foreach (var projection in change.Range)
                    {
                        var presentation = GetCurrentPublishedPresentation(projection);
                        added.Add(presentation);
                    }

                    presentationChanges.Add(new Change<RowPresentation<T, TKey>>(ListChangeReason.AddRange, added, change.Range.Index));
                    break;

                case ListChangeReason.RemoveRange:
                    List<RowPresentation<T, TKey>> removed = new(change.Range.Count);
                    foreach (var projection in change.Range)
                    {
                        removed.Add(TakePublishedPresentation(projection));
                    }

                    presentationChanges.Add(new Change<RowPresentation<T, TKey>>(
                        ListChangeReason.RemoveRange,
                        removed,
                        change.Range.Index));
                    break;

                case ListChangeReason.Clear:
                    List<RowPresentation<T, TKey>> cleared = [.. change.Range.Select(TakePublishedPresentation)];
                    _publishedRowsByKey.Clear();
                    presentationChanges.Add(new Change<RowPresentation<T, TKey>>(
                        ListChangeReason.Clear,
                        cleared,
                        change.Range.Index));
                    break;
            }
        }

        return presentationChanges;
    }

    /// <summary>
    /// Reuses the published presentation while its Generation matches the node's MutationVersion.
    /// Otherwise it creates and stores a new one.
    /// </summary>
    private RowPresentation<T, TKey> GetCurrentPublishedPresentation(ProjectionNode<T, TKey> projection)
    {
        if (_publishedRowsByKey.TryGetValue(projection.EffectiveKey, out var presentation) &&
            presentation.Generation == projection.MutationVersion)
        {
            return presentation;
        }

        presentation = CreatePresentation(projection);
        _publishedRowsByKey[presentation.EffectiveKey] = presentation;
        return presentation;
    }

    /// <summary>
    /// Returns the presentation that was published for a row leaving the snapshot. The cache entry
    /// is kept when the same node is still in the index, for example a row hidden by collapsing its
    /// group. It is dropped when the node was removed or replaced.
    /// </summary>
    private RowPresentation<T, TKey> TakePublishedPresentation(ProjectionNode<T, TKey> projection)
    {
        var key = projection.EffectiveKey;
        if (_publishedRowsByKey.TryGetValue(key, out var presentation))
        {
            if (!_projectionIndex.TryGetValue(key, out var current) || !ReferenceEquals(current, projection))
                _publishedRowsByKey.Remove(key);

            return presentation;
        }

        return CreatePresentation(projection);
    }

    /// <summary>
    /// Reuses matching cached presentations and builds new ones for the rest without storing them,
    /// so this read-only path never changes the cache.
    /// </summary>
    private List<RowPresentation<T, TKey>> CreatePublishedSnapshot()
    {
        List<RowPresentation<T, TKey>> snapshot = new(_currentSnapshot.Count);
        foreach (var projection in _currentSnapshot)
        {
            if (_publishedRowsByKey.TryGetValue(projection.EffectiveKey, out var presentation) &&
                presentation.Generation == projection.MutationVersion)
            {
                snapshot.Add(presentation);
                continue;
            }

            snapshot.Add(CreatePresentation(projection));
        }

        return snapshot;
    }

    /// <summary>
    /// Ignored once the snapshot is already structurally invalid. Otherwise the node and each
    /// ancestor with depth 0 or more are queued for refresh, so group rows above a changed leaf are
    /// republished too. The synthetic root at depth -1 is skipped.
    /// </summary>
    private void MarkSnapshotRefresh(ProjectionNode<T, TKey>? projection)
    {
        if (projection is null || _snapshotInvalidation == SnapshotInvalidationKind.Structural)
            return;

        _snapshotInvalidation = SnapshotInvalidationKind.Refresh;
        for (var node = projection; node is not null; node = node.ParentRow)
        {
            if (node.GroupDepth >= 0)
                _pendingSnapshotRefreshes.Add(node);
        }
    }

    private void MarkSnapshotStructuralChange()
    {
        _snapshotInvalidation = SnapshotInvalidationKind.Structural;
        // Pending refreshes are dropped because a structural pass republishes every changed row
        // anyway.
        _pendingSnapshotRefreshes.Clear();
    }

    private void ClearSnapshotInvalidation()
    {
        _snapshotInvalidation = SnapshotInvalidationKind.None;
        _pendingSnapshotRefreshes.Clear();
    }

    private enum SnapshotInvalidationKind
    {
        None,
        Refresh,
        Structural
    }
    /// <summary>
    /// Applies one change set under the write lock. Adds always cause structural invalidation.
    /// Updates become a cheap refresh only in single-key mode with no sort columns when the row
    /// already existed and its group path did not change. For example, a value change on an
    /// unsorted, ungrouped grid refreshes one row, while the same change with a sort column set
    /// forces a structural pass because the row's position may change. Afterwards empty groups are
    /// pruned, stale selection keys are removed, and timing and leaf count are reported.
    /// </summary>
    private void ProcessSourceChanges(IChangeSet<T, TKey> changes)
    {
        if (changes is null || ((IChangeSet)changes).Count == 0)
            return;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var forceViewportRefresh = false;
        var selectionChanged = false;

        _projectionLock.EnterWriteLock();
        try
        {
            // Adds that arrive while a reset is pending trigger a Flush after the batch, so the
            // first rows after a rebuild get published.
            forceViewportRefresh = _pendingRowCollectionReset &&
                                   changes.Any(x => x.Reason == ChangeReason.Add);
            foreach (var change in changes)
            {
                switch (change.Reason)
                {
                    case ChangeReason.Add:
                        UpsertProjection(change.Current);
                        MarkSnapshotStructuralChange();
                        break;
                    case ChangeReason.Update:
                    case ChangeReason.Refresh:
                    case ChangeReason.Moved:
                        var hadPreviousProjection = false;
                        var previousGroupPathKey = GroupPathKey.Empty;
                        // The old group path is read before the upsert overwrites it, to detect
                        // whether the row moved to another group.
                        if (!_multiKeyGroupingEnabled)
                        {
                            var previousProjectionKey = ProjectionKey<TKey>.ForLeaf(change.Key);
                            hadPreviousProjection = _projectionIndex.TryGetValue(previousProjectionKey, out var previousProjection);
                            if (hadPreviousProjection)
                                previousGroupPathKey = previousProjection!.GroupPathKey;
                        }

                        var mutation = UpsertProjection(change.Current);
                        var currentProjection = mutation.Projection;
                        if (change.Reason == ChangeReason.Moved ||
                            _multiKeyGroupingEnabled ||
                            _sortByColumns.Count > 0 ||
                            !hadPreviousProjection ||
                            currentProjection is null ||
                            previousGroupPathKey != currentProjection.GroupPathKey)
                        {
                            MarkSnapshotStructuralChange();
                        }
                        else
                        {
                            MarkSnapshotRefresh(currentProjection);
                        }
                        break;
                    case ChangeReason.Remove:
                        // Only single-key mode caches group paths per row key, so only then is the
                        // entry evicted.
                        if (!_multiKeyGroupingEnabled)
                            _groupPathCache.TryRemove(change.Key, out _);
                        selectionChanged |= RemoveProjection(change.Key);
                        MarkSnapshotStructuralChange();
                        break;
                }
            }

            // Pruning runs after the whole batch, so groups emptied by earlier changes and
            // refilled by later ones in the same batch survive.
            selectionChanged |= PruneOrphanGroups(out _);
            selectionChanged |= CleanupSelectionUnsafe();
        }
        finally
        {
            _projectionLock.ExitWriteLock();
        }

        sw.Stop();
        CompleteBatchTiming(sw.Elapsed);
        TryNotifyLeafCountChanged();
        if (forceViewportRefresh)
            Flush();
        if (selectionChanged)
            NotifySelectionChanged();
    }

    /// <summary>
    /// Walks the visible roots into the expected order and key set, then edits _currentSnapshot in
    /// place to match, so the captured changes describe the minimal edits.
    /// </summary>
    private void SynchronizeSnapshotWithTree(
        Dictionary<ProjectionKey<TKey>, long> previousVersions)
    {
        var currentViewportVersion = Interlocked.Read(ref _viewportPreparationVersion);
        var roots = CollectVisibleRoots(currentViewportVersion);

        List<ProjectionNode<T, TKey>> expectedItems = [];
        HashSet<ProjectionKey<TKey>> expectedKeys = [];
        foreach (var root in roots)
            CollectVisibleProjections(root, expectedItems, expectedKeys);

        ApplyCollapseExpandChanges(expectedItems, expectedKeys, previousVersions);
    }

    /// <summary>
    /// Pre-order walk: a node is emitted before its children. The synthetic root (depth -1) is
    /// walked but not emitted, and children are visited only under expanded groups, in each group's
    /// sort order.
    /// </summary>
    private void CollectVisibleProjections(
        ProjectionNode<T, TKey> projection,
        List<ProjectionNode<T, TKey>> result,
        HashSet<ProjectionKey<TKey>> keys)
    {
        if (projection.GroupDepth != -1)
        {
            result.Add(projection);
            keys.Add(projection.EffectiveKey);
        }

        if (projection.IsGroup && !projection.GroupIsCollapsed)
        {
            foreach (var child in projection.GetSortedChildren())
                CollectVisibleProjections(child, result, keys);
        }
    }

    /// <summary>
    /// Makes _currentSnapshot equal to the expected list. It removes unexpected rows, walking from
    /// the end so indices stay valid, then goes through the expected list inserting missing rows
    /// and moving misplaced ones, and refreshes rows whose version changed. exactPositions tracks
    /// every index as it shifts, and its final state becomes _currentSnapshotPositions.
    /// </summary>
    private void ApplyCollapseExpandChanges(
        List<ProjectionNode<T, TKey>> expectedItems,
        HashSet<ProjectionKey<TKey>> expectedKeys,
        Dictionary<ProjectionKey<TKey>, long> previousVersions)
    {
        for (var i = _currentSnapshot.Count - 1; i >= 0; i--)
        {
            var key = _currentSnapshot[i].EffectiveKey;
            if (!expectedKeys.Contains(key))
                _currentSnapshot.RemoveAt(i);
        }

        var exactPositions = new Dictionary<ProjectionKey<TKey>, int>(_currentSnapshot.Count);
        for (var i = 0; i < _currentSnapshot.Count; i++)
            exactPositions[_currentSnapshot[i].EffectiveKey] = i;

        for (var target = 0; target < expectedItems.Count; target++)
        {
            var expected = expectedItems[target];
            var key = expected.EffectiveKey;
            if (!exactPositions.TryGetValue(key, out var current))
            {
                _currentSnapshot.Insert(target, expected);
                exactPositions[key] = target;
                for (var shifted = target + 1; shifted < _currentSnapshot.Count; shifted++)
                {
                    var shiftedKey = _currentSnapshot[shifted].EffectiveKey;
                    exactPositions[shiftedKey] = shifted;
                }
                continue;
            }

            // A version that differs from the previous publish means the content changed and the
            // row needs a Refresh.
            var changedVersion = previousVersions.GetValueOrDefault(key) != expected.MutationVersion;
            // Handles one row that sits too early. For example, with expected [A,B,C,D] and
            // snapshot [D,A,B,C], A is found one step late. D is found at expected index 3, the
            // rows in between match, and a single Move(0,3) fixes the order instead of three
            // moves.
            if (current == target + 1)
            {
                var neededKey = _currentSnapshot[target].EffectiveKey;
                var sourceIndex = target + 1;
                while (sourceIndex < expectedItems.Count && expectedItems[sourceIndex].EffectiveKey != neededKey)
                    sourceIndex++;

                var exactOrderPreserved = sourceIndex < expectedItems.Count &&
                                          sourceIndex < _currentSnapshot.Count;
                for (var i = target; exactOrderPreserved && i < sourceIndex; i++)
                    exactOrderPreserved = _currentSnapshot[i + 1].EffectiveKey == expectedItems[i].EffectiveKey;

                if (exactOrderPreserved)
                {
                    _currentSnapshot.Move(target, sourceIndex);
                    for (var i = target; i <= sourceIndex; i++)
                        exactPositions[_currentSnapshot[i].EffectiveKey] = i;
                    if (changedVersion)
                    {
                        _currentSnapshot[target] = expected;
                        _currentSnapshot.RefreshAt(target);
                    }
                    continue;
                }
            }

            // A general move shifts the rows between the two indices by one, so their positions
            // are updated. For example, Move(5,2) pushes rows 2 to 4 down to 3 to 5.
            if (current != target)
            {
                _currentSnapshot.Move(current, target);
                exactPositions[key] = target;
                if (current > target)
                {
                    for (var shifted = target + 1; shifted <= current; shifted++)
                    {
                        var shiftedKey = _currentSnapshot[shifted].EffectiveKey;
                        exactPositions[shiftedKey] = shifted;
                    }
                }
                else
                {
                    for (var shifted = current; shifted < target; shifted++)
                    {
                        var shiftedKey = _currentSnapshot[shifted].EffectiveKey;
                        exactPositions[shiftedKey] = shifted;
                    }
                }

                // Assigning the node records a Replace, and the RefreshAt below adds a Refresh
                // that the presentation mapping swallows.
                if (changedVersion)
                    _currentSnapshot[target] = expected;
            }
            else if (changedVersion)
            {
                _currentSnapshot[target] = expected;
            }

            if (changedVersion)
                _currentSnapshot.RefreshAt(target);
        }
        _currentSnapshotPositions = exactPositions;
    }

    /// <summary>
    /// Single-key mode keeps one leaf per row under ForLeaf(key). An existing leaf is updated in
    /// place, detached and reattached when its group path changes, and otherwise only resorted in
    /// its parent. The Parent returned is the old parent when the row changed groups and one
    /// existed, and otherwise the current parent.
    /// </summary>
    private (ProjectionNode<T, TKey> Projection, ProjectionNode<T, TKey>? Parent) UpsertProjection(T entity)
    {
        var key = _keySelector(entity);
        if (!_multiKeyGroupingEnabled)
        {
            var projectionKey = ProjectionKey<TKey>.ForLeaf(key);
            if (!_projectionIndex.TryGetValue(projectionKey, out var existing))
            {
                var newProjection = CreateLeafProjection(entity, ComputeGroupPathKeySingle(entity), null);
                SyncProjectionSelection(newProjection);
                AttachToParent(newProjection);
                _projectionIndex[projectionKey] = newProjection;
                RegisterLeafProjectionAdded(newProjection);
                return (newProjection, newProjection.ParentRow);
            }

            var previousGroupKey = existing.GroupPathKey;
            var previousParent = existing.ParentRow;
            existing.Row = entity;
            // Leaves always sit one level below the last grouping column.
            existing.GroupDepth = _groupByColumns.Count;
            existing.GroupPathKey = ComputeGroupPathKeySingle(entity);
            existing.ClearCaches();
            SyncProjectionSelection(existing);

            if (previousGroupKey != existing.GroupPathKey)
            {
                if (previousParent is not null)
                {
                    previousParent.RemoveChild(existing);
                    existing.ParentRow = null;
                }
                AttachToParent(existing);
                return previousParent is null ? (existing, existing.ParentRow) : (existing, previousParent);
            }

            existing.ParentRow?.ResortChild(existing);
            return (existing, existing.ParentRow);
        }

        // Multi-key mode keeps one leaf per group path. Existing leaves are matched by path and
        // updated, missing paths get new leaves, and leftover paths are removed. For example,
        // values {a, b} against existing paths {a, c} update a, add b and remove c. Each leaf's
        // qualifier is its multi-key segment, which keeps the leaf keys of one row distinct.
        var groupPathKeys = ComputeGroupPathKeys(entity);
        Dictionary<GroupPathKey, string?> desiredLeafQualifiers = new(groupPathKeys.Count);
        foreach (var groupPathKey in groupPathKeys)
        {
            var qualifier = _multiKeyGroupByIndex >= 0 && _multiKeyGroupByIndex < groupPathKey.Length
                ? groupPathKey[_multiKeyGroupByIndex]
                : null;
            desiredLeafQualifiers[groupPathKey] = qualifier;
        }

        _leafProjectionsByRowKey.TryGetValue(key, out var existingLeaves);
        Dictionary<GroupPathKey, ProjectionNode<T, TKey>> existingByPath = new();
        if (existingLeaves is { Count: > 0 })
        {
            foreach (var leaf in existingLeaves)
                existingByPath[leaf.GroupPathKey] = leaf;
        }

        ProjectionNode<T, TKey>? primaryProjection = null;
        foreach (var (leafGroupPathKey, leafQualifier) in desiredLeafQualifiers)
        {
            if (existingByPath.TryGetValue(leafGroupPathKey, out var current))
            {
                current.Row = entity;
                current.GroupDepth = _groupByColumns.Count;
                current.GroupPathKey = leafGroupPathKey;
                current.LeafQualifier = leafQualifier;
                current.ClearCaches();
                SyncProjectionSelection(current);
                current.ParentRow?.ResortChild(current);
                // The first desired path, whether updated or new, is returned as the primary
                // projection.
                primaryProjection ??= current;
                continue;
            }

            var newProjection = CreateLeafProjection(entity, leafGroupPathKey, leafQualifier);
            SyncProjectionSelection(newProjection);
            AttachToParent(newProjection);
            _projectionIndex[newProjection.EffectiveKey] = newProjection;
            RegisterLeafProjectionAdded(newProjection);
            primaryProjection ??= newProjection;
        }

        if (existingByPath.Count > 0)
        {
            // Stale leaves are only detached and unindexed here. Emptied groups and stale
            // selection keys are cleaned up after the batch by the caller.
            foreach (var (leafGroupPathKey, stale) in existingByPath)
            {
                if (desiredLeafQualifiers.ContainsKey(leafGroupPathKey))
                    continue;

                var staleParent = stale.ParentRow;
                staleParent?.RemoveChild(stale);
                _projectionIndex.Remove(stale.EffectiveKey);
                RegisterLeafProjectionRemoved(stale);
            }
        }

        return (primaryProjection, primaryProjection?.ParentRow);
    }

    /// <summary>
    /// Detaches and unindexes every leaf of the row and drops the row's plain selection key.
    /// Returns whether that key was selected.
    /// </summary>
    private bool RemoveProjection(TKey key)
    {
        var projectionKey = ProjectionKey<TKey>.ForLeaf(key);
        if (!_multiKeyGroupingEnabled)
        {
            if (!_projectionIndex.TryGetValue(projectionKey, out var leaf))
                return false;

            var parent = leaf.ParentRow;
            parent?.RemoveChild(leaf);
            var selectionChanged = RemoveSelectionForKey(projectionKey);
            _projectionIndex.Remove(projectionKey);
            RegisterLeafProjectionRemoved(leaf);

            return selectionChanged;
        }

        if (_leafProjectionsByRowKey.TryGetValue(key, out var leaves))
        {
            foreach (var leaf in leaves.ToList())
            {
                var parent = leaf.ParentRow;
                parent?.RemoveChild(leaf);
                _projectionIndex.Remove(leaf.EffectiveKey);
                RegisterLeafProjectionRemoved(leaf);
            }
        }

        return RemoveSelectionForKey(projectionKey);
    }

    /// <summary>
    /// The leaf count rises only when a row key gets its first leaf. Extra leaves of the same row
    /// in multi-key mode don't change it.
    /// </summary>
    private void RegisterLeafProjectionAdded(ProjectionNode<T, TKey> projection)
    {
        if (projection.IsGroup)
            return;
        if (!projection.Key.TryGetLeafKey(out var leafKey))
            return;

        if (!_leafProjectionsByRowKey.TryGetValue(leafKey, out var leaves))
        {
            leaves = [];
            _leafProjectionsByRowKey[leafKey] = leaves;
            Interlocked.Increment(ref _leafProjectionCount);
            Volatile.Write(ref _leafCountNotifyPending, 1);
        }

        leaves.Add(projection);
    }

    /// <summary>
    /// The row key is removed and the count falls only when its last leaf goes.
    /// </summary>
    private void RegisterLeafProjectionRemoved(ProjectionNode<T, TKey> projection)
    {
        if (projection.IsGroup)
            return;
        if (!projection.Key.TryGetLeafKey(out var leafKey))
            return;
        if (!_leafProjectionsByRowKey.TryGetValue(leafKey, out var leaves))
            return;

        leaves.Remove(projection);
        if (leaves.Count == 0)
        {
            _leafProjectionsByRowKey.Remove(leafKey);
            Interlocked.Decrement(ref _leafProjectionCount);
            Volatile.Write(ref _leafCountNotifyPending, 1);
        }
    }

    private void ResetLeafProjectionCount()
    {
        Volatile.Write(ref _leafProjectionCount, 0);
        Volatile.Write(ref _leafCountNotifyPending, 1);
        _leafProjectionsByRowKey.Clear();
    }

    /// <summary>
    /// Recounts distinct row keys straight from the index, for cases such as filter changes where
    /// the incremental bookkeeping can't be trusted.
    /// </summary>
    private void RecalculateLeafProjectionCountUnsafe()
    {
        HashSet<TKey> uniqueKeys = [];
        foreach (var projection in _projectionIndex.Values)
        {
            if (projection.IsGroup)
                continue;
            if (projection.Key.TryGetLeafKey(out var key))
                uniqueKeys.Add(key);
        }

        Volatile.Write(ref _leafProjectionCount, uniqueKeys.Count);
        Volatile.Write(ref _leafCountNotifyPending, 1);
    }

    /// <summary>
    /// The new count is recorded before the event is posted, so a repeated request with the same
    /// count raises nothing.
    /// </summary>
    private void RaiseLeafCountChanged(int current, int previous)
    {
        if (current == previous)
            return;

        _lastNotifiedLeafCount = current;
        _applyScheduler.Schedule(Unit.Default, (_, _) =>
        {
            LeafCountChanged?.Invoke(this, EventArgs.Empty);
            return Disposable.Empty;
        });
    }

    private void TryNotifyLeafCountChanged()
    {
        // Exchanging the flag to 0 means a burst of changes is reported at most once per call.
        if (Interlocked.Exchange(ref _leafCountNotifyPending, 0) == 0)
            return;

        var current = Volatile.Read(ref _leafProjectionCount);
        var previous = _lastNotifiedLeafCount;
        RaiseLeafCountChanged(current, previous);
    }

    private static readonly Func<T, bool> AcceptAllFilter = static _ => true;

    /// <summary>
    /// A new leaf sits at the depth equal to the number of grouping columns. Its qualifier is null
    /// in single-key mode.
    /// </summary>
    private ProjectionNode<T, TKey> CreateLeafProjection(T entity, GroupPathKey groupPathKey, string? leafQualifier)
        => new(_keySelector, _rowHashProvider)
        {
            Row = entity,
            IsGroup = false,
            GroupDepth = _groupByColumns.Count,
            GroupPathKey = groupPathKey,
            LeafQualifier = leafQualifier
        };

    /// <summary>
    /// Without grouping every leaf hangs off the synthetic root. With grouping, the leaf segment is
    /// trimmed off its path to get the parent group, which is created on demand. When no group can
    /// be resolved the node stays without a parent.
    /// </summary>
    private void AttachToParent(ProjectionNode<T, TKey> row)
    {
        if (_groupByColumns.Count == 0)
        {
            EnsureSyntheticRoot();
            row.ParentRow = _syntheticRoot;
            _syntheticRoot!.AddChild(row);
            return;
        }

        var parentPath = row.GroupPathKey.TrimLeaf();
        if (parentPath.IsEmpty)
        {
            row.ParentRow = null;
            return;
        }

        var group = GetOrCreateGroup(parentPath);
        if (group is not null)
        {
            row.ParentRow = group;
            group.AddChild(row);
        }
    }

    /// <summary>
    /// The root is created once, expanded so its children are always walked, with children ordered
    /// by the leaf sort columns when there are any.
    /// </summary>
    private void EnsureSyntheticRoot()
    {
        if (_syntheticRoot is not null)
            return;

        _syntheticRoot = new ProjectionNode<T, TKey>(_keySelector, _rowHashProvider)
        {
            IsGroup = true,
            GroupDepth = -1,
            GroupName = "<synthetic-root>",
            GroupIsCollapsed = false,
            ParentRow = null
        };

        var comparer = _leafSortColumns.Count > 0
            ? GetComparer(isGroupRow: false, _leafSortColumns)
            : null;
        _syntheticRoot.SetChildrenSortComparer(comparer);
    }

    /// <summary>
    /// Returns the group for a path, creating it and any missing ancestors. Depth is the segment
    /// count minus one, so ["EU","FR"] is depth 1 with value "FR" and parent ["EU"] at depth 0.
    /// Paths deeper than the grouping columns return null. A new group is indexed, its selection
    /// flag is synced, and it is added to its depth bucket.
    /// </summary>
    private ProjectionNode<T, TKey>? GetOrCreateGroup(GroupPathKey path)
    {
        if (path.IsEmpty)
            return null;

        var key = ProjectionKey<TKey>.ForGroup(path);
        if (_projectionIndex.TryGetValue(key, out var existing))
            return existing;

        var segments = path.Segments;
        var depth = segments.Length - 1;
        if (depth < 0 || depth >= _groupByColumns.Count)
            return null;

        var definition = _groupByColumns[depth];
        // The group name is the column header, or the member path when the header is blank.
        var name = string.IsNullOrWhiteSpace(definition.ColumnHeader) ? definition.MemberPath : definition.ColumnHeader;

        // Resolve initial collapsed state: prefer explicit path-level state, then level-default, then expanded.
        var hasExplicit = _groupCollapsedStateCache.TryGetValue(path, out var explicitState);
        var levelDefault = _groupLevelDefaultsAuthoritative.Contains(depth)
            && _groupLevelCollapsedDefaults.TryGetValue(depth, out var d) && d;
        var isCollapsed = hasExplicit ? explicitState : levelDefault;

        var group = new ProjectionNode<T, TKey>(_keySelector, _rowHashProvider)
        {
            IsGroup = true,
            GroupPathKey = path,
            GroupDepth = depth,
            GroupName = name,
            GroupedOn = definition,
            GroupValue = segments[segments.Length - 1],
            GroupIsCollapsed = isCollapsed,
        };

        // The depth here is always below the grouping column count, so a group's children are
        // ordered by the group sort columns with the cached group comparer.
        var groupComparer = GetSortColumnsFor(group.GroupDepth < _groupByColumns.Count);
        var sortComparer = groupComparer.Count > 0
            ? GetComparer(group.GroupDepth < _groupByColumns.Count, groupComparer)
            : null;
        group.SetChildrenSortComparer(sortComparer);

        var parentPath = path.TrimLeaf();
        if (!parentPath.IsEmpty)
        {
            var parent = GetOrCreateGroup(parentPath);
            if (parent is not null)
            {
                group.ParentRow = parent;
                parent.AddChild(group);
            }
        }

        _projectionIndex[key] = group;
        SyncProjectionSelection(group);

        if (!_groupsByDepth.TryGetValue(depth, out var levelGroups))
        {
            levelGroups = [];
            _groupsByDepth[depth] = levelGroups;
        }
        levelGroups.Add(group);

        return group;
    }

    /// <summary>
    /// Removes a level's authority and records each group's current state by path, so the groups
    /// keep their look once the default no longer applies. Nothing happens if the level wasn't
    /// authoritative.
    /// </summary>
    private void DisableGroupLevelDefault(int level)
    {
        _projectionLock.EnterWriteLock();
        try
        {
            if (!_groupLevelDefaultsAuthoritative.Remove(level))
                return;

            if (_groupsByDepth.TryGetValue(level, out var levelGroups))
            {
                foreach (var group in levelGroups)
                {
                    if (!group.GroupPathKey.IsEmpty)
                        _groupCollapsedStateCache[group.GroupPathKey] = group.GroupIsCollapsed;
                }
            }
        }
        finally
        {
            _projectionLock.ExitWriteLock();
        }
    }
    /// <summary>
    /// If every group at a level is in the same state, that state becomes the level's authoritative
    /// default, and the path cache and listeners are told. Any mix returns at the first
    /// disagreement. For example, collapsing the last expanded of three level-1 groups makes level
    /// 1 default to collapsed.
    /// </summary>
    private void MaybeSynchronizeLevelDefault(int level)
    {
        if (level < 0)
            return;

        if (!_groupsByDepth.TryGetValue(level, out var levelGroups) || levelGroups.Count == 0)
            return;

        var allExpanded = true;
        var allCollapsed = true;
        foreach (var group in levelGroups)
        {
            if (group.GroupIsCollapsed)
                allExpanded = false;
            else
                allCollapsed = false;

            if (!allExpanded && !allCollapsed)
                return;
        }

        var targetCollapsed = allCollapsed;
        // Nothing is raised when the level already has this default and is authoritative.
        if (_groupLevelCollapsedDefaults.TryGetValue(level, out var existing) && existing == targetCollapsed &&
            _groupLevelDefaultsAuthoritative.Contains(level))
        {
            return;
        }

        _groupLevelCollapsedDefaults[level] = targetCollapsed;
        _groupLevelDefaultsAuthoritative.Add(level);
        foreach (var group in levelGroups)
        {
            if (!group.GroupPathKey.IsEmpty)
                _groupCollapsedStateCache[group.GroupPathKey] = group.GroupIsCollapsed;
        }

        RaiseGroupLevelStateChanged(level, isExpanded: !targetCollapsed, propagateToOtherLevels: false);
    }
    /// <summary>
    /// Without grouping every row gets a single empty path. Single-key mode yields one path. In
    /// multi-key mode each value of the expandable column yields a path that shares the other
    /// segments and ends with the key string. For example, grouping by region and tags with region
    /// "EU" and tags {x, y} gives [EU, x, key] and [EU, y, key]. A row with no values in that
    /// column gets no paths and so no leaves.
    /// </summary>
    private IReadOnlyList<GroupPathKey> ComputeGroupPathKeys(T entity)
    {
        if (_groupByColumns.Count == 0)
            return [GroupPathKey.Empty];

        if (!_multiKeyGroupingEnabled)
            return [ComputeGroupPathKeySingle(entity)];

        if (_multiKeyGroupByIndex < 0 || _multiKeyGroupByIndex >= _groupByColumns.Count)
            return [ComputeGroupPathKeySingle(entity)];

        var expandableColumn = _groupByColumns[_multiKeyGroupByIndex];
        var leafKey = _rowHashProvider(entity);
        var paths = new List<GroupPathKey>();
        var baseSegments = new string[_groupByColumns.Count];
        for (var i = 0; i < _groupByColumns.Count; i++)
        {
            // Skip the expandable column slot; it will be filled per-value below.
            if (i == _multiKeyGroupByIndex) continue;
            baseSegments[i] = _groupByColumns[i].GetGroupKey(entity);
        }

        foreach (var collectionValue in expandableColumn.GetGroupKeys(entity))
        {
            var segments = new string[_groupByColumns.Count + 1];
            for (var i = 0; i < _groupByColumns.Count; i++)
                segments[i] = i == _multiKeyGroupByIndex ? collectionValue : baseSegments[i];
            segments[segments.Length - 1] = leafKey;
            paths.Add(GroupPathKey.FromOwnedSegments(segments));
        }

        return paths;
    }
    /// <summary>
    /// Builds grouping segments plus the key string, then checks the per-row cache. An equal cached
    /// path is returned instead of the new one, and a different one replaces the cached entry.
    /// </summary>
    private GroupPathKey ComputeGroupPathKeySingle(T entity)
    {
        if (_groupByColumns.Count == 0)
            return GroupPathKey.Empty;

        var leafKey = _keySelector(entity);
        var segments = new string[_groupByColumns.Count + 1];
        for (var i = 0; i < _groupByColumns.Count; i++)
        {
            var column = _groupByColumns[i];
            segments[i] = column.GetGroupKey(entity);
        }

        segments[segments.Length - 1] = _rowHashProvider(entity);
        var computed = GroupPathKey.FromSegments(segments);
        if (_groupPathCache.TryGetValue(leafKey, out var cached))
        {
            if (cached != computed)
                _groupPathCache[leafKey] = computed;
            return _groupPathCache[leafKey];
        }

        return _groupPathCache.TryAdd(leafKey, computed)
            ? computed
            : _groupPathCache[leafKey];
    }

    /// <summary>
    /// Removes childless groups in repeated passes, because removing one can empty its parent. For
    /// example, dropping the only leaf under [EU, FR] removes FR in the first pass and EU in the
    /// second when FR was its only child, and a third pass finds nothing. Each removed group also
    /// leaves the selection and its depth bucket.
    /// </summary>
    private bool PruneOrphanGroups(out bool removedAnyGroups)
    {
        removedAnyGroups = false;
        var selectionChanged = false;
        bool removed;
        do
        {
            removed = false;
            List<ProjectionNode<T, TKey>> toRemove = null!;
            foreach (var projection in _projectionIndex.Values)
            {
                if (!projection.IsGroup || projection.Children.Count > 0)
                    continue;

                toRemove ??= [];
                toRemove.Add(projection);
            }

            if (toRemove is not { Count: > 0 })
                break;

            foreach (var group in toRemove)
            {
                var parent = group.ParentRow;
                parent?.RemoveChild(group);
                if (_projectionIndex.Remove(group.EffectiveKey))
                {
                    removed = true;
                    removedAnyGroups = true;
                    selectionChanged |= RemoveSelectionForKey(group.EffectiveKey);

                    if (_groupsByDepth.TryGetValue(group.GroupDepth, out var levelGroups))
                    {
                        levelGroups.Remove(group);
                        if (levelGroups.Count == 0)
                            _groupsByDepth.Remove(group.GroupDepth);
                    }
                }
            }
        } while (removed);

        return selectionChanged;
    }
    /// <summary>
    /// Recomputes grouping, sorting and multi-key settings from explicit grouping or column states.
    /// For example, states Region=1 and Country=0 give [Country, Region]. More than one multi-key
    /// column throws. Without sort columns, grouping columns that allow sorting are used. Cached
    /// comparers and paths are cleared and existing groups get new comparers.
    /// </summary>
    private void RefreshDescriptors()
    {
        if (_explicitGroupColumns is not null)
        {
            _groupByColumns = [.. _explicitGroupColumns];
        }
        else
        {
            _groupByColumns = [.. _displayColumns
                .Where(c => c.AllowGroupBy && GetState(c).GroupByIndex >= 0)
                .OrderBy(c => GetState(c).GroupByIndex)];
        }

        _multiKeyGroupByIndex = -1;
        var multiKeyColumnCount = 0;
        for (var i = 0; i < _groupByColumns.Count; i++)
        {
            if (!_groupByColumns[i].SupportsMultipleGroupKeys)
                continue;

            multiKeyColumnCount++;
            _multiKeyGroupByIndex = i;
        }

        if (multiKeyColumnCount > 1)
            throw new NotSupportedException("Only one grouped column can support multiple group keys.");

        _multiKeyGroupingEnabled = multiKeyColumnCount == 1;

        // Writes the final positions back to the states, so a later rebuild from states reproduces
        // this order.
        for (var i = 0; i < _groupByColumns.Count; i++)
            GetState(_groupByColumns[i]).GroupByIndex = i;

        _sortByColumns = _displayColumns
            .Where(c => c.AllowSortBy && GetState(c).SortByIndex >= 0)
            .OrderBy(c => GetState(c).SortByIndex)
            .ToList();
        if (_sortByColumns.Count == 0 && _groupByColumns.Count > 0)
            _sortByColumns = _groupByColumns.Where(c => c.AllowSortBy).ToList();
        _leafSortColumns = [.. _sortByColumns];
        _groupSortComparer = null;
        _leafSortComparer = null;
        _groupPathCache.Clear();
        UpdateProjectionSortComparers();
    }

    /// <summary>
    /// Reapplies comparers to the synthetic root and every indexed group, so existing children
    /// resort under the new descriptors.
    /// </summary>
    private void UpdateProjectionSortComparers()
    {
        if (_syntheticRoot is not null)
        {
            var comparer = _leafSortColumns.Count > 0
                ? GetComparer(isGroupRow: false, _leafSortColumns)
                : null;
            _syntheticRoot.SetChildrenSortComparer(comparer);
        }

        foreach (var projection in _projectionIndex.Values)
        {
            if (!projection.IsGroup)
                continue;

            var comparer = GetSortColumnsFor(projection.GroupDepth < _groupByColumns.Count);
            var sortComparer = comparer.Count > 0
                ? GetComparer(projection.GroupDepth < _groupByColumns.Count, comparer)
                : null;
            projection.SetChildrenSortComparer(sortComparer);
        }
    }
    /// <summary>
    /// Rebuilds the tree from the source cache with the current filters and descriptors. Each
    /// group's collapsed state is saved by path first, so the recreated groups look the same. The
    /// snapshot and selection set are not reset here, and empty groups are pruned at the end.
    /// </summary>
    private void RebuildProjectionsFromScratchCore()
    {
        _groupCollapsedStateCache.Clear();
        foreach (var group in _projectionIndex.Values)
        {
            if (!group.IsGroup || group.GroupDepth < 0 || group.GroupPathKey.IsEmpty)
                continue;
            _groupCollapsedStateCache[group.GroupPathKey] = group.GroupIsCollapsed;
        }

        _projectionIndex.Clear();
        ResetLeafProjectionCount();
        _groupsByDepth.Clear();
        _syntheticRoot = null;

        foreach (var item in _itemsCache.Items)
        {
            if (!PassesFilters(item))
                continue;

            if (!_multiKeyGroupingEnabled)
            {
                var leaf = CreateLeafProjection(item, ComputeGroupPathKeySingle(item), null);
                AttachToParent(leaf);
                _projectionIndex[leaf.EffectiveKey] = leaf;
                RegisterLeafProjectionAdded(leaf);
                continue;
            }

            foreach (var groupPathKey in ComputeGroupPathKeys(item))
            {
                var leafQualifier = _multiKeyGroupByIndex >= 0 && _multiKeyGroupByIndex < groupPathKey.Length
                    ? groupPathKey[_multiKeyGroupByIndex]
                    : null;
                var leaf = CreateLeafProjection(item, groupPathKey, leafQualifier);
                AttachToParent(leaf);
                _projectionIndex[leaf.EffectiveKey] = leaf;
                RegisterLeafProjectionAdded(leaf);
            }
        }

        PruneOrphanGroups(out _);
    }

    /// <summary>
    /// Uses the latest prefilters and filter from their subjects, so results match the live stream.
    /// </summary>
    private bool PassesFilters(T item)
    {
        var prefilters = _prefiltersSubject.Value;
        for (var i = 0; i < prefilters.Count; i++)
        {
            if (!prefilters[i](item))
                return false;
        }

        return _filterSubject.Value(item);
    }

    /// <summary>
    /// An empty index gives no roots. Without grouping the synthetic root is the only root.
    /// Otherwise depth-0 groups are sorted.
    /// </summary>
    private IEnumerable<ProjectionNode<T, TKey>> CollectVisibleRoots(long viewportVersion)
    {
        if (_projectionIndex.Count == 0)
            return [];

        if (_groupByColumns.Count == 0 && _syntheticRoot is not null)
            return [_syntheticRoot];

        IEnumerable<ProjectionNode<T, TKey>> roots = GetRootProjectionsFromIndex();
        return Sort(roots, viewportVersion);
    }

    private IEnumerable<ProjectionNode<T, TKey>> GetRootProjectionsFromIndex()
        => _groupsByDepth.TryGetValue(0, out var roots)
            ? (IEnumerable<ProjectionNode<T, TKey>>)roots
            : [];

    /// <summary>
    /// A List argument is sorted in place and other sequences are copied first. With no sort
    /// columns, groups sort by ordinal group value and leaves by key hash. A nonzero viewport
    /// version gets a fresh comparer instead of the cached one.
    /// </summary>
    private IEnumerable<ProjectionNode<T, TKey>> Sort(IEnumerable<ProjectionNode<T, TKey>> rows, long viewportVersion)
    {
        var list = rows as List<ProjectionNode<T, TKey>> ?? [.. rows];
        if (list.Count <= 1)
            return list;

        var isGroupRow = list[0].IsGroup;
        var columns = GetSortColumnsFor(isGroupRow);
        if (columns.Count == 0)
        {
            if (isGroupRow && _groupByColumns.Count > 0)
                list.Sort(GroupValueComparer.Instance);
            else
                list.Sort(ProjectionKeyComparer.Instance);

            return list;
        }

        var comparer = GetComparer(isGroupRow, columns, viewportVersion);
        list.Sort(comparer);

        return list;
    }
    /// <summary>
    /// Groups use the sort columns. Leaves use the leaf sort columns when there are any.
    /// </summary>
    private IReadOnlyList<DisplayColumn<T, TKey>> GetSortColumnsFor(bool isGroupRow)
    {
        if (isGroupRow)
            return _sortByColumns;

        if (_leafSortColumns.Count > 0)
            return _leafSortColumns;

        return _sortByColumns;
    }

    private IComparer<ProjectionNode<T, TKey>> GetComparer(bool isGroupRow, IReadOnlyList<DisplayColumn<T, TKey>> columns)
        => GetComparer(isGroupRow, columns, 0);

    /// <summary>
    /// Version 0 reuses one cached comparer per kind. A cached comparer keeps the columns it was
    /// built with, which is why descriptor changes clear the cache. It holds ColumnState
    /// references, so the direction is read when comparing.
    /// </summary>
    private IComparer<ProjectionNode<T, TKey>> GetComparer(
        bool isGroupRow,
        IReadOnlyList<DisplayColumn<T, TKey>> columns,
        long viewportVersion)
    {
        if (viewportVersion != 0)
            return ProjectionColumnComparer.Create(columns, GetState, viewportVersion);

        if (isGroupRow)
        {
            _groupSortComparer ??= ProjectionColumnComparer.Create(columns, GetState, 0);
            return _groupSortComparer;
        }

        _leafSortComparer ??= ProjectionColumnComparer.Create(columns, GetState, 0);
        return _leafSortComparer;
    }

    /// <summary>
    /// Records the last duration and raises the maximum with a compare-exchange loop. For example,
    /// with max 12 and elapsed 15 the exchange sets 15. If another thread set 20 first, the retry
    /// reads 20 and reports (15, 20).
    /// </summary>
    private void CompleteBatchTiming(TimeSpan elapsed)
    {
        var elapsedMs = elapsed.TotalMilliseconds;
        Volatile.Write(ref _lastBatchDurationMs, elapsedMs);

        while (true)
        {
            var currentMax = Volatile.Read(ref _maxBatchDurationMs);
            if (elapsedMs <= currentMax)
            {
                _batchTimings.OnNext(new BatchTiming(elapsedMs, currentMax));
                return;
            }

            // The exchange succeeded when the value it returned equals the maximum read above,
            // within a small tolerance.
            if (Math.Abs(Interlocked.CompareExchange(ref _maxBatchDurationMs, elapsedMs, currentMax) - currentMax) < 1e-05)
            {
                _batchTimings.OnNext(new BatchTiming(elapsedMs, elapsedMs));
                return;
            }
        }
    }

    /// <summary>
    /// Per-column grouping position, sort position and direction. -1 means not grouped or not
    /// sorted.
    /// </summary>
    private sealed class ColumnState
    {
        public static ColumnState CreateDefault()
            => new();

        public int GroupByIndex { get; set; } = -1;
        public int SortByIndex { get; set; } = -1;
        public ListSortDirection SortDirection { get; set; } = ListSortDirection.Ascending;
    }

    /// <summary>
    /// Per-pipeline counters compared to decide whether queued source notifications have been
    /// handled, plus the ready flag. Plain fields so Interlocked and Volatile can operate on them
    /// by reference.
    /// </summary>
    private sealed class SourceNotificationState
    {
        public long Queued;
        public long Processed;
        public bool Ready;
    }

    /// <summary>
    /// Compares column by column in priority order, reversing a column's result when its direction
    /// is descending. Full ties fall back to the key comparer so the order is deterministic.
    /// </summary>
    private sealed class ProjectionColumnComparer : IComparer<ProjectionNode<T, TKey>>
    {
        private readonly DisplayColumn<T, TKey>[] _columns;
        private readonly ColumnState[] _states;
        private readonly long _viewportVersion;

        private ProjectionColumnComparer(
            DisplayColumn<T, TKey>[] columns,
            ColumnState[] states,
            long viewportVersion = 0)
        {
            _columns = columns;
            _states = states;
            _viewportVersion = viewportVersion;
        }
        public static ProjectionColumnComparer Create(
            IReadOnlyList<DisplayColumn<T, TKey>> columns,
            Func<DisplayColumn<T, TKey>, ColumnState> stateAccessor,
            long viewportVersion = 0)
        {
            var mappedColumns = new DisplayColumn<T, TKey>[columns.Count];
            var states = new ColumnState[columns.Count];

            for (var i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                mappedColumns[i] = column;
                states[i] = stateAccessor(column);
            }

            return new ProjectionColumnComparer(mappedColumns, states, viewportVersion);
        }

        public int Compare(ProjectionNode<T, TKey>? x, ProjectionNode<T, TKey>? y)
        {
            if (ReferenceEquals(x, y))
                return 0;

            if (x is null)
                return -1;

            if (y is null)
                return 1;

            for (var i = 0; i < _columns.Length; i++)
            {
                var comparison = _columns[i].Compare(x, y, _viewportVersion);
                if (comparison == 0)
                    continue;

                return _states[i].SortDirection == ListSortDirection.Ascending ? comparison : -comparison;
            }

            return ProjectionKeyComparer.Instance.Compare(x, y);
        }
    }

    /// <summary>
    /// Ordinal comparison of group values, used for group rows when no sort columns are set.
    /// </summary>
    private sealed class GroupValueComparer : IComparer<ProjectionNode<T, TKey>>
    {
        public static readonly GroupValueComparer Instance = new();

        public int Compare(ProjectionNode<T, TKey>? x, ProjectionNode<T, TKey>? y)
        {
            if (ReferenceEquals(x, y))
                return 0;

            if (x is null)
                return -1;

            if (y is null)
                return 1;

            return string.Compare(x.GroupValue, y.GroupValue, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Ordinal comparison of node hashes, the tie-breaker and the default leaf order.
    /// </summary>
    private sealed class ProjectionKeyComparer : IComparer<ProjectionNode<T, TKey>>
    {
        public static readonly ProjectionKeyComparer Instance = new();

        public int Compare(ProjectionNode<T, TKey>? x, ProjectionNode<T, TKey>? y)
        {
            if (ReferenceEquals(x, y))
                return 0;

            if (x is null)
                return -1;

            if (y is null)
                return 1;

            return string.Compare(x.Hash, y.Hash, StringComparison.Ordinal);
        }
    }

    public readonly record struct BatchTiming(double LastMilliseconds, double MaxMilliseconds);

    /// <summary>
    /// Expand may be overridden by an authoritative level default during snapshot preparation.
    /// </summary>
    private readonly struct ToggleGroupCommand
    {
        public ProjectionKey<TKey> GroupKey { get; init; }
        public bool Expand { get; init; }
    }

    private enum VisibilityChangeType
    {
        BecameVisible,
        BecameHidden,
        RefreshedVisible
    }

    private enum PipelineEventType
    {
        ChangeSet,
        ToggleCommands,
        Flush
    }

    /// <summary>
    /// Carries one of three pipeline events, and only the payload matching EventType is set.
    /// </summary>
    private readonly struct PipelineEvent
    {
        public PipelineEventType EventType { get; init; }
        public IChangeSet<T, TKey>? ChangeSet { get; init; }
        public List<ToggleGroupCommand>? ToggleCommands { get; init; }

        public static PipelineEvent FromChangeSet(IChangeSet<T, TKey> changeSet) =>
            new() { EventType = PipelineEventType.ChangeSet, ChangeSet = changeSet };

        public static PipelineEvent FromToggleCommands(List<ToggleGroupCommand> commands) =>
            new() { EventType = PipelineEventType.ToggleCommands, ToggleCommands = commands };

        public static PipelineEvent Flush() =>
            new() { EventType = PipelineEventType.Flush };
    }
    /// <summary>
    /// Same cached key string as _rowHashProvider.
    /// </summary>
    private string GetRowRef(T entity)
    {
        var key = _keySelector(entity);
        return _keyStringCache.GetOrAdd(key, _keyStringFormatter);
    }
    /// <summary>
    /// Pipeline subscriptions go first so no more changes arrive. The projection lock is not
    /// disposed: a pipeline event already on the task pool may still hold it or wait for it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set before teardown, so public methods and deferred callbacks that check it
        // return early.
        _disposed = true;
        _pipelineSubscriptions.Dispose();
        _subscriptions.Dispose();
        // Subjects are completed before disposal so subscribers receive OnCompleted.
        _flushRequests.OnCompleted();
        _flushRequests.Dispose();
        _toggleCommands.OnCompleted();
        _toggleCommands.Dispose();
        _rows.Dispose();

        _batchTimings.OnCompleted();
        _batchTimings.Dispose();
    }
    /// <summary>
    /// Posted to the apply scheduler. The propagation flag travels with the event arguments.
    /// </summary>
    private void RaiseGroupLevelStateChanged(int level, bool isExpanded, bool propagateToOtherLevels = true)
    {
        _applyScheduler.Schedule((this, level, isExpanded, propagateToOtherLevels), static (_, state) =>
        {
            state.Item1.GroupLevelStateChanged?.Invoke(state.Item1, new GroupLevelStateChangedEventArgs(state.Item2, state.Item3, state.Item4));
            return Disposable.Empty;
        });
    }
}
