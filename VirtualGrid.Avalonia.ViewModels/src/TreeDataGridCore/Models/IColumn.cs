using System.ComponentModel;

namespace TreeDataGridCore.Models;

/// <summary>
/// A column as the source keeps it: header, width and the key that picks its presentation.
/// </summary>
public interface IColumn : INotifyPropertyChanged
{
    object? Header { get; }

    GridLength Width { get; set; }

    /// <summary>
    /// Names the cell factory of the presentation options that shows this column; null takes the
    /// default one.
    /// </summary>
    string? PresentationKey { get; }
}

public interface IColumn<TModel> : IColumn
{
    TResult Accept<TResult>(IColumnVisitor<TModel, TResult> visitor);
}

/// <summary>
/// Double dispatch over the column kinds, so a visitor gets the value type statically.
/// </summary>
public interface IColumnVisitor<TModel, out TResult>
{
    TResult Visit<TValue>(ValueColumn<TModel, TValue> column);

    TResult Visit(HierarchicalExpanderColumn<TModel> column);
}

public class ColumnOptions<TModel>
{
    public bool? CanUserSortColumn { get; set; }

    public bool? CanUserResizeColumn { get; set; }

    public GridLength MinWidth { get; set; } = new(0, GridUnitType.Pixel);

    public GridLength? MaxWidth { get; set; }
}
