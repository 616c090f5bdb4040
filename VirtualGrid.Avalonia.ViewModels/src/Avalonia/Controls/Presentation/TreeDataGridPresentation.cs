using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using Avalonia.Input;
using CoreColumn = TreeDataGridCore.Models;
using CoreGridLength = TreeDataGridCore.GridLength;

namespace Avalonia.Controls.Presentation;

public interface ITreeDataGridPresentationOptions
{
    TreeDataGridPresentation Present(ITreeDataGridSource source);
}

/// <summary>
/// Cell factories by presentation key. A column whose key has no factory is shown as text.
/// </summary>
public sealed class TreeDataGridPresentationOptions<TModel> : ITreeDataGridPresentationOptions
    where TModel : class
{
    public Dictionary<string, Func<CoreColumn.IColumn<TModel>, ICellColumn<TModel>>> Columns { get; } = new();

    public TreeDataGridPresentation Present(ITreeDataGridSource source) =>
        new TreeDataGridPresentation<TModel>(
            source as TreeDataGridCore.FlatTreeDataGridSource<TModel>
            ?? throw new ArgumentException($"A presentation of {typeof(TModel).Name} rows needs a TreeDataGridCore source of them.", nameof(source)),
            this);

    internal ICellColumn<TModel> CreateColumn(CoreColumn.IColumn<TModel> column) =>
        column.PresentationKey is { } key && Columns.TryGetValue(key, out var factory)
            ? factory(column)
            : column.Accept(DefaultColumnFactory.Instance);

    private sealed class DefaultColumnFactory : CoreColumn.IColumnVisitor<TModel, ICellColumn<TModel>>
    {
        public static readonly DefaultColumnFactory Instance = new();

        public ICellColumn<TModel> Visit<TValue>(CoreColumn.ValueColumn<TModel, TValue> column) =>
            new ValueTextColumn<TModel, TValue>(
                column.Header,
                column.Getter,
                TreeDataGridPresentation.ToAvalonia(column.Width),
                new CellColumnOptions
                {
                    CanUserResizeColumn = column.Options.CanUserResizeColumn,
                    MinWidth = TreeDataGridPresentation.ToAvalonia(column.Options.MinWidth),
                    MaxWidth = column.Options.MaxWidth is { } max ? TreeDataGridPresentation.ToAvalonia(max) : null,
                });

        public ICellColumn<TModel> Visit(CoreColumn.HierarchicalExpanderColumn<TModel> column) =>
            throw new NotSupportedException("A flat source has no hierarchical expander column.");
    }
}

/// <summary>
/// Shows a TreeDataGridCore source in a TreeDataGrid: the rows are the source's items, and each
/// source column becomes the cell column its options make for it. Column inserts, moves, removals
/// and widths follow the source both ways until the presentation is disposed.
/// </summary>
public abstract class TreeDataGridPresentation : ITreeDataGridSource, IDisposable
{
    public static TreeDataGridPresentation Create(ITreeDataGridSource source, ITreeDataGridPresentationOptions options)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);
        return options.Present(source);
    }

    protected abstract ITreeDataGridSource Inner { get; }

    public IColumns Columns => Inner.Columns;
    public IRows Rows => Inner.Rows;
    /// <summary>
    /// None when the source was given no selection: the TreeDataGrid package's source makes a
    /// single-row selection of its own whenever it is asked to hold none, and that one would take
    /// every row click (its modifiers included).
    /// </summary>
    public ITreeDataGridSelection? Selection => HasSelection ? Inner.Selection : null;

    protected virtual bool HasSelection => true;
    public bool IsHierarchical => Inner.IsHierarchical;
    public bool IsSorted => Inner.IsSorted;
    public IEnumerable<object> Items => Inner.Items;

    public event Action Sorted
    {
        add => Inner.Sorted += value;
        remove => Inner.Sorted -= value;
    }

    public event PropertyChangedEventHandler? PropertyChanged
    {
        add => Inner.PropertyChanged += value;
        remove => Inner.PropertyChanged -= value;
    }

    public void DragDropRows(ITreeDataGridSource source, IEnumerable<IndexPath> indexes, IndexPath targetIndex, TreeDataGridRowDropPosition position, DragDropEffects effects) =>
        Inner.DragDropRows(source, indexes, targetIndex, position, effects);

    public IEnumerable<object>? GetModelChildren(object model) => Inner.GetModelChildren(model);

    public bool SortBy(IColumn? column, ListSortDirection direction) => Inner.SortBy(column, direction);

    public abstract void Dispose();

    internal static GridLength ToAvalonia(CoreGridLength width) => new(width.Value, (GridUnitType)width.GridUnitType);

    internal static CoreGridLength FromAvalonia(GridLength width) => new(width.Value, (TreeDataGridCore.GridUnitType)width.GridUnitType);
}

