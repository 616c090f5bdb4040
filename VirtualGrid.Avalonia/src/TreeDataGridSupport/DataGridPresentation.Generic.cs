/*
 * Builds and maintains the TreeDataGrid sources for a VirtualGrid data grid view model. A main
 * flat source holds the visible columns. When the model has groups, a second pinned source holds
 * one expander column per group column and is wrapped in its own presentation. Model events drive
 * the updates: PresentationChanged either rebuilds every source or reorders the main source's
 * columns in place, and ConfigurationChanged pushes stored widths into the columns, while column
 * Width changes flow back into the column settings, with a flag keeping the two paths from feeding
 * each other. Column creation goes through visitors so each column's value type reaches the
 * generic factories, and a cell factory registered under one presentation key turns each generated
 * column into a cell column.
 */
using System.ComponentModel;
using Avalonia.Controls.Presentation;
using Avalonia.Media;
using TreeDataGridCore;
using TreeDataGridCore.Models;
using VirtualGrid.Avalonia.TreeDataGridSupport.Columns;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnPresentations;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using GridLength = TreeDataGridCore.GridLength;
using GridUnitType = TreeDataGridCore.GridUnitType;

namespace VirtualGrid.Avalonia.TreeDataGridSupport;

/// <summary>
/// Maps a VirtualGrid view model to a TreeDataGrid presentation:
/// the upstream rows become the tree's items and visible columns are generated from
/// the current configuration.
/// </summary>
public sealed class DataGridPresentation<TModel, TKey, TRowViewModel> : DataGridPresentation
    where TModel : class
    where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
{
    private readonly DataGridViewModel<TModel, TKey, TRowViewModel> _model;
    private readonly CellFactoryVisitor _cellFactory;
    /// <summary>
    /// Cached delegate reused for every subscribe and unsubscribe on the main source's columns.
    /// </summary>
    private readonly PropertyChangedEventHandler _columnWidthChanged;
    private readonly TreeDataGridPresentationOptions<TRowViewModel> _options;
    /// <summary>
    /// Main source, null until the model is initialized and again after disposal.
    /// </summary>
    private FlatTreeDataGridSource<TRowViewModel>? _treeSource;
    /// <summary>
    /// Both pinned fields stay null when the model has no groups or no group yields a column.
    /// </summary>
    private TreeDataGridPresentation? _pinnedPresentation;
    private FlatTreeDataGridSource<TRowViewModel>? _pinnedSource;
    /// <summary>
    /// Three visitors: one for the main columns, one for pinned columns, and one for the last
    /// pinned column, which gets Auto width instead of 20 pixels.
    /// </summary>
    private readonly ColumnFactoryVisitor _columnFactoryVisitor;
    private readonly ColumnFactoryVisitor _pinnedColumnFactoryVisitor;
    private readonly ColumnFactoryVisitor _lastPinnedColumnFactoryVisitor;
    /// <summary>
    /// Registered with the cell factory in the options and stamped on every column by CreateColumn,
    /// which links the generated columns to that factory.
    /// </summary>
    private const string PresentationKey = "VirtualGrid";
    /// <summary>
    /// Set while ConfigurationChanged assigns widths, so the resulting Width notifications are not
    /// written back into the settings.
    /// </summary>
    private bool _synchronizingWidths;
    private bool _disposed;

    /// <summary>
    /// The options configuring the underlying TreeDataGrid presentation.
    /// </summary>
    public override ITreeDataGridPresentationOptions Options => _options;

    /// <summary>
    /// While the model has updates suspended, all three exposed sources read as null, but the
    /// stored fields are kept.
    /// </summary>
    public override TreeDataGridPresentation? PinnedPresentation =>
        _model.UpdatesSuspended ? null : _pinnedPresentation;

    public override ITreeDataGridSource? TreeSource =>
        _model.UpdatesSuspended ? null : _treeSource;

    public override ITreeDataGridSource? PinnedSource =>
        _model.UpdatesSuspended ? null : _pinnedSource;

    /// <summary>
    /// The visitors and the cell factory must exist before the first OnPresentationChanged call,
    /// because a rebuild creates columns through them at once.
    /// </summary>
    public DataGridPresentation(
        DataGridViewModel<TModel, TKey, TRowViewModel> model)
    {
        _model = model;
        _cellFactory = new CellFactoryVisitor();
        _columnWidthChanged = OnColumnWidthChanged;
        _options = new TreeDataGridPresentationOptions<TRowViewModel>();
        _options.Columns.Add(
            PresentationKey,
            column => column.Accept(_cellFactory));
        _columnFactoryVisitor = new ColumnFactoryVisitor(this, isPinned: false, isLast: false);
        _pinnedColumnFactoryVisitor = new ColumnFactoryVisitor(this, isPinned: true, isLast: false);
        _lastPinnedColumnFactoryVisitor = new ColumnFactoryVisitor(this, isPinned: true, isLast: true);

        _model.PresentationChanged += OnPresentationChanged;
        _model.ConfigurationChanged += OnConfigurationChanged;
        // If the model is not yet initialized, this call does nothing, and the sources are built
        // on a later PresentationChanged.
        OnPresentationChanged(model, rebuild: true);
    }

    private void OnPresentationChanged(object? sender, bool rebuild)
    {
        // Disposal of the model tears this presentation down, even if it has not been disposed
        // yet.
        if (_model.IsDisposed)
        {
            Dispose();
            return;
        }

        if (_disposed || !_model.IsInitialized)
        {
            return;
        }

        // A full rebuild also happens the first time round, when no main source exists yet.
        if (rebuild || _treeSource == null)
        {
            var oldSource = _treeSource;
            // Only the main columns carry the width handler, so the pinned columns need no
            // unsubscribe.
            UnsubscribeColumnWidths(oldSource);
            var oldPinnedSource = _pinnedSource;
            var oldPinnedPresentation = _pinnedPresentation;
            _treeSource = CreateMainSource(_model.Rows);
            AddVisibleColumnsToSource(_treeSource);

            _pinnedSource = CreatePinnedSource(_model.Rows);
            _pinnedPresentation = _pinnedSource is null
                ? null
                : TreeDataGridPresentation.Create(_pinnedSource, _options);

            // The new sources are published before the old ones are disposed, so bound views
            // switch over before the old objects go away.
            OnPropertyChanged(nameof(TreeSource));
            OnPropertyChanged(nameof(PinnedSource));
            OnPropertyChanged(nameof(PinnedPresentation));

            oldPinnedPresentation?.Dispose();
            oldSource?.Dispose();
            oldPinnedSource?.Dispose();
        }
        else
        {
            // Reuses the existing main source and only realigns its columns with VisibleColumns,
            // leaving the pinned source as it is.
            SynchronizeVisibleColumns(_treeSource);
            OnPropertyChanged(nameof(TreeSource));
            OnPropertyChanged(nameof(PinnedSource));
            OnPropertyChanged(nameof(PinnedPresentation));
        }
    }

    /// <summary>
    /// Repeated calls return early. Listeners are told the sources are null before the old objects
    /// are disposed.
    /// </summary>
    public override void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _model.PresentationChanged -= OnPresentationChanged;
        _model.ConfigurationChanged -= OnConfigurationChanged;
        UnsubscribeColumnWidths(_treeSource);

        var oldSource = _treeSource;
        var oldPinnedSource = _pinnedSource;
        var oldPinnedPresentation = _pinnedPresentation;
        _treeSource = null;
        _pinnedSource = null;
        _pinnedPresentation = null;

        OnPropertyChanged(nameof(TreeSource));
        OnPropertyChanged(nameof(PinnedSource));
        OnPropertyChanged(nameof(PinnedPresentation));
        oldPinnedPresentation?.Dispose();
        oldSource?.Dispose();
        oldPinnedSource?.Dispose();
    }

    private FlatTreeDataGridSource<TRowViewModel> CreateMainSource(
        VirtualizingRowCollection<TModel, TKey, TRowViewModel> rows)
    {
        // Wraps the model's virtualized rows directly, so rows are shared between the main and
        // pinned sources.
        return new FlatTreeDataGridSource<TRowViewModel>(rows)
        {
            Selection = null!,
        };
    }

    /// <summary>
    /// Adds one column per group whose header is a VirtualGrid header with a non-null Column. The
    /// last flag follows the group's position: with three groups, indexes 0 and 1 get 20-pixel
    /// columns and index 2 gets Auto.
    /// </summary>
    private FlatTreeDataGridSource<TRowViewModel>? CreatePinnedSource(
        VirtualizingRowCollection<TModel, TKey, TRowViewModel> rows)
    {
        if (_model.Groups.Count == 0)
        {
            return null;
        }

        var source = new FlatTreeDataGridSource<TRowViewModel>(rows)
        {
            Selection = null!,
        };
        for (var i = 0; i < _model.Groups.Count; i++)
        {
            if (_model.Groups[i] is not VirtualGridColumnHeaderViewModel<TModel, TKey> { Column: { } column })
            {
                continue;
            }

            var pinnedColumn = CreatePinnedColumn(column, i == _model.Groups.Count - 1);
            if (pinnedColumn is not null)
            {
                source.Columns.Add(pinnedColumn);
            }
        }

        if (source.Columns.Count > 0)
        {
            return source;
        }

        // A source with no columns is discarded, which also leaves PinnedPresentation null.
        source.Dispose();
        return null;
    }

    private void AddVisibleColumnsToSource(FlatTreeDataGridSource<TRowViewModel> source)
    {
        SynchronizeVisibleColumns(source);
    }

    /// <summary>
    /// Walks VisibleColumns with a cursor and keeps matching existing columns. Suppose the columns
    /// are [A,B,C] and the visible headers are [B,D]. B is moved from 1 to 0, giving [B,A,C] with
    /// cursor 1. D is created and inserted at 1, giving [B,D,A,C] with cursor 2. Then the tail loop
    /// removes C and then A.
    /// </summary>
    private void SynchronizeVisibleColumns(FlatTreeDataGridSource<TRowViewModel> source)
    {
        int index = 0;
        foreach (var header in _model.VisibleColumns)
        {
            // Headers are matched with ==, so a column is reused only when it carries the very
            // header object the model lists.
            if (index < source.Columns.Count && source.Columns[index].Header == header)
            {
                index++;
                continue;
            }

            // The search starts after the cursor because every position before it is already
            // settled.
            var existing = -1;
            for (int i = index + 1; i < source.Columns.Count; i++)
            {
                if (source.Columns[i].Header == header)
                {
                    existing = i;
                    break;
                }
            }

            if (existing >= 0)
            {
                source.Columns.Move(existing, index);
                index++;
                continue;
            }

            // When no column can be built (the header is not a VirtualGrid header, or it has no
            // accessor), the header is skipped and the cursor does not advance.
            var column = CreateGeneratedColumn(GetColumnByHeader(header));
            if (column is not null)
            {
                column.PropertyChanged += _columnWidthChanged;
                source.Columns.Insert(index, column);
                index++;
            }
        }

        // Whatever lies past the cursor is no longer visible. It is removed from the end and
        // unsubscribed first, so removed columns stop writing widths.
        while (source.Columns.Count > index)
        {
            var column = source.Columns[source.Columns.Count - 1];
            column.PropertyChanged -= _columnWidthChanged;
            source.Columns.RemoveAt(source.Columns.Count - 1);
        }
    }

    /// <summary>
    /// Copies a column's new Width into its header settings. The unit is converted by a numeric
    /// enum cast, so the two GridUnitType enums map by value.
    /// </summary>
    private void OnColumnWidthChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_disposed || _synchronizingWidths || e.PropertyName != nameof(IColumn.Width))
        {
            return;
        }

        if (sender is IColumn column && column.Header is ColumnHeaderViewModel header)
        {
            header.ColumnSettings.ColumnWidth = new VirtualGrid.Common.GridLength(column.Width.Value, (VirtualGrid.Common.GridUnitType)column.Width.GridUnitType);
        }
    }

    /// <summary>
    /// Reapplies widths from the settings, falling back to each column's default, to the main
    /// source's columns only. Pinned column widths are left untouched.
    /// </summary>
    private void OnConfigurationChanged(object? sender, EventArgs e)
    {
        if (_disposed || _synchronizingWidths || _treeSource is null)
        {
            return;
        }

        _synchronizingWidths = true;
        try
        {
            for (int i = 0; i < _treeSource.Columns.Count; i++)
            {
                var column = _treeSource.Columns[i];
                if (column.Header is VirtualGridColumnHeaderViewModel<TModel, TKey> header)
                {
                    column.Width = ResolveColumnWidth(
                        header.ColumnSettings.ColumnWidth,
                        header.Column.ColumnWidth);
                }
            }
        }
        finally
        {
            // Cleared in finally so that an exception while setting a width does not leave
            // write-back permanently disabled.
            _synchronizingWidths = false;
        }
    }

    private void UnsubscribeColumnWidths(
        FlatTreeDataGridSource<TRowViewModel>? source)
    {
        if (source is null)
        {
            return;
        }

        for (int i = 0; i < source.Columns.Count; i++)
        {
            source.Columns[i].PropertyChanged -= _columnWidthChanged;
        }
    }

    private DisplayColumn<TModel, TKey>? GetColumnByHeader(
        ColumnHeaderViewModel header)
    {
        // Returns null for any other header type, which makes CreateGeneratedColumn return null
        // too.
        return (header as VirtualGridColumnHeaderViewModel<TModel, TKey>)?.Column;
    }

    private IColumn<TRowViewModel>? CreateGeneratedColumn(DisplayColumn<TModel, TKey>? column)
    {
        return column?.Accept(_columnFactoryVisitor);
    }

    /// <summary>
    /// Returns null when the column has no accessor delegate. It throws when a delegate exists but
    /// cannot be obtained as a TRowViewModel getter.
    /// </summary>
    private IColumn<TRowViewModel>? CreateGeneratedColumnTyped<TValue>(
        DisplayColumn<TModel, TKey, TValue> column)
    {
        if (column.ViewModelAccessorDelegate is null)
        {
            return null;
        }

        var propertyName = column.ViewModelPropertyName;
        var getter = column.GetViewModelAccessorDelegate<TRowViewModel>()
                     ?? throw new InvalidOperationException(
                         $"No view-model accessor delegate registered for column '{column.ColumnHeader}'.");
        var header = _model.GetHeader(column);
        return CreateColumn(header, getter, propertyName, ResolveColumnWidth(header.ColumnSettings.ColumnWidth, column.ColumnWidth));
    }

    /// <summary>
    /// Precedence is the settings width, then the column default, then Auto. For example, no
    /// setting and a default of 120 pixels gives 120 pixels.
    /// </summary>
    private static GridLength ResolveColumnWidth(VirtualGrid.Common.GridLength? settingsWidth, VirtualGrid.Common.GridLength? defaultWidth)
    {
        var width = settingsWidth ?? defaultWidth ?? VirtualGrid.Common.GridLength.Auto;
        return new GridLength(width.Value, (GridUnitType)width.GridUnitType);
    }

    private IColumn<TRowViewModel>? CreatePinnedColumn(DisplayColumn<TModel, TKey> column, bool last)
    {
        return column.Accept(last ? _lastPinnedColumnFactoryVisitor : _pinnedColumnFactoryVisitor);
    }

    /// <summary>
    /// Each rebuild creates a fresh expander header rather than reusing the model's header. It is
    /// fixed as non-resizable with a 20-pixel minimum, so its settings differ from the source
    /// header's.
    /// </summary>
    private IColumn<TRowViewModel>? CreatePinnedColumnTyped<TValue>(
        DisplayColumn<TModel, TKey, TValue> column,
        bool last)
    {
        if (column.ViewModelAccessorDelegate is null)
        {
            return null;
        }

        var getter = column.GetViewModelAccessorDelegate<TRowViewModel>()
                     ?? throw new InvalidOperationException(
                         $"No view-model accessor registered for '{column.ColumnHeader}'.");
        var sourceHeader = _model.GetHeader(column);
        var header = CreateExpanderHeader(sourceHeader, column);
        header.IsHierarchyColumn = true;
        header.IsExpanderColumn = true;
        header.ColumnSettings.CanUserResize = false;
        header.ColumnSettings.MinWidth = 20d;
        return CreateColumn(
            header,
            getter,
            column.ViewModelPropertyName,
            last ? GridLength.Auto : new GridLength(20d, GridUnitType.Pixel));
    }

    /// <summary>
    /// Sorting is disabled on every generated column. The max width is left null when the settings
    /// give none, and the header's Id is passed as the column's identifier.
    /// </summary>
    private static IColumn<TRowViewModel> CreateColumn<TValue>(
        ColumnHeaderViewModel header,
        Func<TRowViewModel, TValue> getter,
        string propertyName,
        GridLength width)
    {
        var column = ValueColumn<TRowViewModel, TValue>.FromDelegate(
            header,
            getter,
            propertyName,
            null,
            width,
            new ColumnOptions<TRowViewModel>
            {
                CanUserSortColumn = false,
                CanUserResizeColumn = header.ColumnSettings.CanUserResize,
                MinWidth = new GridLength(header.ColumnSettings.MinWidth, GridUnitType.Pixel),
                MaxWidth = header.ColumnSettings.MaxWidth is double max
                    ? new GridLength(max, GridUnitType.Pixel)
                    : null,
            },
            header.Id);
        column.PresentationKey = PresentationKey;
        return column;
    }

    /// <summary>
    /// The new header sorts by forwarding to the source header. It copies the source header's
    /// display and export flags, but gets fresh settings of its own.
    /// </summary>
    private VirtualGridColumnHeaderViewModel<TModel, TKey> CreateExpanderHeader(
        VirtualGridColumnHeaderViewModel<TModel, TKey> sourceHeader,
        DisplayColumn<TModel, TKey> column)
    {
        var settings = new StandardColumnSettingsViewModel();
        var header = new VirtualGridColumnHeaderViewModel<TModel, TKey>(
            column,
            (h, direction, append) => sourceHeader.Sort(direction, append),
            settings);
        // Attaching to the model and sharing its Groups collection ties the copy to the same grid
        // state as the source header.
        header.Attach(_model);
        header.Groups = _model.Groups;
        header.ColumnType = sourceHeader.ColumnType;
        header.GroupCellColumnType = sourceHeader.GroupCellColumnType;
        header.CellWrapperFactory = sourceHeader.CellWrapperFactory;
        header.AutoCellWrapperFactory = sourceHeader.AutoCellWrapperFactory;
        header.CanBeHidden = sourceHeader.CanBeHidden;
        header.CanBeShown = sourceHeader.CanBeShown;
        header.IsExportable = sourceHeader.IsExportable;
        return header;
    }

    /// <summary>
    /// Turns a generic value column into an Avalonia cell column. It casts the header
    /// unconditionally, which holds because CreateColumn is only ever given VirtualGrid headers
    /// here.
    /// </summary>
    private sealed class CellFactoryVisitor : IColumnVisitor<TRowViewModel, ICellColumn<TRowViewModel>>
    {
        public ICellColumn<TRowViewModel> Visit<TValue>(ValueColumn<TRowViewModel, TValue> column)
        {
            var header = (VirtualGridColumnHeaderViewModel<TModel, TKey>)column.Header;
            var type = ColumnPresentationRegistry.Resolve(header, header.Column.ValueType);
            if (type is AutoColumn auto)
            {
                // Fills the auto column's grid type and key only where they are unset, preferring
                // BindingMember over MemberPath.
                auto.GridType ??= typeof(TRowViewModel);
                auto.CustomColumnKey ??= header.Column.BindingMember ?? header.Column.MemberPath;
            }
            if (header.IsExpanderColumn)
            {
                // Expander headers come only from CreatePinnedColumnTyped, so only pinned columns
                // get the expander wrapper around the resolved presentation.
                type = new ExpanderColumn(type);
            }
            var options = new CellColumnOptions
            {
                CanUserResizeColumn = column.Options.CanUserResizeColumn,
                MinWidth = new global::Avalonia.Controls.GridLength(
                    column.Options.MinWidth.Value,
                    (global::Avalonia.Controls.GridUnitType)column.Options.MinWidth.GridUnitType),
                MaxWidth = column.Options.MaxWidth is { } max
                    ? new global::Avalonia.Controls.GridLength(max.Value, (global::Avalonia.Controls.GridUnitType)max.GridUnitType)
                    : null,
            };

            return type.CreateColumn(
                header,
                column.Getter,
                column.PropertyName,
                new global::Avalonia.Controls.GridLength(
                    column.Width.Value,
                    (global::Avalonia.Controls.GridUnitType)column.Width.GridUnitType),
                options);
        }

        public ICellColumn<TRowViewModel> Visit(HierarchicalExpanderColumn<TRowViewModel> column)
        {
            // Grouping is produced by the row collection itself, so hierarchical expander columns
            // are rejected.
            throw new NotSupportedException("VirtualGrid owns its grouped row projection.");
        }
    }

    /// <summary>
    /// Double dispatch: the display column calls back with its own TValue, and this visitor routes
    /// it to the typed main or pinned factory based on the flags it was built with.
    /// </summary>
    private sealed class ColumnFactoryVisitor : IDisplayColumnVisitor<TModel, TKey, IColumn<TRowViewModel>>
    {
        private readonly DataGridPresentation<TModel, TKey, TRowViewModel> _owner;
        private readonly bool _isPinned;
        private readonly bool _isLast;

        public ColumnFactoryVisitor(
            DataGridPresentation<TModel, TKey, TRowViewModel> owner,
            bool isPinned,
            bool isLast)
        {
            _owner = owner;
            _isPinned = isPinned;
            _isLast = isLast;
        }

        public IColumn<TRowViewModel>? Visit<TValue>(DisplayColumn<TModel, TKey, TValue> column)
        {
            return _isPinned
                ? _owner.CreatePinnedColumnTyped(column, _isLast)
                : _owner.CreateGeneratedColumnTyped(column);
        }
    }
}
