using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Controls;
using AvaloniaSource = Avalonia.Controls.ITreeDataGridSource;
using AvaloniaModels = Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Presentation;
using Avalonia.Controls.Selection;
using Avalonia.Input;
using TreeDataGridCore.Models;

namespace TreeDataGridCore;

/// <summary>
/// A flat list of rows and the UI-free columns that show them. A TreeDataGrid shows it through a
/// <see cref="TreeDataGridPresentation"/>: bound directly, it uses the default presentation, which
/// shows every value as text.
/// </summary>
public class FlatTreeDataGridSource<TModel> : ITreeDataGridSource, Avalonia.Controls.ITreeDataGridSource<TModel>, IDisposable
    where TModel : class
{
    private ITreeDataGridSelection? _selection;
    private TreeDataGridPresentation? _defaultPresentation;

    public FlatTreeDataGridSource(IEnumerable<TModel> items)
    {
        Items = items ?? throw new ArgumentNullException(nameof(items));
    }

    public IEnumerable<TModel> Items { get; }

    public ObservableCollection<IColumn<TModel>> Columns { get; } = new();

    /// <summary>
    /// Unset, each presentation makes its own row selection; set (null included) it is handed to
    /// them as it is.
    /// </summary>
    public ITreeDataGridSelection? Selection
    {
        get => _selection;
        set
        {
            _selection = value;
            IsSelectionSet = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selection)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowSelection)));
        }
    }

    /// <summary>
    /// The selection as a row selection. Read while unset, it sets one, which the presentations
    /// then share.
    /// </summary>
    public ITreeDataGridRowSelectionModel<TModel>? RowSelection =>
        (IsSelectionSet ? _selection : Selection = new TreeDataGridRowSelectionModel<TModel>(this)) as ITreeDataGridRowSelectionModel<TModel>;

    internal bool IsSelectionSet { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private AvaloniaSource Presented =>
        _defaultPresentation ??= TreeDataGridPresentation.Create(this, new TreeDataGridPresentationOptions<TModel>());

    AvaloniaModels.IColumns AvaloniaSource.Columns => Presented.Columns;
    AvaloniaModels.IRows AvaloniaSource.Rows => Presented.Rows;
    ITreeDataGridSelection? AvaloniaSource.Selection => Presented.Selection;
    bool AvaloniaSource.IsHierarchical => false;
    bool AvaloniaSource.IsSorted => Presented.IsSorted;
    IEnumerable<object> AvaloniaSource.Items => Items;

    event Action AvaloniaSource.Sorted
    {
        add => Presented.Sorted += value;
        remove => Presented.Sorted -= value;
    }

    void AvaloniaSource.DragDropRows(AvaloniaSource source, IEnumerable<IndexPath> indexes, IndexPath targetIndex, TreeDataGridRowDropPosition position, DragDropEffects effects) =>
        Presented.DragDropRows(source, indexes, targetIndex, position, effects);

    IEnumerable<object>? AvaloniaSource.GetModelChildren(object model) => Presented.GetModelChildren(model);

    bool AvaloniaSource.SortBy(AvaloniaModels.IColumn? column, ListSortDirection direction) => Presented.SortBy(column, direction);

    public void Dispose()
    {
        _defaultPresentation?.Dispose();
        _defaultPresentation = null;
        GC.SuppressFinalize(this);
    }
}
