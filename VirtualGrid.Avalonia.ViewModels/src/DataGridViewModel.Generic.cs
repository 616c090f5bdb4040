/*
 * Wraps one VirtualGrid and keeps the grid's columns, sorting, grouping, group expansion and
 * selection in step with bindable collections. InitializeGrid is the required entry point: it
 * subscribes to the grid, builds a header for every column, fills the visible columns, then
 * replays the Pending* settings, pushes group expansion defaults and finally connects the grid.
 * After that, edits to visible columns, grouped columns or sort state are made locally and pushed
 * to the grid through SetGrouping, SetSortDescriptors or RefreshPresentation, and usually followed
 * by OnConfigurationChanged. Group expansion flows both ways, and a flag stops a change coming
 * from the grid from being pushed straight back to it. Drag-and-drop for the "Groups" and
 * "Columns" targets and CSV export through a nested writer sit on top of the same state.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;
using VirtualGrid.Common;

namespace VirtualGrid.Avalonia.ViewModels;

public partial class DataGridViewModel<TModel, TKey, TRowViewModel> : DataGridViewModel, IDragDropTarget, IRaiseConfigurationChanged
    where TModel : class
    where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
{
    public const int ColumnsResetThreshold = int.MaxValue;
    
    /// <summary>
    /// Applied once by InitializeGrid after pending groups and sorts, so it can override them, and
    /// then set back to null.
    /// </summary>
    internal DataGridConfig? PendingConfiguration { get; set; }

    /// <summary>
    /// Can only be set through SetRowConfigurator; nothing in this class invokes it.
    /// </summary>
    public Action<TRowViewModel>? RowConfigurator { get; private set; }

    public Func<DynamicData.ISourceCache<TModel, TKey>, ICommand, VirtualizingRowCollectionOptions<TModel, TKey, TRowViewModel>?, IScheduler?, Func<TKey, string>?, IEqualityComparer<TKey>?, VirtualGrid<TModel, TKey, TRowViewModel>>? GridFactory { get; set; }

    public IEnumerable<DisplayColumn<TModel, TKey>>? DefaultAllColumns { get; set; }

    public IEnumerable<DisplayColumn<TModel, TKey>>? DefaultVisibleColumns { get; set; }

    /// <summary>
    /// Becomes true once InitializeGrid has assigned a grid; until then the Grid getter throws.
    /// </summary>
    public bool IsInitialized => _grid is not null;

    public override TResult Accept<TResult>(IDataGridVisitor<TResult> visitor)
    {
        return visitor.Visit(this);
    }

    /// <summary>
    /// Filled by RegisterHeader with one entry per column passed to InitializeGrid. GetHeader and
    /// SetInitialSort only find columns through this map.
    /// </summary>
    private readonly Dictionary<DisplayColumn<TModel, TKey>, VirtualGridColumnHeaderViewModel<TModel, TKey>> _headersByColumn = new();
    /// <summary>
    /// Sort priority, first entry first. It is kept together with _sortDirections, and a header
    /// listed here without a direction is skipped by SortState and ApplySortDescriptors.
    /// </summary>
    private readonly List<VirtualGridColumnHeaderViewModel<TModel, TKey>> _sortOrder = new();
    private readonly Dictionary<VirtualGridColumnHeaderViewModel<TModel, TKey>, ListSortDirection> _sortDirections = new();
    private readonly List<DisplayColumn<TModel, TKey>> _allColumns = new();
    private readonly ObservableCollection<ColumnHeaderViewModel> _groupedColumns = new();
    private readonly ObservableCollection<GroupLevelStateViewModel> _groupLevelStates = new();
    private readonly ObservableCollection<ColumnHeaderViewModel> _visibleColumns = new();
    /// <summary>
    /// Keyed by header Id with ordinal comparison. If two headers share an Id, the one registered
    /// later replaces the earlier one here but both stay in _headersByColumn.
    /// </summary>
    private readonly Dictionary<string, ColumnHeaderViewModel> _columnsById = new(StringComparer.Ordinal);

    /// <summary>
    /// The Pending* members are read by InitializeGrid. Only PendingGridConfigurations is cleared
    /// afterwards, so a second InitializeGrid replays the pending groups, sorts and header
    /// configurations.
    /// </summary>
    internal List<DisplayColumn<TModel, TKey>> PendingGroups { get; } = new();
    internal List<(DisplayColumn<TModel, TKey> Column, ListSortDirection Direction)> PendingSorts { get; } = new();
    internal Dictionary<DisplayColumn<TModel, TKey>, Action<VirtualGridColumnHeaderViewModel<TModel, TKey>>> PendingHeaderConfigurations { get; } = new();
    internal List<Action<VirtualGrid<TModel, TKey, TRowViewModel>>> PendingGridConfigurations { get; } = new();

    /// <summary>
    /// Every handler attached here is detached again in Dispose.
    /// </summary>
    public DataGridViewModel()
    {
        _groupedColumns.CollectionChanged += OnGroupedColumnsChanged;
        Settings.PropertyChanged += OnSettingsChanged;
        _visibleColumns.CollectionChanged += OnVisibleColumnsChanged;
        Settings.ResizeColumnsRequested += OnResizeColumnsRequested;
        Toolbox = new ToolboxViewModel(this);
        GroupStates = new GroupLevelStatesViewModel(new ReadOnlyObservableCollection<GroupLevelStateViewModel>(_groupLevelStates));
    }


    /// <summary>
    /// Both suspend and resume refresh the presentation without a rebuild right after flipping the
    /// flag.
    /// </summary>
    public override void SuspendUpdates()
    {
        UpdatesSuspended = true;

        RefreshPresentation(rebuild: false);
    }

    public override void ResumeUpdates()
    {
        UpdatesSuspended = false;

        RefreshPresentation(rebuild: false);
    }

    public void SetRowConfigurator(Action<TRowViewModel> configureRow) => RowConfigurator = configureRow;

    /// <summary>
    /// A blank path, or no visible column marked exportable, returns before any file is created.
    /// Columns are exported in their visible order, and File.CreateText overwrites an existing
    /// file.
    /// </summary>
    internal async Task ExportCsvAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var exportableColumns = VisibleColumns.OfType<VirtualGridColumnHeaderViewModel<TModel, TKey>>()
            .Where(header => header.IsExportable)
            .Select(header => header.Column)
            .ToList();

        if (exportableColumns.Count == 0)
        {
            return;
        }

        // The stream is disposed, and so flushed, only after the grid has finished writing every
        // row.
        await using var stream = File.CreateText(path);
        var writer = new CsvExportWriter(stream);

        await Grid.ExportAsync(writer, exportableColumns);
    }

    /// <summary>
    /// Quotes a field only if it contains a double quote, comma, CR or LF, and doubles the quotes
    /// inside it. For example, a"b becomes "a""b", a,b becomes "a,b", and null becomes an empty
    /// field.
    /// </summary>
    private static string EscapeCsv(object? value)
    {
        var text = value?.ToString() ?? string.Empty;
        return text.Contains('"') || text.Contains(',') || text.Contains('\n') || text.Contains('\r')
            ? "\"" + text.Replace("\"", "\"\"") + "\""
            : text;
    }

    /// <summary>
    /// ToggleGroupRequestedCommand is generated by the RelayCommand attribute on
    /// OnToggleGroupRequested.
    /// </summary>
    internal ICommand InternalToggleGroupCommand => ToggleGroupRequestedCommand;

    protected IReadOnlyList<DisplayColumn<TModel, TKey>> DisplayColumns => _allColumns;

    public override IEnumerable<global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel> VisibleColumns => _visibleColumns;

    /// <summary>
    /// Builds a new list on every read, in the dictionary's enumeration order.
    /// </summary>
    public IReadOnlyList<ColumnHeaderViewModel> AllColumnHeaders => _columnsById.Values.ToList();

    public Func<IReadOnlyList<ColumnHeaderViewModel>, IReadOnlyList<ColumnHeaderViewModel>, Task<IEnumerable<ColumnHeaderViewModel>>>? ChooseColumnsHandler { get; set; }

    public override ObservableCollection<ColumnHeaderViewModel> Groups => _groupedColumns;

    public override GroupLevelStatesViewModel GroupStates { get; }

    public VirtualGrid<TModel, TKey, TRowViewModel> Grid
    {
        get => _grid ?? throw new InvalidOperationException("Grid has not been initialised. Call InitializeGrid first.");
        private set => _grid = value ?? throw new ArgumentNullException(nameof(value));
    }

    public VirtualizingRowCollection<TModel, TKey, TRowViewModel> Rows => Grid.Rows;

    public IReadOnlyList<RowPresentation<TModel, TKey>> SelectedRows => Grid.SelectedRows;
    
    private VirtualGrid<TModel, TKey, TRowViewModel>? _grid;
    private int _leafCount;
    private bool _isEmpty;

    public int LeafCount
    {
        get => _leafCount;
        private set => SetProperty(ref _leafCount, value);
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set => SetProperty(ref _isEmpty, value);
    }

    /// <summary>
    /// While a grid exists but its projection isn't ready, the previous values are kept. IsEmpty is
    /// true only when a grid exists and reports zero leaves, and LeafCount is 0 when there is no
    /// grid.
    /// </summary>
    private void UpdateLeafCountFromGrid()
    {
        if (_grid?.IsProjectionReady == false)
        {
            return;
        }

        LeafCount = _grid?.LeafCount ?? 0;
        IsEmpty = _grid != null && LeafCount == 0;
    }

    public override ToolboxViewModel Toolbox { get; }

    public override int SelectionCount => SelectedRows.Count;

    public virtual IObservable<VirtualGrid<TModel, TKey, TRowViewModel>.BatchTiming> BatchTimings => Grid.BatchTimings;

    public virtual double LastBatchDurationMs => Grid.LastBatchDurationMs;

    public virtual double MaxBatchDurationMs => Grid.MaxBatchDurationMs;

    public override IReadOnlyDictionary<string, ColumnHeaderViewModel> AllColumns => _columnsById;

    internal override IReadOnlyList<(string Id, ListSortDirection Direction)> SortState
    {
        get
        {
            // Returns the sort in priority order, skipping any header in _sortOrder that has no
            // direction.
            var state = new List<(string Id, ListSortDirection Direction)>(_sortOrder.Count);
            foreach (var header in _sortOrder)
            {
                if (_sortDirections.TryGetValue(header, out var direction))
                {
                    state.Add((header.Id, direction));
                }
            }
            return state;
        }
    }

    /// <summary>
    /// A null argument leaves the current sort as it is. Otherwise the sort is replaced completely,
    /// and ids that are unknown, or whose header isn't the generic header type, are dropped without
    /// notice.
    /// </summary>
    internal override void ApplySortState(IEnumerable<(string Id, ListSortDirection Direction)> sorts)
    {
        if (sorts == null)
        {
            return;
        }

        _sortDirections.Clear();
        _sortOrder.Clear();

        foreach (var (id, direction) in sorts)
        {
            if (_columnsById.TryGetValue(id, out var header)
                && header is VirtualGridColumnHeaderViewModel<TModel, TKey> columnHeader)
            {
                _sortDirections[columnHeader] = direction;
                _sortOrder.Add(columnHeader);
            }
        }

        // Indicators, grid descriptors and the configuration-changed notification are updated in
        // that order, the same as for a header click.
        UpdateHeaderSortIndicators();
        ApplySortDescriptors();
        OnConfigurationChanged();
    }

    private void OnGridSelectionChanged(object? sender, EventArgs e) => RaiseSelectionChanged();

    private void OnRowsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the row count is used to refresh LeafCount and IsEmpty.
        if (e.PropertyName != nameof(Grid.Rows.Count))
        {
            return;
        }

        UpdateLeafCountFromGrid();
    }

    private void OnLeafCountChanged(object? sender, EventArgs e)
    {
        UpdateLeafCountFromGrid();
    }

    private void OnProjectionReady(object? sender, EventArgs e)
    {
        UpdateLeafCountFromGrid();
    }

    /// <summary>
    /// Throws on a null grid or column list. Calling it again replaces the grid: the old grid is
    /// unsubscribed and disposed first, and all header, sort and visibility state is rebuilt from
    /// scratch.
    /// </summary>
    public void InitializeGrid(
        VirtualGrid<TModel, TKey, TRowViewModel> grid,
        IEnumerable<DisplayColumn<TModel, TKey>> allColumns,
        IEnumerable<DisplayColumn<TModel, TKey>>? visibleColumns = null)
    {
        if (grid == null)
        {
            throw new ArgumentNullException(nameof(grid));
        }

        if (allColumns == null)
        {
            throw new ArgumentNullException(nameof(allColumns));
        }

        if (_grid is not null)
        {
            _grid.SelectionChanged -= OnGridSelectionChanged;
            _grid.Rows.PropertyChanged -= OnRowsPropertyChanged;
            _grid.GroupLevelStateChanged -= OnGridGroupLevelStateChanged;
            _grid.LeafCountChanged -= OnLeafCountChanged;
            _grid.ProjectionReady -= OnProjectionReady;
            _grid.Dispose();
        }

        Grid = grid;

        // The Grid setter throws on null, so this check always passes here.
        if (_grid is not null)
        {
            _grid.SelectionChanged += OnGridSelectionChanged;
            _grid.Rows.PropertyChanged += OnRowsPropertyChanged;
            _grid.GroupLevelStateChanged += OnGridGroupLevelStateChanged;
            _grid.LeafCountChanged += OnLeafCountChanged;
            _grid.ProjectionReady += OnProjectionReady;
        }

        _allColumns.Clear();
        _allColumns.AddRange(allColumns);
        // The grid is given the internal list itself.
        Grid.SetDisplayColumns(_allColumns);

        _headersByColumn.Clear();
        _sortOrder.Clear();
        _sortDirections.Clear();
        _columnsById.Clear();

        // Runs before the headers are rebuilt, so the old headers are cleared and marked hidden
        // first. It also raises OnConfigurationChanged.
        ClearVisibleColumns();

        // Without an explicit list, every column is a visibility candidate. Columns that can't be
        // shown are dropped.
        var visibleList = (visibleColumns ?? allColumns)
            .Where(column => column.CanBeShown)
            .ToList();

        // Every column gets a header, hidden ones included. A pending header configuration runs
        // before the header becomes visible.
        foreach (var column in _allColumns)
        {
            var header = RegisterHeader(column);
            if (PendingHeaderConfigurations.TryGetValue(column, out var configure))
            {
                configure(header);
            }
        }

        // The batch goes through MutateVisibleColumns, so the presentation refreshes once instead
        // of once per column. A visible column missing from allColumns has no header and is
        // skipped by OfType.
        MutateVisibleColumns(() =>
        {
            foreach (var header in visibleList
                         .Select(column => _headersByColumn.GetValueOrDefault(column))
                         .OfType<ColumnHeaderViewModel>())
            {
                _visibleColumns.Add(header);
            }
        });

        // Clears any sort state left from a previous grid and pushes an empty sort to the new
        // grid.
        InitializeSortState();

        if (PendingGroups.Count > 0)
        {
            // The group level states still update here; only the UpdateGrouping call is
            // suppressed. GetHeader throws if a pending group column isn't one of allColumns.
            SetGroupedColumnsWithoutUpdating(PendingGroups);
        }

        // initializeSources routes through the virtual InitialiseSources instead of
        // ApplyConfiguration.
        UpdateGrouping(initializeSources: true);

        if (PendingSorts.Count > 0)
        {
            // Applied after grouping. Pending columns that have no header are skipped.
            SetInitialSort(PendingSorts.ToArray());
        }

        if (PendingConfiguration != null)
        {
            PendingConfiguration.Apply(this);
            PendingConfiguration = null;
        }

        if (PendingGridConfigurations.Count > 0)
        {
            foreach (var configure in PendingGridConfigurations)
            {
                configure(Grid);
            }
            PendingGridConfigurations.Clear();
        }

        // Pushes each level's expanded flag to the new grid after all pending configuration has
        // run.
        ApplyGroupStatesToGridDefaults();

        // The counters are reset just before Connect; after that, the grid's LeafCountChanged,
        // ProjectionReady and row Count events update them.
        LeafCount = 0;
        IsEmpty = false;
        Grid.Connect();

    }

    /// <summary>
    /// Called instead of ApplyConfiguration only for the grouping update made during
    /// InitializeGrid.
    /// </summary>
    protected virtual void InitialiseSources()
    {
        ApplyConfiguration();
    }

    public override void SelectAll()
    {
        if (!Settings.AllowRowSelection) return;
        _grid?.SelectAll();
    }

    /// <summary>
    /// Unlike HandleRowSelection, it flushes the grid right after selecting. It does nothing before
    /// a grid exists.
    /// </summary>
    public void SelectSingle(TRowViewModel model)
    {
        _grid?.SelectSingle(model.EffectiveKey);

        _grid?.Flush();
    }

    /// <summary>
    /// A row click: shift selects the range from the anchor (added to the selection with the
    /// command key), the command key toggles the row, a plain click selects it alone.
    /// </summary>
    public override void HandleRowSelection(IRowViewModel rowViewModel, bool controlOrCommand, bool shift)
    {
        // Clicks are ignored when row selection is turned off, when there is no grid yet, or when
        // the row isn't this grid's row type.
        if (!Settings.AllowRowSelection || _grid is null || rowViewModel is not TRowViewModel row) return;
        if (shift) _grid.SelectRange(row.EffectiveKey, controlOrCommand);
        else if (controlOrCommand) _grid.ToggleSelection(row.EffectiveKey);
        else _grid.SelectSingle(row.EffectiveKey);
    }

    public override string? ColumnHeaderForDtoProperty(string propertyName)
    {
        var column = _grid?.GetDisplayColumnForPropertyName(propertyName);
        return column?.ColumnHeader;
    }

    /// <summary>
    /// Throws on null. Before InitializeGrid, GetHeader finds no header and throws, so groups set
    /// before initialisation belong in PendingGroups.
    /// </summary>
    public void SetInitialGroupedColumns(params DisplayColumn<TModel, TKey>[] columns)
    {
        if (columns == null)
        {
            throw new ArgumentNullException(nameof(columns));
        }

        SetGroupedColumnsWithoutUpdating(columns);
        UpdateGrouping(initializeSources: false);
    }


    private void SetGroupedColumnsWithoutUpdating(IEnumerable<DisplayColumn<TModel, TKey>> columns)
    {
        // The flag only stops OnGroupedColumnsChanged from calling UpdateGrouping. It is reset in
        // finally, so an exception from GetHeader doesn't leave grouping updates switched off.
        _suppressGroupedColumnNotifications = true;
        try
        {
            _groupedColumns.Clear();
            foreach (var column in columns)
            {
                _groupedColumns.Add(GetHeader(column));
            }
        }
        finally
        {
            _suppressGroupedColumnNotifications = false;
        }
    }

    /// <summary>
    /// Replaces the sort completely. Columns without a header are skipped. Unlike ApplySortState
    /// and header clicks, it raises no configuration change. ApplySortDescriptors goes through Grid
    /// and so throws before InitializeGrid.
    /// </summary>
    public void SetInitialSort(params (DisplayColumn<TModel, TKey> Column, ListSortDirection Direction)[] sortDescriptors)
    {
        if (sortDescriptors == null)
        {
            throw new ArgumentNullException(nameof(sortDescriptors));
        }

        _sortDirections.Clear();
        _sortOrder.Clear();

        foreach (var (column, direction) in sortDescriptors)
        {
            if (_headersByColumn.TryGetValue(column, out var header))
            {
                _sortDirections[header] = direction;
                _sortOrder.Add(header);
            }
        }

        UpdateHeaderSortIndicators();
        ApplySortDescriptors();
    }

    public VirtualGridColumnHeaderViewModel<TModel, TKey> GetHeader(DisplayColumn<TModel, TKey> column)
    {
        if (!_headersByColumn.TryGetValue(column, out var header))
        {
            throw new InvalidOperationException($"No header registered for column '{column.ColumnHeader}' for type: {GetType().FullName}.");
        }

        return header;
    }


    public override void ClearVisibleColumns()
    {
        MutateVisibleColumns(() => _visibleColumns.Clear());
        OnConfigurationChanged();
    }

    /// <summary>
    /// Throws on null. The columns' order becomes the visible order, and columns that can't be
    /// shown are left out.
    /// </summary>
    public void SetVisibleColumns(IEnumerable<ColumnHeaderViewModel> headers)
    {
        if (headers == null)
        {
            throw new ArgumentNullException(nameof(headers));
        }

        MutateVisibleColumns(() =>
        {
            _visibleColumns.Clear();
            foreach (var column in headers.Where(h => h.CanBeShown))
            {
                _visibleColumns.Add(column);
            }
        });
        OnConfigurationChanged();
    }

    /// <summary>
    /// The added columns are appended after the current ones in a single batch with one refresh.
    /// </summary>
    public override void AddVisibleColumns(IEnumerable<ColumnHeaderViewModel> items)
    {
        MutateVisibleColumns(() =>
        {
            foreach (var item in items.Where(item => item.CanBeShown))
            {
                _visibleColumns.Add(item);
            }
        });
        OnConfigurationChanged();
    }

    /// <summary>
    /// Added outside MutateVisibleColumns, so OnVisibleColumnsChanged marks the column visible and
    /// refreshes right away.
    /// </summary>
    public override void AddVisibleColumn(ColumnHeaderViewModel column)
    {
        if (!column.CanBeShown)
        {
            return;
        }

        _visibleColumns.Add(column);
        OnConfigurationChanged();
    }

    public override void RemoveVisibleColumn(ColumnHeaderViewModel column)
    {
        if (!column.CanBeHidden)
        {
            return;
        }

        // Avoid removing the last column (guard against invalid states).
        if (_visibleColumns.Count <= 1)
        {
            return;
        }

        // A column not in the list is left alone, but the configuration-changed notification is
        // still raised.
        _visibleColumns.Remove(column);
        OnConfigurationChanged();
    }

    /// <summary>
    /// The generated AddGroupCommand backs the menu built in RefreshAvailableGroups. Adding to
    /// Groups fires OnGroupedColumnsChanged, which pushes the new grouping to the grid.
    /// </summary>
    [RelayCommand]
    private void AddGroup(ColumnHeaderViewModel? column)
    {
        if (column == null || !column.CanGroup || Groups.Contains(column))
        {
            return;
        }

        Groups.Add(column);
    }

    /// <summary>
    /// newIndex is a drop slot counted before the column is removed, so it is shifted left by one
    /// when the column moves right. For example, with [A,B,C,D], dropping A at slot 3 gives 2 and
    /// Move(0,2) yields [B,C,A,D]. Dropping B at slot 2 gives 1, which equals its current index, so
    /// nothing moves and false is returned.
    /// </summary>
    private bool MoveVisibleColumn(ColumnHeaderViewModel column, int newIndex)
    {
        var currentIndex = _visibleColumns.IndexOf(column);
        if (currentIndex < 0)
        {
            return false;
        }

        if (newIndex > currentIndex)
        {
            newIndex--;
        }

        if (currentIndex != newIndex)
        {
            _visibleColumns.Move(currentIndex, newIndex);
            OnConfigurationChanged();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any settings property change raises OnConfigurationChanged. Turning row selection off also
    /// clears the grid's current selection.
    /// </summary>
    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.UserCanGroupColumns))
        {
            RefreshAvailableGroups();
        }

        if (e.PropertyName == nameof(SettingsViewModel.AllowRowSelection) && !Settings.AllowRowSelection)
        {
            _grid?.ClearSelection();
        }
        
        OnConfigurationChanged();
    }

    private void OnResizeColumnsRequested(object? sender, EventArgs e)
    {
        AutoResizeColumns();
    }

    private bool _suppressGroupedColumnNotifications;
    private bool _suppressGroupLevelStateNotifications;
    /// <summary>
    /// Group level states are updated before the suppression check, so they match the grouped
    /// columns even during a silent replacement.
    /// </summary>
    private void OnGroupedColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateGroupLevelStates(e);

        if (_suppressGroupedColumnNotifications)
        {
            return;
        }

        UpdateGrouping();
    }

    private bool _suppressVisibleColumnRefresh;

    private void OnVisibleColumnsChanged(object? sender, NotifyCollectionChangedEventArgs change)
    {
        // Reset carries no OldItems, so every registered header is marked hidden first. The
        // headers still present are marked visible again by NewItems or by MutateVisibleColumns.
        if (change.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var header in _headersByColumn.Values)
            {
                header.IsVisible = false;
            }
        }

        if (change.OldItems is not null)
        {
            foreach (ColumnHeaderViewModel item in change.OldItems)
            {
                item.IsVisible = false;
            }
        }

        if (change.NewItems is not null)
        {
            foreach (ColumnHeaderViewModel item in change.NewItems)
            {
                item.IsVisible = true;
            }
        }

        if (!_suppressVisibleColumnRefresh)
        {
            RefreshVisibleColumns();
        }
    }

    /// <summary>
    /// Nested calls see the flag already set and only run their mutation, so the outermost call
    /// does one refresh. Afterwards, IsVisible is recomputed from the final contents: columns from
    /// the snapshot that are gone become hidden, and every column now present becomes visible. This
    /// covers a column that is cleared and re-added in the same batch. If the mutation throws, the
    /// flag is restored, but no refresh runs.
    /// </summary>
    private void MutateVisibleColumns(Action mutation)
    {
        var alreadySuppressed = _suppressVisibleColumnRefresh;
        var previousColumns = alreadySuppressed ? null : _visibleColumns.ToArray();

        _suppressVisibleColumnRefresh = true;
        try
        {
            mutation();
        }
        finally
        {
            _suppressVisibleColumnRefresh = alreadySuppressed;
        }

        if (!alreadySuppressed)
        {
            foreach (var old in previousColumns!)
            {
                if (!_visibleColumns.Contains(old))
                {
                    old.IsVisible = false;
                }
            }

            foreach (var column in _visibleColumns)
            {
                column.IsVisible = true;
            }

            RefreshVisibleColumns();
        }
    }

    private void RefreshVisibleColumns()
    {
        RefreshPresentation(rebuild: false);
    }

    /// <summary>
    /// Keeps one GroupLevelStateViewModel per grouped column, at the same index, and creates each
    /// state with its index as its level. A missing start index means appending for Add and
    /// starting at 0 for Remove and Replace.
    /// </summary>
    private void UpdateGroupLevelStates(NotifyCollectionChangedEventArgs change)
    {
        switch (change.Action)
        {
            case NotifyCollectionChangedAction.Add:
            {
                var startIndex = change.NewStartingIndex >= 0 ? change.NewStartingIndex : _groupLevelStates.Count;
                for (var i = 0; i < (change.NewItems?.Count ?? 0); i++)
                {
                    // For example, adding one column when two are grouped gives NewStartingIndex
                    // 2, so a level-2 state is inserted at index 2.
                    _groupLevelStates.Insert(startIndex + i, CreateGroupLevelState(startIndex + i));
                }
                break;
            }
            case NotifyCollectionChangedAction.Remove:
            {
                var startIndex = change.OldStartingIndex >= 0 ? change.OldStartingIndex : 0;
                for (var i = 0; i < (change.OldItems?.Count ?? 0) && startIndex < _groupLevelStates.Count; i++)
                {
                    RemoveGroupLevelStateAt(startIndex);
                }
                break;
            }
            case NotifyCollectionChangedAction.Replace:
            {
                var startIndex = change.OldStartingIndex >= 0 ? change.OldStartingIndex : 0;
                for (var i = 0; i < (change.OldItems?.Count ?? 0) && startIndex < _groupLevelStates.Count; i++)
                {
                    RemoveGroupLevelStateAt(startIndex);
                }
                for (var i = 0; i < (change.NewItems?.Count ?? 0); i++)
                {
                    _groupLevelStates.Insert(startIndex + i, CreateGroupLevelState(startIndex + i));
                }
                break;
            }
            case NotifyCollectionChangedAction.Move:
            {
                if (change.OldStartingIndex >= 0 && change.NewStartingIndex >= 0)
                {
                    _groupLevelStates.Move(change.OldStartingIndex, change.NewStartingIndex);
                }
                break;
            }
            // A reset, such as Groups.Clear, rebuilds the states from the current column count, so
            // they start out empty after a clear.
            case NotifyCollectionChangedAction.Reset:
            {
                ClearGroupLevelStates();
                for (var i = 0; i < _groupedColumns.Count; i++)
                {
                    _groupLevelStates.Add(CreateGroupLevelState(i));
                }
                break;
            }
        }
    }

    /// <summary>
    /// The handler attached here is removed only by RemoveGroupLevelStateAt and
    /// ClearGroupLevelStates, so states must be removed through them.
    /// </summary>
    private GroupLevelStateViewModel CreateGroupLevelState(int level)
    {
        var state = new GroupLevelStateViewModel(this, level);
        state.PropertyChanged += OnGroupLevelStatePropertyChanged;
        return state;
    }

    private void RemoveGroupLevelStateAt(int index)
    {
        var state = _groupLevelStates[index];
        state.PropertyChanged -= OnGroupLevelStatePropertyChanged;
        _groupLevelStates.RemoveAt(index);
    }

    private void ClearGroupLevelStates()
    {
        foreach (var state in _groupLevelStates)
        {
            state.PropertyChanged -= OnGroupLevelStatePropertyChanged;
        }
        _groupLevelStates.Clear();
    }

    private void OnGroupLevelStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to IsExpanded are forwarded.
        if (e.PropertyName != nameof(GroupLevelStateViewModel.IsExpanded))
        {
            return;
        }

        if (sender is GroupLevelStateViewModel state)
        {
            OnGroupExpandedStateChanged(state);
        }
    }

    /// <summary>
    /// The menu lists groupable columns that aren't already grouped, sorted by Name, each bound to
    /// AddGroupCommand with its header as parameter. The menu is left empty when users may not
    /// group columns.
    /// </summary>
    private void RefreshAvailableGroups()
    {
        AvailableGroups.Clear();

        if (!Settings.UserCanGroupColumns)
        {
            return;
        }

        var grouped = new HashSet<ColumnHeaderViewModel>(Groups);

        var candidates = _columnsById.Values
            .Where(x => x.CanGroup && !grouped.Contains(x))
            .OrderBy(x => x.Name);

        foreach (var header in candidates)
        {
            AvailableGroups.Add(new MenuItemViewModelImpl()
            {
                Header = header.Name,
                Command = AddGroupCommand,
                CommandParameter = header
            });
        }
    }

    /// <summary>
    /// Before a grid exists, only the menu is refreshed. Otherwise the grouped headers, in order
    /// with level 0 first, are converted to their columns and pushed to the grid; headers of
    /// another type or without a column are skipped.
    /// </summary>
    private void UpdateGrouping(bool initializeSources = false)
    {
        if (_grid is null)
        {
            RefreshAvailableGroups();
            return;
        }

        var columns = new List<DisplayColumn<TModel, TKey>>(_groupedColumns.Count);
        for (var index = 0; index < _groupedColumns.Count; index++)
        {
            if (_groupedColumns[index] is VirtualGridColumnHeaderViewModel<TModel, TKey> header)
            {
                if (header.Column is {} column)
                {
                    columns.Add(column);
                }
            }
        }

        _grid.SetGrouping(columns);

        if (initializeSources)
        {
            InitialiseSources();
        }
        else
        {
            ApplyConfiguration();
        }

        OnConfigurationChanged();
        RefreshAvailableGroups();
    }

    /// <summary>
    /// Raises HasPinnedColumns changed and then does a full presentation rebuild.
    /// </summary>
    private void ApplyConfiguration()
    {
        OnPropertyChanged(nameof(HasPinnedColumns));
        RefreshPresentation(rebuild: true);
    }

    /// <summary>
    /// Non-group rows and null are ignored. The toggle is scheduled on the main thread 1 ms later,
    /// so it runs after the current handler has returned.
    /// </summary>
    [RelayCommand]
    private void OnToggleGroupRequested(TRowViewModel? row)
    {
        if (row is null || !row.IsGroup)
        {
            return;
        }

        RxApp.MainThreadScheduler.ScheduleAsync(TimeSpan.FromMilliseconds(1), (scheduler, ct) =>
        {
            Grid.ToggleGroup(row.GroupPathKey);
            return Task.FromResult(Disposable.Empty);
        });
    }

    /// <summary>
    /// Each header is given OnHeaderSortRequested as its sort callback and shares this view model's
    /// Groups collection. It is registered under both its column and its Id.
    /// </summary>
    private VirtualGridColumnHeaderViewModel<TModel, TKey> RegisterHeader(DisplayColumn<TModel, TKey> column)
    {
        var settings = CreateColumnSettings(column);


        var header = new VirtualGridColumnHeaderViewModel<TModel, TKey>(column, OnHeaderSortRequested, settings);
        header.Attach(this);
        header.Groups = Groups;
        _headersByColumn[column] = header;
        _columnsById[header.Id] = header;
        return header;
    }

    /// <summary>
    /// Uses the column's own settings factory when it has one. The column's width is copied only if
    /// those settings have no width yet.
    /// </summary>
    private static StandardColumnSettingsViewModel CreateColumnSettings(DisplayColumn<TModel, TKey> column)
    {
        var settings = (StandardColumnSettingsViewModel?)column.CellSettingsFactory?.Invoke() ?? new StandardColumnSettingsViewModel();
        if (settings.ColumnWidth is null && column.ColumnWidth is { } width)
        {
            settings.ColumnWidth = width;
        }

        return settings;
    }

    private void InitializeSortState()
    {
        _sortDirections.Clear();
        _sortOrder.Clear();
        UpdateHeaderSortIndicators();
        ApplySortDescriptors();
    }

    /// <summary>
    /// Deferred onto the main thread 1 ms later. A click without append drops every other header. A
    /// null direction removes this header, and any other direction moves it to the end of the
    /// priority. For example, with [A asc, B desc], appending A desc gives [B desc, A desc], while
    /// a plain click on C asc gives [C asc].
    /// </summary>
    private void OnHeaderSortRequested(
        VirtualGridColumnHeaderViewModel<TModel, TKey> header,
        ListSortDirection? direction,
        bool append)
    {
        RxApp.MainThreadScheduler.ScheduleAsync(TimeSpan.FromMilliseconds(1), (scheduler, ct) =>
        {
            if (!append)
            {
                foreach (var item in _headersByColumn.Values)
                {
                    if (!ReferenceEquals(item, header))
                    {
                        _sortDirections.Remove(item);
                        _sortOrder.Remove(item);
                    }
                }
            }

            if (direction is null)
            {
                _sortDirections.Remove(header);
                _sortOrder.Remove(header);
            }
            else
            {
                _sortDirections[header] = direction.Value;
                _sortOrder.Remove(header);
                _sortOrder.Add(header);
            }

            UpdateHeaderSortIndicators();
            ApplySortDescriptors();
            OnConfigurationChanged();
            return Task.FromResult(Disposable.Empty);
        });
    }

    /// <summary>
    /// Headers that aren't sorted get a null SortDirection, so clearing the sort also clears every
    /// indicator.
    /// </summary>
    private void UpdateHeaderSortIndicators()
    {
        foreach (var kvp in _headersByColumn)
        {
            var header = kvp.Value;
            if (_sortDirections.TryGetValue(header, out var direction))
            {
                header.SortDirection = direction;
            }
            else
            {
                header.SortDirection = null;
            }
        }
    }

    /// <summary>
    /// An empty sort order still sends an empty descriptor set, so the grid drops its previous
    /// sort.
    /// </summary>
    private void ApplySortDescriptors()
    {
        if (_sortOrder.Count == 0)
        {
            Grid.SetSortDescriptors(Array.Empty<(DisplayColumn<TModel, TKey>, ListSortDirection)>());
            return;
        }

        var descriptors = new List<(DisplayColumn<TModel, TKey> Column, ListSortDirection Direction)>(_sortOrder.Count);
        foreach (var header in _sortOrder)
        {
            if (_sortDirections.TryGetValue(header, out var direction))
            {
                descriptors.Add((header.Column, direction));
            }
        }

        Grid.SetSortDescriptors(descriptors);
    }

    public override bool HasChooseColumnsHandler => ChooseColumnsHandler is not null;

    /// <summary>
    /// Requires ChooseColumnsHandler, as reported by HasChooseColumnsHandler. The handler's result
    /// order becomes the column order, and a null result is treated as empty, which hides every
    /// column.
    /// </summary>
    public override async Task ChooseColumnsAsync()
    {
        var availableHeaders = AllColumnHeaders;
        var visibleHeaders = VisibleColumns.OfType<ColumnHeaderViewModel>().ToList();

        var selected = await ChooseColumnsHandler!(availableHeaders, visibleHeaders);
        var ordered = (selected ?? Enumerable.Empty<ColumnHeaderViewModel>()).ToList();
        SetVisibleColumns(ordered);
    }
    
     /// <summary>
     /// Detaches the same handlers that InitializeGrid and the constructor attached before
     /// disposing the grid, then resets the counters.
     /// </summary>
     protected override void Dispose(bool disposing)
     {
         if (!disposing || _disposed) return;

         if (_grid is not null)
         {
             _grid.SelectionChanged -= OnGridSelectionChanged;
             _grid.Rows.PropertyChanged -= OnRowsPropertyChanged;
             _grid.GroupLevelStateChanged -= OnGridGroupLevelStateChanged;
             _grid.LeafCountChanged -= OnLeafCountChanged;
             _grid.ProjectionReady -= OnProjectionReady;
         }

         Settings.PropertyChanged -= OnSettingsChanged;
         Settings.ResizeColumnsRequested -= OnResizeColumnsRequested;
         _groupedColumns.CollectionChanged -= OnGroupedColumnsChanged;
         _visibleColumns.CollectionChanged -= OnVisibleColumnsChanged;

         ClearGroupLevelStates();

         _grid?.Dispose();

         LeafCount = 0;
         IsEmpty = false;

         base.Dispose(disposing);
     }
     
     /// <summary>
     /// Only groupable headers that belong to this grid are accepted. Headers that are already
     /// grouped are accepted too, so they can be reordered.
     /// </summary>
     private bool CanDropToGroups(object? item)
     {
         if (item is not ColumnHeaderViewModel header)
         {
             return false;
         }

         return header.CanGroup && ReferenceEquals(header.DataGrid, this);
     }

     /// <summary>
     /// Only headers that belong to this grid and are currently visible are accepted, so this
     /// target reorders columns but doesn't reveal hidden ones.
     /// </summary>
     private bool CanDropToColumns(object? item)
     {
         if (item is not ColumnHeaderViewModel header)
         {
             return false;
         }

         return ReferenceEquals(header.DataGrid, this) && _visibleColumns.Contains(header);
     }

     /// <summary>
     /// Unlike MoveVisibleColumn, the index is used directly as the target position. A grouped
     /// header is moved, or moved to the end when the index is out of range; for example, with
     /// [A,B,C], dropping A at 5 gives [B,C,A]. A new header is inserted or appended. Either way,
     /// the Groups change pushes the new grouping to the grid.
     /// </summary>
     private bool DropToGroups(object? item, int index)
     {
         if (item is not ColumnHeaderViewModel header || !header.CanGroup)
         {
             return false;
         }

         if (Groups.Contains(header))
         {
             var currentIndex = Groups.IndexOf(header);
             if (index >= 0 && index < Groups.Count)
             {
                 Groups.Move(currentIndex, index);
                 return true;
             }
             else
             {
                 Groups.Move(currentIndex, Groups.Count - 1);
                 return true;
             }
         }

         if (index >= 0 && index < Groups.Count)
         {
             Groups.Insert(index, header);
         }
         else
         {
             Groups.Add(header);
         }

         return true;
     }
     
     /// <summary>
     /// Returns true for any header, even when MoveVisibleColumn leaves the order unchanged.
     /// </summary>
     private bool DropToColumns(object? item, int index)
     {
         if (item is ColumnHeaderViewModel header)
         {
             MoveVisibleColumn(header, index);
             return true;
         }

         return false;
     }

     /// <summary>
     /// Expanding a level also expands every level above it, and collapsing one also collapses
     /// every level below it. For example, with three levels, collapsing level 1 sets levels 1 and
     /// 2 to collapsed. The changed level is pushed to the grid before the other levels are
     /// adjusted.
     /// </summary>
     private void OnGroupExpandedStateChanged(GroupLevelStateViewModel sender)
     {
         if (_suppressGroupLevelStateNotifications)
         {
             return;
         }

         _grid?.SetGroupLevelState(sender.Level, sender.IsExpanded);

         if (sender.IsExpanded)
         {
             for (var i = 0; i <= sender.Level && i < GroupStates.States.Count; i++)
             {
                 GroupStates.States[i].IsExpanded = true;
             }
         }
         else
         {
             for (var i = sender.Level; i < GroupStates.States.Count; i++)
             {
                 GroupStates.States[i].IsExpanded = false;
             }
         }
     }

     /// <summary>
     /// Mirrors a change coming from the grid into the level states. Suppression keeps
     /// OnGroupExpandedStateChanged from sending the same change back. With propagation, the same
     /// cascade rules apply; without it, only the one level changes, if it is in range.
     /// </summary>
     private void OnGridGroupLevelStateChanged(object? sender, GroupLevelStateChangedEventArgs e)
     {
         if (GroupStates.States.Count == 0)
         {
             return;
         }

         _suppressGroupLevelStateNotifications = true;
         try
         {
             if (e.PropagateToOtherLevels)
             {
                 if (e.IsExpanded)
                 {
                     for (var i = 0; i <= e.Level && i < GroupStates.States.Count; i++)
                     {
                         GroupStates.States[i].IsExpanded = true;
                     }
                 }
                 else
                 {
                     for (var i = e.Level; i < GroupStates.States.Count; i++)
                     {
                         GroupStates.States[i].IsExpanded = false;
                     }
                 }
             }
             else if (e.Level >= 0 && e.Level < GroupStates.States.Count)
             {
                 GroupStates.States[e.Level].IsExpanded = e.IsExpanded;
             }
         }
         finally
         {
             _suppressGroupLevelStateNotifications = false;
         }
     }

     /// <summary>
     /// The states' current flags become the grid's defaults. It does nothing when there are no
     /// grouped levels.
     /// </summary>
     private void ApplyGroupStatesToGridDefaults()
     {
         if (_grid is null || GroupStates.States.Count == 0)
         {
             return;
         }

         foreach (var state in GroupStates.States)
         {
             _grid.SetGroupLevelState(state.Level, state.IsExpanded);
         }
     }

     void IRaiseConfigurationChanged.RaiseConfigurationChanged()
     {
         OnConfigurationChanged();
     }
     
     /// <summary>
     /// Sets every visible column to automatic width and then rebuilds the presentation.
     /// </summary>
     private void AutoResizeColumns()
     {
         foreach (var header in VisibleColumns)
         {
             header.ColumnSettings.ColumnWidth = GridLength.Auto;
         }

         RefreshPresentation(rebuild: true);
     }

     /// <summary>
     /// The "Groups" target needs UserCanGroupColumns and the "Columns" target needs
     /// UserCanArrangeColumns; any other drop group is refused.
     /// </summary>
     bool IDragDropTarget.CanDrop(string dropGroup, object? item)
     {
         bool result = dropGroup switch
         {
             "Groups" when Settings.UserCanGroupColumns => CanDropToGroups(item) ,
             "Columns" when Settings.UserCanArrangeColumns => CanDropToColumns(item),
             _ => false
         };
         return result;
     }

     bool IDragDropTarget.DoDrop(string dropGroup, object? item, int index)
     {
         // The checks are repeated, so a drop that was never offered through CanDrop is still
         // refused.
         if (((IDragDropTarget)this).CanDrop(dropGroup, item) == false)
         {
             return false;
         }
         
         bool result = dropGroup switch
         {
            "Groups" => DropToGroups(item, index) ,
            "Columns" => DropToColumns(item, index),
            _ => false
         };
         return result;
     }

    /// <summary>
    /// Writes through the StreamWriter that ExportCsvAsync owns and disposes. The header line uses
    /// each column's ColumnHeader. Each row line is built from the values list alone, escaped by
    /// EscapeCsv and joined by commas in column order.
    /// </summary>
    private sealed class CsvExportWriter : IVirtualGridExportWriter<TModel, TKey>
    {
        private readonly StreamWriter _writer;

        public CsvExportWriter(StreamWriter writer)
        {
            _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        public Task WriteHeaderAsync(
            IReadOnlyList<DisplayColumn<TModel, TKey>> columns,
            CancellationToken cancellationToken = default)
        {
            var header = string.Join(",", columns.Select(c => EscapeCsv(c.ColumnHeader)));
            return _writer.WriteLineAsync(header);
        }

        public Task WriteRowAsync(
            RowPresentation<TModel, TKey> row,
            IReadOnlyList<DisplayColumn<TModel, TKey>> columns,
            IReadOnlyList<object?> values,
            CancellationToken cancellationToken = default)
        {
            var line = string.Join(",", values.Select(v => EscapeCsv(v)));
            return _writer.WriteLineAsync(line);
        }
    }
}