internal sealed class TreeDataGridPresentation<TModel> : TreeDataGridPresentation
    where TModel : class
{
    private readonly TreeDataGridCore.FlatTreeDataGridSource<TModel> _source;
    private readonly TreeDataGridPresentationOptions<TModel> _options;
    private readonly FlatTreeDataGridSource<TModel> _inner;
    private readonly List<CoreColumn.IColumn<TModel>> _sourceColumns = new();
    private bool _disposed;

    public TreeDataGridPresentation(TreeDataGridCore.FlatTreeDataGridSource<TModel> source, TreeDataGridPresentationOptions<TModel> options)
    {
        _source = source;
        _options = options;
        _inner = new FlatTreeDataGridSource<TModel>(source.Items);
        if (source.IsSelectionSet)
            _inner.Selection = source.Selection;

        for (var i = 0; i < source.Columns.Count; i++)
            InsertColumn(i, source.Columns[i]);
        source.Columns.CollectionChanged += OnSourceColumnsChanged;
    }

    protected override ITreeDataGridSource Inner => _inner;

    protected override bool HasSelection => !_source.IsSelectionSet || _source.Selection is not null;

    private void OnSourceColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                for (var i = 0; i < e.NewItems!.Count; i++)
                    InsertColumn(e.NewStartingIndex + i, (CoreColumn.IColumn<TModel>)e.NewItems[i]!);
                break;
            case NotifyCollectionChangedAction.Remove:
                for (var i = 0; i < e.OldItems!.Count; i++)
                    RemoveColumn(e.OldStartingIndex);
                break;
            case NotifyCollectionChangedAction.Move:
                // The presented column is kept, so its cells and widths move with it.
                var moved = _inner.Columns[e.OldStartingIndex];
                var sourceColumn = _sourceColumns[e.OldStartingIndex];
                _inner.Columns.RemoveAt(e.OldStartingIndex);
                _sourceColumns.RemoveAt(e.OldStartingIndex);
                _inner.Columns.Insert(e.NewStartingIndex, moved);
                _sourceColumns.Insert(e.NewStartingIndex, sourceColumn);
                break;
            default:
                while (_sourceColumns.Count > 0)
                    RemoveColumn(_sourceColumns.Count - 1);
                for (var i = 0; i < _source.Columns.Count; i++)
                    InsertColumn(i, _source.Columns[i]);
                break;
        }
    }

    private void InsertColumn(int index, CoreColumn.IColumn<TModel> column)
    {
        var presented = _options.CreateColumn(column);
        _sourceColumns.Insert(index, column);
        _inner.Columns.Insert(index, presented);
        column.PropertyChanged += OnSourceColumnPropertyChanged;
        presented.PropertyChanged += OnPresentedColumnPropertyChanged;
    }

    private void RemoveColumn(int index)
    {
        _sourceColumns[index].PropertyChanged -= OnSourceColumnPropertyChanged;
        _inner.Columns[index].PropertyChanged -= OnPresentedColumnPropertyChanged;
        _sourceColumns.RemoveAt(index);
        _inner.Columns.RemoveAt(index);
    }

    private void OnSourceColumnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CoreColumn.IColumn.Width) || sender is not CoreColumn.IColumn<TModel> column)
            return;

        var index = _sourceColumns.IndexOf(column);
        var width = ToAvalonia(column.Width);
        if (index >= 0 && _inner.Columns[index].Width != width)
            _inner.Columns.SetColumnWidth(index, width);
    }

    /// <summary>
    /// A width the user drags in the grid goes back to the source column.
    /// </summary>
    private void OnPresentedColumnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(IColumn.Width) || sender is not IColumn<TModel> presented)
            return;

        var index = _inner.Columns.IndexOf(presented);
        if (index >= 0)
            _sourceColumns[index].Width = FromAvalonia(presented.Width);
    }

    public override void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _source.Columns.CollectionChanged -= OnSourceColumnsChanged;
        while (_sourceColumns.Count > 0)
            RemoveColumn(_sourceColumns.Count - 1);
        _inner.Dispose();
    }
}
