/*
 * Hides cells in a main TreeDataGrid that sit behind expander content from pinned group cells, by
 * toggling an "overlapped" class on each affected CustomCellHost. Row and column events, viewport
 * changes and routed bounds notifications only record work: they set a full-pass flag or add rows
 * to a dirty set. The work runs on the next LayoutUpdated of either rows presenter, when positions
 * are settled. There, each group row compares the right edge of its pinned expander content
 * against the left edge of each realized cell. Two pairs of row/model maps let events raised in
 * the pinned grid reach the matching main-grid row.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using VirtualGrid.Avalonia.Behaviors;
using VirtualGrid.Avalonia.Views.DataGrid.Cells;
using VirtualGrid.Common;

namespace VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

public class HideOverlappedCellsBehavior : LegacyDisposingBehavior<TreeDataGrid>
{
    /// <summary>
    /// Last effective viewport of the main rows presenter; null until the first one arrives, and no
    /// processing pass runs while it is null.
    /// </summary>
    private Rect? _viewport = null;
    /// <summary>
    /// Set when every realized row must be re-evaluated; while it is set, single-row requests are
    /// ignored because the full pass covers them.
    /// </summary>
    private bool _invalidateRows = false;
    /// <summary>
    /// Guards ProcessInvalidateRows against re-entry and tells disposal that _processingRows is
    /// being enumerated.
    /// </summary>
    private bool _processing = false;

    /// <summary>
    /// Rows waiting for the next pass. This set and _processingRows are swapped at the start of
    /// each pass, so rows requested during a pass land in a fresh set.
    /// </summary>
    private HashSet<TreeDataGridRow> _dirtyRows = new(ReferenceEqualityComparer.Instance);
    private HashSet<TreeDataGridRow> _processingRows = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Model each main row had when prepared, paired with the reverse map, so a routed event from a
    /// pinned row can be resolved to the main row showing the same model.
    /// </summary>
    private readonly Dictionary<TreeDataGridRow, object?> _mainModelsByRow = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<object, TreeDataGridRow> _mainRowsByModel = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<TreeDataGridRow, object?> _pinnedModelsByRow = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<object, TreeDataGridRow> _pinnedRowsByModel = new(ReferenceEqualityComparer.Instance);

    private TreeDataGridRowsPresenter? _rowsPresenter = null;
    private TreeDataGrid? _pinnedTreeDataGrid = null;
    private TreeDataGridRowsPresenter? _pinnedRowsPresenter = null;
    private IColumns? _columns = null;
    private IColumns? _pinnedColumns = null;

    private IDisposable? _pinnedColumnsPropertySubscription = null;
    private bool _isAttached;
    private bool _pinnedRowMapBuilt;

    /// <summary>
    /// Counts of rows and cells evaluated by InvalidateRow, accumulated over the behavior's
    /// lifetime.
    /// </summary>
    internal long ReconciledRows { get; private set; }
    internal long ReconciledCells { get; private set; }

    public static readonly StyledProperty<TreeDataGrid?> PinnedTreeDataGridProperty =
        AvaloniaProperty.Register<HideOverlappedCellsBehavior, TreeDataGrid?>(nameof(PinnedTreeDataGrid));

    // Optional opt-in for cells whose main-grid child must define the checked boundary.
    public static readonly AttachedProperty<bool> IsOverlapBoundsSourceProperty =
        AvaloniaProperty.RegisterAttached<HideOverlappedCellsBehavior, Control, bool>("IsOverlapBoundsSource");

    public static bool GetIsOverlapBoundsSource(Control control)
    {
        return control.GetValue(IsOverlapBoundsSourceProperty);
    }

    public static void SetIsOverlapBoundsSource(Control control, bool value)
    {
        control.SetValue(IsOverlapBoundsSourceProperty, value);
    }

    [ResolveByName]
    public TreeDataGrid? PinnedTreeDataGrid
    {
        get => GetValue(PinnedTreeDataGridProperty);
        set => SetValue(PinnedTreeDataGridProperty, value);
    }

    /// <summary>
    /// Wires the main grid's events and subscriptions and registers one disposable that undoes
    /// them. The routed handlers listen on both tunnel and bubble so notifications raised by any
    /// descendant cell host reach this behavior.
    /// </summary>
    protected override void OnAttached(CompositeDisposable disposables)
    {
        _isAttached = true;
        
        if (AssociatedObject != null)
        {
            AssociatedObject.TemplateApplied += AssociatedObjectOnTemplateApplied;
            AssociatedObject.RowPrepared += AssociatedObjectOnRowPrepared;
            AssociatedObject.RowClearing += AssociatedObjectOnRowClearing;
            AssociatedObject.AddHandler(CustomExpanderCellHost.OverflowExtentChangedEvent, PinnedOverflowExtentChanged,
                RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
            AssociatedObject.AddHandler(CustomCellHost.OverlapBoundsChangedEvent, OverlapBoundsChanged,
                RoutingStrategies.Tunnel | RoutingStrategies.Bubble);

            UpdateRowsPresenterSubscription(AssociatedObject.RowsPresenter);
            UpdatePinnedTreeDataGridSubscription(PinnedTreeDataGrid);
            UpdateColumnsSubscription(AssociatedObject.Columns);
            disposables.Add(AssociatedObject.GetPropertyChangedObservable(TreeDataGrid.ColumnsProperty)
                .Subscribe(args => UpdateColumnsSubscription(args.GetNewValue<IColumns>())));

            // Teardown passes each subscription helper null, which unsubscribes and also requests
            // a full pass; the flag is then reset so no stale pass runs.
            disposables.Add(Disposable.Create(this, x =>
            {
                x._isAttached = false;
                x.UpdateRowsPresenterSubscription(null);
                x.UpdatePinnedTreeDataGridSubscription(null);
                x.UpdateColumnsSubscription(null);
                x._dirtyRows.Clear();
                // While a pass is enumerating _processingRows, clearing it here would break that
                // loop; the pass's finally block clears it instead.
                if(!x._processing)
                    x._processingRows.Clear();
                x._invalidateRows = false;
                x._viewport = null;
            
                if (x.AssociatedObject != null)
                {
                    x.AssociatedObject.TemplateApplied -= x.AssociatedObjectOnTemplateApplied;
                    x.AssociatedObject.RowPrepared -= x.AssociatedObjectOnRowPrepared;
                    x.AssociatedObject.RowClearing -= x.AssociatedObjectOnRowClearing;
                    x.AssociatedObject.RemoveHandler(CustomExpanderCellHost.OverflowExtentChangedEvent,
                        x.PinnedOverflowExtentChanged);
                    x.AssociatedObject.RemoveHandler(CustomCellHost.OverlapBoundsChangedEvent, x.OverlapBoundsChanged);
                }
            }));
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Before attachment OnAttached reads PinnedTreeDataGrid itself, so changes are only
        // followed once attached.
        if (_isAttached && change.Property == PinnedTreeDataGridProperty)
        {
            UpdatePinnedTreeDataGridSubscription(change.GetNewValue<TreeDataGrid?>());
        }
    }

    private void AssociatedObjectOnTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        if (AssociatedObject?.RowsPresenter is null) return;
        UpdateRowsPresenterSubscription(AssociatedObject.RowsPresenter);
    }

    private void PinnedTreeDataGridOnTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        UpdatePinnedRowsPresenterSubscription(_pinnedTreeDataGrid?.RowsPresenter);
    }
    
    /// <summary>
    /// Only horizontal movement or a width change triggers a full pass, since these shift cells
    /// relative to the pinned block. Vertical scrolling does not, because newly realized rows
    /// arrive through RowPrepared. Example: X moving from 0 to 0.005 is within the 0.01 tolerance
    /// and requests nothing. The first viewport always requests a full pass.
    /// </summary>
    private void AssociatedObjectOnEffectiveViewportChanged(object? sender, EffectiveViewportChangedEventArgs e)
    {
        var oldViewport = _viewport;
        _viewport = e.EffectiveViewport;

        if (oldViewport is null ||
            !AreClose(oldViewport.Value.X, e.EffectiveViewport.X) ||
            !AreClose(oldViewport.Value.Width, e.EffectiveViewport.Width))
        {
            RequestInvalidateRows();
        }
    }

    /// <summary>
    /// With no viewport yet, no single-row request is queued; the first viewport change requests a
    /// full pass that covers this row.
    /// </summary>
    private void AssociatedObjectOnRowPrepared(object? sender, TreeDataGridRowEventArgs e)
    {
        var row = e.Row;

        // Recycled containers may still carry the class; reset all cells first.
        ResetOverlappedClasses(row);
        TrackMainRow(row);

        // A container can be realized before the presenter has viewport/layout.
        if (_viewport != null)
        {
            RequestInvalidateRow(row);
        }
    }

    private void AssociatedObjectOnRowClearing(object? sender, TreeDataGridRowEventArgs e)
    {
        ResetOverlappedClasses(e.Row);
        ForgetMainRow(e.Row);
    }

    /// <summary>
    /// Non-group rows never show the overlap styling, so their cells are simply reset. Group rows
    /// compute the pinned right edge once and test every realized cell host against it.
    /// </summary>
    private void InvalidateRow(TreeDataGridRow row)
    {
        ReconciledRows++;

        if (row.Model is not IRowViewModel { IsGroup: true })
        {
            ResetOverlappedClasses(row);
            return;
        }

        var presenter = row.CellsPresenter;
        if (presenter is null)
            return;

        var pinnedContentRight = CalculatePinnedContentRight(row, presenter);
        foreach (var control in presenter.GetRealizedElements())
        {
            if (control is not CustomCellHost cellHost)
                continue;

            ReconciledCells++;
            var overlapped = IsOverlapped(cellHost, presenter, pinnedContentRight);

            // The class is only written when its state differs, leaving the class collection
            // untouched for unchanged cells.
            if (cellHost.Classes.Contains("overlapped") != overlapped)
                cellHost.Classes.Set("overlapped", overlapped);
        }
    }

    /// <summary>
    /// Returns true when the pinned block extends past the cell's left edge. Example: a pinned
    /// right edge of 120 and a cell left of 100 gives true. A right edge of negative infinity,
    /// meaning no pinned content, never overlaps.
    /// </summary>
    private static bool IsOverlapped(CustomCellHost cell, TreeDataGridCellsPresenter presenter,
        double pinnedContentRight)
    {
        var source = cell.OverlapBoundsSource;
        if (source is null)
        {
            // Without a bounds source the cell's own left edge is used, falling back to
            // Bounds.Left when the point cannot be translated.
            var cellLeft = cell.TranslatePoint(default, presenter)?.X ?? cell.Bounds.Left;
            return pinnedContentRight > cellLeft;
        }

        // A hidden or near-zero-size bounds source has nothing to hide, so the cell is never
        // marked in that case.
        if (!cell.IsOverlapBoundsSourceVisible ||
            source.Bounds.Width <= 0.01 ||
            source.Bounds.Height <= 0.01)
            return false;

        // If the source cannot be translated into the presenter's space, the cell is treated as
        // not overlapped.
        var sourceLeft = source.TranslatePoint(default, presenter)?.X;
        return sourceLeft is not null && pinnedContentRight > sourceLeft.Value;
    }

    /// <summary>
    /// Clears the dirty set because the full pass will visit every realized row anyway.
    /// </summary>
    private void RequestInvalidateRows()
    {
        _invalidateRows = true;
        _dirtyRows.Clear();
    }

    private void RequestInvalidateRow(TreeDataGridRow row)
    {
        // Rows without a model are skipped; they would also fail the model check during
        // processing.
        if (!_invalidateRows && row.Model is not null)
            _dirtyRows.Add(row);
    }

    /// <summary>
    /// Forgetting first removes any mapping left from a recycled container's previous model before
    /// the current one is recorded.
    /// </summary>
    private void TrackMainRow(TreeDataGridRow row)
    {
        ForgetMainRow(row);
        if (row.Model is { } model)
        {
            _mainModelsByRow[row] = model;
            _mainRowsByModel[model] = row;
        }
    }

    private void ForgetMainRow(TreeDataGridRow row)
    {
        _dirtyRows.Remove(row);

        // The reverse entry is removed only if it still points to this row, because another
        // container may have been mapped to the same model since.
        if (_mainModelsByRow.Remove(row, out var model) &&
            _mainRowsByModel.TryGetValue(model!, out var mappedRow) &&
            ReferenceEquals(mappedRow, row))
        {
            _mainRowsByModel.Remove(model!);
        }
    }

    /// <summary>
    /// The model stored at preparation is preferred over the current Model, so a row whose model
    /// has changed still reaches the main row it was paired with.
    /// </summary>
    private void InvalidateMainForPinnedRow(TreeDataGridRow row)
    {
        var model = _pinnedModelsByRow.GetValueOrDefault(row) ?? row.Model;
        if (model is not null && _mainRowsByModel.TryGetValue(model, out var mainRow))
            RequestInvalidateRow(mainRow);
    }

    /// <summary>
    /// Resolves the row that raised a routed notification. With no enclosing row everything is
    /// invalidated; a tracked main row invalidates itself; any other row is treated as a pinned row
    /// and mapped to its main row by model.
    /// </summary>
    private void RequestInvalidateSource(RoutedEventArgs e)
    {
        var row = e.Source as TreeDataGridRow ?? (e.Source as Visual)?.FindAncestorOfType<TreeDataGridRow>();
        if (row is null)
        {
            RequestInvalidateRows();
            return;
        }

        if (_mainModelsByRow.ContainsKey(row))
        {
            RequestInvalidateRow(row);
        }
        else
        {
            InvalidateMainForPinnedRow(row);
        }
    }

    private void ProcessInvalidateRows()
    {
        // The pass is skipped while already running, when nothing is pending, or before the
        // presenter and viewport exist.
        if (_processing || ((!_invalidateRows && _dirtyRows.Count == 0) ||
            AssociatedObject?.RowsPresenter is null ||
            _viewport is null))
            return;

        _processing = true;
        var invalidateAll = _invalidateRows;
        _invalidateRows = false;

        // Rows realized during this pass request another pass.
        var pendingRows = _dirtyRows;
        // After the swap, _dirtyRows is the set emptied at the end of the previous pass, and
        // _processingRows holds this pass's requests.
        var rows = _processingRows;
        _processingRows = pendingRows;
        _dirtyRows = rows;
        // The pinned model-to-row lookup is rebuilt lazily once per pass, because pinned rows may
        // have been recycled since the last one.
        _pinnedRowMapBuilt = false;
        _pinnedRowsByModel.Clear();

        try
        {
            // A full pass only evaluates CustomTreeDataGridRow containers.
            if (invalidateAll)
            {
                foreach (var control in AssociatedObject.RowsPresenter.GetRealizedElements())
                {
                    if (control is CustomTreeDataGridRow row)
                        InvalidateRow(row);
                }
            }
            else
            {
                // A queued row is evaluated only if it is still tracked and still shows the model
                // it was tracked with; recycled or cleared containers drop out here.
                foreach (var row in _processingRows)
                {
                    if (_mainModelsByRow.TryGetValue(row, out var model) && model == row.Model)
                        InvalidateRow(row);
                }
            }
        }
        finally
        {
            // Runs even if evaluation throws, so a failure cannot leave _processing set and block
            // every later pass.
            _processingRows.Clear();
            _pinnedRowsByModel.Clear();
            _processing = false;
        }
    }

    /// <summary>
    /// Moves the viewport and layout handlers to the new presenter. Row maps are rebuilt from its
    /// realized rows because entries from the old presenter no longer apply.
    /// </summary>
    private void UpdateRowsPresenterSubscription(TreeDataGridRowsPresenter? rowsPresenter)
    {
        if (_rowsPresenter == rowsPresenter)
            return;

        if (_rowsPresenter is not null)
        {
            _rowsPresenter.EffectiveViewportChanged -= AssociatedObjectOnEffectiveViewportChanged;
            _rowsPresenter.LayoutUpdated -= RowsPresenterOnLayoutUpdated;
        }

        _rowsPresenter = rowsPresenter;
        _mainModelsByRow.Clear();
        _mainRowsByModel.Clear();
        _dirtyRows.Clear();

        if (_rowsPresenter is not null)
        {
            _rowsPresenter.EffectiveViewportChanged += AssociatedObjectOnEffectiveViewportChanged;
            _rowsPresenter.LayoutUpdated += RowsPresenterOnLayoutUpdated;

            foreach (var control in _rowsPresenter.GetRealizedElements())
            {
                if (control is TreeDataGridRow row)
                    TrackMainRow(row);
            }
        }

        // A new presenter, or none, always requests a full pass.
        RequestInvalidateRows();
    }

    /// <summary>
    /// Any column layout or collection change can move cells horizontally, so both lead to a full
    /// pass.
    /// </summary>
    private void UpdateColumnsSubscription(IColumns? columns)
    {
        if (_columns == columns)
            return;

        if (_columns is not null)
        {
            _columns.LayoutInvalidated -= ColumnsOnLayoutInvalidated;
            ((INotifyCollectionChanged)_columns).CollectionChanged -= ColumnsOnCollectionChanged;
        }

        _columns = columns;

        if (_columns is not null)
        {
            _columns.LayoutInvalidated += ColumnsOnLayoutInvalidated;
            ((INotifyCollectionChanged)_columns).CollectionChanged += ColumnsOnCollectionChanged;
        }

        RequestInvalidateRows();
    }

    private void ColumnsOnLayoutInvalidated(object? sender, EventArgs e)
    {
        RequestInvalidateRows();
    }

    private void ColumnsOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RequestInvalidateRows();
    }

    /// <summary>
    /// Both LayoutUpdated handlers drive processing, so a layout change in either grid flushes
    /// pending requests.
    /// </summary>
    private void RowsPresenterOnLayoutUpdated(object? sender, EventArgs e)
    {
        ProcessInvalidateRows();
    }

    private void PinnedRowsPresenterOnLayoutUpdated(object? sender, EventArgs e)
    {
        ProcessInvalidateRows();
    }

    /// <summary>
    /// The pinned row's model is recorded before the main row is requested, so the lookup can find
    /// it.
    /// </summary>
    private void PinnedTreeDataGridOnRowPrepared(object? sender, TreeDataGridRowEventArgs e)
    {
        if (e.Row.Model is { } model)
            _pinnedModelsByRow[e.Row] = model;

        InvalidateMainForPinnedRow(e.Row);
    }

    private void PinnedTreeDataGridOnRowClearing(object? sender, TreeDataGridRowEventArgs e)
    {
        // The main row is requested before the pinned entry is removed, because the lookup prefers
        // the stored model.
        InvalidateMainForPinnedRow(e.Row);
        _pinnedModelsByRow.Remove(e.Row);
    }

    private void PinnedOverflowExtentChanged(object? sender, RoutedEventArgs e)
    {
        RequestInvalidateSource(e);
    }
    
    private void OverlapBoundsChanged(object? sender, RoutedEventArgs e)
    {
        RequestInvalidateSource(e);
    }

    /// <summary>
    /// Calling with the grid already held only refreshes its presenter and columns, which may have
    /// changed after a template was applied. Otherwise every handler on the old grid is removed
    /// before the new grid is wired.
    /// </summary>
    private void UpdatePinnedTreeDataGridSubscription(TreeDataGrid? treeDataGrid)
    {
        if (_pinnedTreeDataGrid == treeDataGrid)
        {
            UpdatePinnedRowsPresenterSubscription(treeDataGrid?.RowsPresenter);
            UpdatePinnedColumnsSubscription(treeDataGrid?.Columns);
            return;
        }

        if (_pinnedTreeDataGrid is not null)
        {
            _pinnedTreeDataGrid.TemplateApplied -= PinnedTreeDataGridOnTemplateApplied;
            _pinnedTreeDataGrid.RowPrepared -= PinnedTreeDataGridOnRowPrepared;
            _pinnedTreeDataGrid.RowClearing -= PinnedTreeDataGridOnRowClearing;
            _pinnedTreeDataGrid.RemoveHandler(CustomExpanderCellHost.OverflowExtentChangedEvent,
                PinnedOverflowExtentChanged);
        }

        // The property subscription goes before the columns are cleared, so no observable callback
        // can re-subscribe the old grid's columns.
        _pinnedColumnsPropertySubscription?.Dispose();
        _pinnedColumnsPropertySubscription = null;
        UpdatePinnedColumnsSubscription(null);
        UpdatePinnedRowsPresenterSubscription(null);

        _pinnedTreeDataGrid = treeDataGrid;

        if (_pinnedTreeDataGrid is not null)
        {
            _pinnedTreeDataGrid.TemplateApplied += PinnedTreeDataGridOnTemplateApplied;
            _pinnedTreeDataGrid.RowPrepared += PinnedTreeDataGridOnRowPrepared;
            _pinnedTreeDataGrid.RowClearing += PinnedTreeDataGridOnRowClearing;
            _pinnedTreeDataGrid.AddHandler(CustomExpanderCellHost.OverflowExtentChangedEvent, PinnedOverflowExtentChanged,
                RoutingStrategies.Tunnel | RoutingStrategies.Bubble);

            UpdatePinnedRowsPresenterSubscription(_pinnedTreeDataGrid.RowsPresenter);
            UpdatePinnedColumnsSubscription(_pinnedTreeDataGrid.Columns);
            
            // Follows later replacements of the pinned grid's Columns collection.
            _pinnedColumnsPropertySubscription = _pinnedTreeDataGrid.GetPropertyChangedObservable(TreeDataGrid.ColumnsProperty)
                .Subscribe(args => UpdatePinnedColumnsSubscription(args.GetNewValue<IColumns>()));
        }

        RequestInvalidateRows();
    }

    private void UpdatePinnedColumnsSubscription(IColumns? columns)
    {
        if (_pinnedColumns == columns)
            return;

        if (_pinnedColumns is not null)
        {
            _pinnedColumns.LayoutInvalidated -= PinnedColumnsOnLayoutInvalidated;
            ((INotifyCollectionChanged)_pinnedColumns).CollectionChanged -= PinnedColumnsOnCollectionChanged;
        }

        _pinnedColumns = columns;

        if (_pinnedColumns is not null)
        {
            _pinnedColumns.LayoutInvalidated += PinnedColumnsOnLayoutInvalidated;
            ((INotifyCollectionChanged)_pinnedColumns).CollectionChanged += PinnedColumnsOnCollectionChanged;
        }

        RequestInvalidateRows();
    }

    private void PinnedColumnsOnLayoutInvalidated(object? sender, EventArgs e)
    {
        RequestInvalidateRows();
    }

    private void PinnedColumnsOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RequestInvalidateRows();
    }

    /// <summary>
    /// Pinned model entries belong to the old presenter's rows, so they are rebuilt from the new
    /// presenter's realized rows.
    /// </summary>
    private void UpdatePinnedRowsPresenterSubscription(TreeDataGridRowsPresenter? rowsPresenter)
    {
        if (_pinnedRowsPresenter == rowsPresenter)
            return;

        if (_pinnedRowsPresenter is not null)
        {
            _pinnedRowsPresenter.LayoutUpdated -= PinnedRowsPresenterOnLayoutUpdated;
        }

        _pinnedRowsPresenter = rowsPresenter;
        _pinnedModelsByRow.Clear();

        if (_pinnedRowsPresenter is not null)
        {
            _pinnedRowsPresenter.LayoutUpdated += PinnedRowsPresenterOnLayoutUpdated;

            foreach (var control in _pinnedRowsPresenter.GetRealizedElements())
            {
                if (control is TreeDataGridRow row && row.Model is { } model)
                    _pinnedModelsByRow[row] = model;
            }
        }

        RequestInvalidateRows();
    }

    /// <summary>
    /// Returns the right edge, in the main cells presenter's coordinates, of the pinned content
    /// covering this row, or negative infinity when there is none. An expander shown in the row's
    /// own pinned layer wins. Otherwise the pinned grid's row is looked up by index.
    /// </summary>
    private double CalculatePinnedContentRight(TreeDataGridRow mainRow, TreeDataGridCellsPresenter mainPresenter)
    {
        // Prefer the expander host in the row's own pinned layer.
        if (mainRow is CustomTreeDataGridRow { PinnedGroupCellLayer.ExpanderCell: { ShowExpander: true } expanderCell })
            return GetVisibleRight(expanderCell, mainPresenter);

        // Otherwise resolve the pinned grid's row by index, falling back to a lookup by model.
        if (PinnedTreeDataGrid?.RowsPresenter is null || mainRow.RowIndex < 0)
            return double.NegativeInfinity;

        var pinnedRow = PinnedTreeDataGrid.TryGetRow(mainRow.RowIndex);
        // If the row at the same index shows a different model, the two grids are not aligned, so
        // the pinned row is found by model instead.
        if (!ReferenceEquals(mainRow.Model, pinnedRow?.Model))
        {
            // The model-to-row map is built at most once per pass, on first need; TryAdd keeps the
            // first realized row for a duplicated model.
            if (!_pinnedRowMapBuilt)
            {
                foreach (var control in PinnedTreeDataGrid.RowsPresenter.GetRealizedElements())
                {
                    if (control is TreeDataGridRow row && row.Model is not null)
                        _pinnedRowsByModel.TryAdd(row.Model, row);
                }

                _pinnedRowMapBuilt = true;
            }

            pinnedRow = mainRow.Model is not null ? _pinnedRowsByModel.GetValueOrDefault(mainRow.Model) : null;
        }

        // No matching pinned row, or one without a cells presenter, means nothing overlaps.
        if (pinnedRow?.CellsPresenter is null)
            return double.NegativeInfinity;

        // Several expander hosts may be realized in the pinned row.
        // The greatest right edge is the complete protected block.
        var pinnedContentRight = double.NegativeInfinity;
        // Only hosts that show an expander contribute; if none do, the result stays negative
        // infinity.
        foreach (var control in pinnedRow.CellsPresenter.GetRealizedElements())
        {
            if (control is CustomExpanderCellHost { ShowExpander: true } lockedCell)
                pinnedContentRight = Math.Max(pinnedContentRight,
                    GetVisibleRight(lockedCell, mainPresenter));
        }

        return pinnedContentRight;
    }

    /// <summary>
    /// Extends the host's right edge by any visible overflow content. Example: a host ending at 80
    /// whose overflow child ends at 140 yields 140. Children that are not Controls are always
    /// counted.
    /// </summary>
    private static double GetVisibleRight(CustomExpanderCellHost host, Visual relativeTo)
    {
        var contentRight = GetRight(host, relativeTo);
        if (host.OverflowContent is { IsVisible: true } overflowContent)
        {
            foreach (var child in overflowContent.GetVisualChildren())
            {
                if (child is not Control || child.IsVisible)
                {
                    contentRight = Math.Max(contentRight, GetRight(child, relativeTo));
                }
            }
        }

        return contentRight;
    }

    private static double GetRight(Visual visual, Visual relativeTo)
    {
        // Translates the top-right corner into relativeTo's space; when no translation is
        // possible, negative infinity is returned so the visual never widens a maximum.
        var topRight = visual.TranslatePoint(new Point(visual.Bounds.Width, 0), relativeTo);
        return topRight?.X ?? double.NegativeInfinity;
    }

    /// <summary>
    /// Removes the class from every realized cell host; used for recycled, cleared and non-group
    /// rows.
    /// </summary>
    private void ResetOverlappedClasses(TreeDataGridRow row)
    {
        var presenter = row.CellsPresenter;
        if (presenter is null)
            return;

        foreach (var control in presenter.GetRealizedElements())
        {
            if (control is CustomCellHost cellHost && cellHost.Classes.Contains("overlapped"))
            {
                cellHost.Classes.Remove("overlapped");
            }
        }
    }

    /// <summary>
    /// Treats coordinates within 0.01 as equal, so sub-pixel jitter in the viewport does not
    /// trigger full passes.
    /// </summary>
    private static bool AreClose(double left, double right)
    {
        return Math.Abs(left - right) < 0.01;
    }
}
