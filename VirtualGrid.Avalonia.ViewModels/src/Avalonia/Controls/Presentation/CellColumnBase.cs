using Avalonia.Controls.Models.TreeDataGrid;

namespace Avalonia.Controls.Presentation;

/// <summary>
/// A column of the TreeDataGrid that makes its own cells; the presentation builds one for each
/// column of a source.
/// </summary>
public interface ICellColumn<TModel> : IColumn<TModel>
{
}

public class CellColumnOptions
{
    public bool? CanUserResizeColumn { get; set; }

    public GridLength MinWidth { get; set; } = new(0, GridUnitType.Pixel);

    public GridLength? MaxWidth { get; set; }
}

/// <summary>
/// Leaves the layout of the column to TreeDataGrid's ColumnBase. Sorting is the owner's job, so
/// the grid's own header sort is off.
/// </summary>
public abstract class CellColumnBase<TModel> : ColumnBase<TModel>, ICellColumn<TModel>
    where TModel : class
{
    protected CellColumnBase(object? header, GridLength? width, CellColumnOptions options)
        : base(header, width, new ColumnOptions<TModel>
        {
            CanUserSortColumn = false,
            CanUserResizeColumn = options.CanUserResizeColumn,
            MinWidth = options.MinWidth,
            MaxWidth = options.MaxWidth,
        })
    {
    }

    public override Comparison<TModel?>? GetComparison(System.ComponentModel.ListSortDirection direction) => null;
}

/// <summary>
/// The default presentation of a value column: the value as read-only text.
/// </summary>
internal sealed class ValueTextColumn<TModel, TValue>(
    object? header,
    Func<TModel, TValue> getter,
    GridLength? width,
    CellColumnOptions options) : CellColumnBase<TModel>(header, width, options)
    where TModel : class
{
    public override ICell CreateCell(IRow<TModel> row) => new TextCell<TValue>(getter(row.Model));
}
